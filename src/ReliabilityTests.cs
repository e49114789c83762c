/*
 * Self-checks the zone schedule, match clock, profile storage and release signature checks,
 * throwing on the first failed expectation and otherwise returning a summary line. The match steps
 * share one instance, so each expectation depends on the times and toggles before it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZoneHelper {
internal static class SelfTest {
    public static string Run() {
        Profile profile = new Profile(); profile.Zones[0].Interval = 10; profile.Zones[1].Interval = 8;
        profile.Zones[0].Notes.AddRange(new[] { "CHECK HG", "CHECK LV" });
        // With intervals 10 and 8 the twelfth zone must fall at 618.
        Check(profile.Schedule()[11] == 618, "12-zone schedule");
        profile.Zones[1].Interval += 1;
        // Raising zone 1 by one leaves zone 0 at 10 and pushes every later time by one.
        Check(profile.Schedule()[0] == 10 && profile.Schedule()[1] == 19 && profile.Schedule()[11] == 619, "cascade");
        Match match = new Match(); Check(match.Start(profile, 1000) && !match.Start(profile, 1001), "start idempotence");
        // Started at 1000, zone 0 at 10 must be reported at elapsed 7 but not at 6.99, and only
        // once.
        Check(match.Advance(1006.99, false).Count == 0 && match.Advance(1007, false).Contains(0), "lead time");
        Check(match.Advance(1008, false).Count == 0, "notify once");
        // Pause toggles: while paused Start is refused and elapsed stays at 8; the second Pause at
        // 1050 resumes, so 1052 gives elapsed 10.
        match.Pause(1008); Check(!match.Start(profile, 1010) && match.Elapsed(1050) == 8, "pause");
        match.Pause(1050); match.Advance(1052, false); Check(match.Reached[0] && match.Elapsed(1052) == 10, "resume");
        // A +1 correction at elapsed 10 keeps the passed zone 0 at 10 and moves zone 1 and the
        // end.
        match.Correct(1, 1052); Check(match.Times[0] == 10 && match.Times[1] == 20 && match.End == 620, "future-only correction");
        match.Correct(-1, 1052); Check(match.Times[1] == 19 && match.End == 619, "negative correction");
        // With the true flag, the restored match at elapsed 21 marks zone 1 delivered without
        // returning it.
        Match restored = Store.Clone(match); Check(Store.Valid(restored) && restored.Advance(1063, true).Count == 0 && restored.Delivered[1], "skip after restart");
        // Past the end the match must report ended, stop elapsed at 619 and refuse a new start.
        Check(restored.Advance(2000, true).Count == 0 && restored.State == "ended" && restored.Elapsed(3000) == 619 && !restored.Start(profile, 3000), "finish during sleep");
        // Unique temp name; the finally removes it and its .bak.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zoneprofile");
        try {
            Store.Export(file, profile); Profile imported = Store.Import(file); Check(imported.Zones[0].Notes[1] == "CHECK LV" && imported.Schedule()[11] == 619, "profile roundtrip");
            Store.Export(file, profile); File.WriteAllText(file, File.ReadAllText(file).Replace("CHECK LV", "modified"));
            // Changing note text after export must make Import throw InvalidDataException.
            try { Store.Import(file); throw new Exception("modified profile accepted"); } catch (InvalidDataException) { }
            File.WriteAllText(file, "{"); try { Store.Import(file); throw new Exception("corrupted import accepted"); } catch (ArgumentException) { } catch (InvalidDataException) { }
            // With the main file holding only "{", Recover must still yield a profile.
            ProfileFile recovered = Store.Recover(file, candidate => candidate != null && candidate.Version == 2, () => new ProfileFile());
            Check(recovered.Profile != null, "atomic backup recovery");
        } finally { File.Delete(file); File.Delete(file + ".bak"); }
        TestRelease();
        return "PASS: schedule, cascade, start, pause, lead time, correction, recovery, finish, profile integrity, backup, signed update";
    }
    static void TestRelease() {
        // A 2048-bit key kept out of the key store; the feed carries its public modulus and
        // exponent in base64.
        using (RSACryptoServiceProvider signer = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false }) {
            RSAParameters publicKey = signer.ExportParameters(false);
            ReleaseFeed feed = new ReleaseFeed { Modulus = Convert.ToBase64String(publicKey.Modulus), Exponent = Convert.ToBase64String(publicKey.Exponent) };
            ReleaseInfo info = new ReleaseInfo { Version = "2.0.0.0", Package = "https://example.invalid/release.msi", Sha256 = new string('a', 64) };
            byte[] payload = Encoding.UTF8.GetBytes(Store.Encode(info));
            SignedRelease envelope = new SignedRelease { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signer.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) };
            // Verify must accept a validly signed release newer than 1.0 and return null when the
            // supplied version already equals 2.0.0.0.
            Check(Updater.Verify(feed, Store.Encode(envelope), new Version("1.0")).Version == info.Version, "valid update signature");
            Check(Updater.Verify(feed, Store.Encode(envelope), new Version("2.0.0.0")) == null, "no downgrade");
            // Replacing the payload while keeping the old signature must raise
            // CryptographicException.
            info.Sha256 = new string('b', 64); envelope.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Store.Encode(info)));
            try { Updater.Verify(feed, Store.Encode(envelope), new Version("1.0")); throw new Exception("modified update accepted"); } catch (CryptographicException) { }
        }
    }
    /// <summary>
    /// Throws with the scenario name so the failure text identifies the step.
    /// </summary>
    static void Check(bool success, string scenario) { if (!success) throw new InvalidOperationException("Failed: " + scenario); }
}
/// <summary>
/// Modulus and Exponent hold base64 RSA public key parts, as TestRelease fills them.
/// </summary>
public sealed class ReleaseFeed { public string Url { get; set; } public string MirrorUrl { get; set; } public string Modulus { get; set; } public string Exponent { get; set; } }
/// <summary>
/// Payload is base64 of an encoded ReleaseInfo; Signature is base64 of the RSA SHA-256 signature
/// over those bytes.
/// </summary>
public sealed class SignedRelease { public string Payload { get; set; } public string Signature { get; set; } }
public sealed class ReleaseInfo { public string Version { get; set; } public string Package { get; set; } public string MirrorPackage { get; set; } public string Sha256 { get; set; } }
}
