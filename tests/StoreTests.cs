/*
 * Exercises the Store's validation, import, export and recovery rules, and the Updater's signature
 * check, through xUnit facts. Each StoreTests fact gets a fresh instance, so it writes into its
 * own temporary folder, which Dispose removes. The import facts export a real profile, rewrite its
 * JSON as a dictionary, and feed it back, so they depend on Store.Encode and Store.Decode
 * round-tripping nested objects. UpdaterTests builds a signed release envelope and a public-key
 * feed from the same in-memory RSA key. This lets each case change a single input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ZoneHelper.Tests {
    public class StoreTests : IDisposable {
        /// <summary>
        /// A new GUID per instance keeps facts that run side by side from touching each other's
        /// files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "ZoneHelper.Tests", Guid.NewGuid().ToString("N"));

        // Store.Folder is shared by every test class, so it stays on one folder that nothing
        // deletes; this class's files go into a folder of their own.
        public StoreTests() { Store.Folder = Path.GetDirectoryName(folder); Directory.CreateDirectory(folder); }

        /// <summary>
        /// Deletes recursively, so files a fact leaves behind are cleaned up with the folder.
        /// </summary>
        public void Dispose() { Directory.Delete(folder, true); }

        [Fact]
        public void ValidRefusesAZoneWhoseShrinkIsUnderOneSecond() {
            var profile = new Profile();
            // A gap of 61 - 60 = 1 is accepted, and dropping Interval to 60 leaves a gap of 0,
            // which is refused.
            profile.Zones[0].WaitSeconds = 60; profile.Zones[0].Interval = 61;
            Assert.True(Store.Valid(profile));
            profile.Zones[0].Interval = 60;
            Assert.False(Store.Valid(profile));
        }

        [Fact]
        public void ValidRefusesCustomAudioWithoutDataOrWithAnUnlistedExtension() {
            var profile = new Profile();
            profile.Audio.Preset = "Custom";
            Assert.False(Store.Valid(profile));
            // Any non-empty base64 data is enough here; only the name's extension changes between
            // the next two checks.
            profile.Audio.CustomName = "alert.wav"; profile.Audio.CustomBase64 = Convert.ToBase64String(new byte[] { 1, 2, 3 });
            Assert.True(Store.Valid(profile));
            profile.Audio.CustomName = "alert.ogg";
            Assert.False(Store.Valid(profile));
        }

        [Fact]
        public void ValidRefusesPreferencesWithDuplicateIdsOrAnUnlistedScale() {
            var preferences = new Preferences();
            preferences.Profiles.Add(new Profile());
            Assert.True(Store.Valid(preferences));
            // A scale of 95 is refused while the default passes, so 95 is outside the listed
            // values.
            preferences.Scale = 95;
            Assert.False(Store.Valid(preferences));
            // The second profile copies the first one's Id, and the scale is reset first so only
            // the duplicate can cause the refusal.
            preferences.Scale = 100; preferences.Profiles.Add(new Profile { Id = preferences.Profiles[0].Id });
            Assert.False(Store.Valid(preferences));
        }

        [Fact]
        public void ValidRefusesAMatchWhoseArraysAreNotTwelveLong() {
            var match = new Match(); match.Start(new Profile(), 100);
            Assert.True(Store.Valid(match));
            // Only the length changes; eleven entries instead of twelve are enough to fail.
            match.Reached = new bool[11];
            Assert.False(Store.Valid(match));
        }

        [Fact]
        public void ImportTakesAVersionOneFileSignedWithItsOldDigest() {
            var profile = new Profile { Name = "Old" }; profile.Zones[3].Notes.Add("CHECK LV");
            // Field order and selection matter, since the hash covers the encoded text of exactly
            // this shape.
            var digest = new { profile.Id, profile.Name, Zones = profile.Zones.Select(z => new { z.Interval, z.Lead, z.Duration, z.Notes }).ToArray(), profile.Overlay, profile.Audio, profile.Keys };
            string sha;
            // BitConverter gives dash-separated uppercase hex pairs, and removing the dashes
            // leaves a 64-character digest.
            using (var hash = SHA256.Create()) sha = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(Store.Encode(digest)))).Replace("-", "");
            var path = Path.Combine(folder, "old.zoneprofile");
            Store.Export(path, profile);
            var raw = Store.Decode<Dictionary<string, object>>(File.ReadAllText(path));
            // Marks the file as version one and swaps in the old-style digest, so Import must
            // check it by the old rule.
            raw["Version"] = 1; raw["Sha256"] = sha;
            File.WriteAllText(path, Store.Encode(raw));
            var imported = Store.Import(path);
            Assert.Equal("Old", imported.Name);
            Assert.Equal("CHECK LV", imported.Zones[3].Notes[0]);
        }

        [Fact]
        public void ImportRefusesAMissingKeyAndAnUnknownVersion() {
            var path = Path.Combine(folder, "edited.zoneprofile");
            // Each call overwrites the same path with a fresh default profile and then applies one
            // edit, so the two checks below don't affect each other.
            Action<Action<Dictionary<string, object>>> exportEdited = edit => {
                Store.Export(path, new Profile());
                var raw = Store.Decode<Dictionary<string, object>>(File.ReadAllText(path));
                edit(raw);
                File.WriteAllText(path, Store.Encode(raw));
            };
            exportEdited(raw => ((Dictionary<string, object>) raw["Profile"]).Remove("Keys"));
            Assert.Throws<InvalidDataException>(() => Store.Import(path));
            exportEdited(raw => raw["Version"] = 3);
            Assert.Throws<InvalidDataException>(() => Store.Import(path));
        }

        [Fact]
        public void RecoverFallsBackWhenTheFileAndItsBackupAreBothBad() {
            var path = Path.Combine(folder, "settings.json");
            File.WriteAllText(path, "not json");
            // The backup parses, but its scale of 95 fails Valid, so neither file is usable.
            File.WriteAllText(path + ".bak", Store.Encode(new Preferences { Scale = 95 }));
            var fallback = new Preferences();
            // Assert.Same checks that the fallback factory's own instance comes back, not an equal
            // copy.
            Assert.Same(fallback, Store.Recover(path, Store.Valid, () => fallback));
        }
    }

    public class UpdaterTests {
        /// <summary>
        /// Signs the UTF-8 JSON payload with SHA-256, and the package URL is the only thing a
        /// caller chooses.
        /// </summary>
        static string Envelope(RSACryptoServiceProvider signer, string package) {
            var payload = Encoding.UTF8.GetBytes(Store.Encode(new ReleaseInfo { Version = "9.0", Package = package, Sha256 = new string('a', 64) }));
            return Store.Encode(new SignedRelease { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signer.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) });
        }

        static ReleaseFeed Feed(RSACryptoServiceProvider signer) {
            // Passing false exports only the public modulus and exponent.
            var key = signer.ExportParameters(false);
            return new ReleaseFeed { Modulus = Convert.ToBase64String(key.Modulus), Exponent = Convert.ToBase64String(key.Exponent) };
        }

        [Fact]
        public void VerifyRefusesAShortKeyAndAPackageOutsideHttps() {
            // The signature is otherwise valid, so the refusal rests on the 1024-bit key.
            using (var weak = new RSACryptoServiceProvider(1024) { PersistKeyInCsp = false })
                Assert.Throws<CryptographicException>(() => Updater.Verify(Feed(weak), Envelope(weak, "https://example.invalid/a.msi"), new Version("1.0")));
            using (var signer = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false })
                Assert.Throws<InvalidDataException>(() => Updater.Verify(Feed(signer), Envelope(signer, "http://example.invalid/a.msi"), new Version("1.0")));
        }
    }
}
