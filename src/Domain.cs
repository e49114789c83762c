/*
 * Holds the data model for a profile of twelve zones with timing, notes and overlay and audio
 * settings, and the timer state of one match run against that profile. Match copies a profile's
 * zones at start, freezes the default timings into fixed values and builds a table of absolute
 * zone times, which Advance then compares against elapsed seconds to mark zones reached and pick
 * the note cards to show. Store turns these objects into JSON, writes files through a temp file
 * with a backup, reads the backup when the main file fails, and validates every loaded object.
 * Import and Export add a SHA-256 digest that must match the profile's serialized form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

namespace ZoneHelper
{
    public sealed class Zone
    {
        public int Interval { get; set; }
        public int? WaitSeconds { get; set; }
        public bool UseDefaultTiming { get; set; }
        public int Lead { get; set; }
        public int Duration { get; set; }
        public List<string> Notes { get; set; }
        public Zone() { Interval = 60; Lead = 3; Duration = 5; Notes = new List<string>(); }
    }
    /// <summary>
    /// Table rows are indexed by zone position, 0 to 11; column 0 is read by Wait and column 1 by
    /// Shrink.
    /// </summary>
    static class StormTiming
    {
        internal const int BusSeconds = 35, FirstZoneDelay = 60;
        static readonly int[,] Recorded = {{100,85},{70,80},{60,70},{50,70},{50,80},{50,80},{0,95},{0,60},{0,55},{0,50},{0,50},{0,90}};
        internal static int Wait(int index) { return Recorded[index, 0]; }
        internal static int Shrink(int index) { return Recorded[index, 1]; }
        /// <summary>
        /// A zone on default timing uses the sum of both columns for its row, for example index 0
        /// gives 100 + 85 = 185 seconds; otherwise the zone's own Interval is used.
        /// </summary>
        internal static int Interval(Zone zone, int index) { return zone.UseDefaultTiming ? Wait(index) + Shrink(index) : zone.Interval; }
    }
    public sealed class OverlayOptions
    {
        public string Screen { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Scale { get; set; }
        public int Margin { get; set; }
        public string Background { get; set; }
        public string Foreground { get; set; }
        public string GlowColor { get; set; }
        public int BackgroundAlpha { get; set; }
        public int ForegroundAlpha { get; set; }
        public bool Border { get; set; }
        public bool Glow { get; set; }
        public int GlowPower { get; set; }
        public bool Animate { get; set; }
        public int AnimationMs { get; set; }
        public OverlayOptions()
        {
            Screen = ""; X = 1; Y = 0; Scale = 1; Margin = -1;
            Background = "#0A1820"; Foreground = "#E8FCFF"; GlowColor = "#37E3F7";
            BackgroundAlpha = 87; ForegroundAlpha = 100; GlowPower = 55; Animate = true; AnimationMs = 220;
        }
    }
    public sealed class AudioOptions
    {
        public bool Enabled { get; set; }
        public int Volume { get; set; }
        public string Preset { get; set; }
        public string CustomName { get; set; }
        public string CustomBase64 { get; set; }
        public AudioOptions() { Enabled = true; Volume = 70; Preset = "Signal"; }
    }
    public sealed class Profile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int BusSeconds { get; set; }
        public int FirstZoneDelay { get; set; }
        public List<Zone> Zones { get; set; }
        public OverlayOptions Overlay { get; set; }
        public AudioOptions Audio { get; set; }
        public string[] Keys { get; set; }
        public Profile()
        {
            Id = Guid.NewGuid().ToString("N"); Name = "Default";
            Zones = Enumerable.Range(0, 12).Select(i => new Zone()).ToList();
            Overlay = new OverlayOptions(); Audio = new AudioOptions(); Keys = new[] { "F5", "F8", "F9" };
        }
        /// <summary>
        /// Returns cumulative absolute times, one per zone, starting from BusSeconds +
        /// FirstZoneDelay. With both at 0 and twelve zones of Interval 60 the result is 60, 120, …
        /// 720. The lambda updates the captured time, so the running sum depends on Select visiting
        /// zones in order.
        /// </summary>
        public int[] Schedule()
        {
            var time = BusSeconds + FirstZoneDelay;
            return Zones.Select((zone, index) => time += StormTiming.Interval(zone, index)).ToArray();
        }
    }
    public sealed class Preferences
    {
        public int Version { get; set; }
        public string Language { get; set; }
        public int Scale { get; set; }
        public bool Autosave { get; set; }
        public bool Guided { get; set; }
        public bool Maximized { get; set; }
        public double[] Bounds { get; set; }
        public string Selected { get; set; }
        public List<Profile> Profiles { get; set; }
        public Preferences() { Version = 1; Language = "ru"; Scale = 100; Autosave = true; Profiles = new List<Profile>(); }
    }
    public sealed class ProfileFile
    {
        public string Format { get; set; }
        public int Version { get; set; }
        public Profile Profile { get; set; }
        public string Sha256 { get; set; }
    }
    /// <summary>
    /// State moves from Idle to Running through Start, toggles between Running and Paused through
    /// Pause, and becomes Ended inside Advance. Elapsed time is ElapsedBeforeAnchor plus, while
    /// running, the seconds since Anchor.
    /// </summary>
    public sealed class Match
    {
        public const string Idle = "idle", Running = "running", Paused = "paused", Ended = "ended";
        public int Version { get; set; }
        public string State { get; set; }
        public Profile Profile { get; set; }
        public double Anchor { get; set; }
        public double ElapsedBeforeAnchor { get; set; }
        public double[] Times { get; set; }
        public bool[] Reached { get; set; }
        public bool[] Delivered { get; set; }
        public double SeenThrough { get; set; }
        public Match() { Version = 1; State = Idle; }
        public bool Active { get { return State == Running || State == Paused; } }
        public bool Started { get { return State != Idle; } }
        /// <summary>
        /// Times[11] is the last zone's absolute time, so the match length follows any Correct
        /// applied to that zone.
        /// </summary>
        public double End { get { return Started ? Times[11] : 0; } }
        /// <summary>
        /// Negative clock differences count as zero, so elapsed time never falls below the stored
        /// base.
        /// </summary>
        public double Elapsed(double now) { return ElapsedBeforeAnchor + (State == Running ? Math.Max(0, now - Anchor) : 0); }
        /// <summary>
        /// Fails when a match has already started. Only the timing fields are copied; Overlay,
        /// Audio and Keys keep the Profile constructor defaults. Zones are deep-copied through a
        /// JSON round trip, so later edits to the source profile do not move the running schedule.
        /// </summary>
        public bool Start(Profile profile, double now)
        {
            if (Started) return false;
            this.Profile = new Profile { Id = profile.Id, Name = profile.Name, BusSeconds = profile.BusSeconds, FirstZoneDelay = profile.FirstZoneDelay, Zones = Store.Clone(profile.Zones) };
            for (var index = 0; index < Profile.Zones.Count; index++)
            {
                var zone = Profile.Zones[index];
                // Default timing is frozen into an explicit Interval and WaitSeconds. This keeps
                // the schedule fixed once the flag is cleared, and it meets Valid's rule that
                // Interval minus WaitSeconds is at least 1.
                if (!zone.UseDefaultTiming) continue;
                zone.Interval = StormTiming.Interval(zone, index);
                zone.WaitSeconds = StormTiming.Wait(index);
                zone.UseDefaultTiming = false;
            }
            Anchor = now; ElapsedBeforeAnchor = 0; SeenThrough = -0.001;
            Times = Profile.Schedule().Select(i => (double)i).ToArray();
            Reached = new bool[12]; Delivered = new bool[12];
            State = Running; return true;
        }
        /// <summary>
        /// Acts as a toggle. Folding the current elapsed time into ElapsedBeforeAnchor and
        /// re-anchoring at now lets a resume continue from the same point.
        /// </summary>
        public void Pause(double now)
        {
            if (!Active) return;
            ElapsedBeforeAnchor = Elapsed(now); Anchor = now;
            State = State == Running ? Paused : Running;
        }
        /// <summary>
        /// Shifts only zones not yet reached, by delta seconds in either direction; times already
        /// passed stay where they were.
        /// </summary>
        public void Correct(int delta, double now)
        {
            if (!Active) return;
            for (var i = 0; i < Times.Length; i++) if (!Reached[i]) Times[i] += delta;
        }
        /// <summary>
        /// Each zone's warning window opens Lead seconds before its time, never before 0, and lasts
        /// Duration seconds. A zone is delivered once. It is returned only when skip is false, the
        /// window is still open and it has a non-blank note. Example: time 120, Lead 3, Duration 5
        /// gives a window of 117 to 122; a call at 118 returns the zone, while a first call at 123
        /// marks it delivered without returning it.
        /// </summary>
        public List<int> Advance(double now, bool skip)
        {
            var pending = new List<int>();
            if (State != Running) return pending;
            var elapsed = Elapsed(now);
            for (var i = 0; i < Times.Length; i++)
            {
                if (elapsed >= Times[i]) Reached[i] = true;
                var zone = Profile.Zones[i];
                var warn = Math.Max(0, Times[i] - zone.Lead);
                if (Delivered[i] || elapsed < warn) continue;
                Delivered[i] = true;
                if (!skip && elapsed < warn + zone.Duration && zone.Notes.Any(s => !string.IsNullOrWhiteSpace(s))) pending.Add(i);
            }
            SeenThrough = elapsed;
            // Pinning ElapsedBeforeAnchor to End and leaving Running makes Elapsed return End from
            // now on.
            if (elapsed >= End) { ElapsedBeforeAnchor = Math.Max(0, End); State = Ended; }
            return pending;
        }
    }
    static class Store
    {
        /// <summary>
        /// Largest decoded custom audio size accepted by Valid, in bytes.
        /// </summary>
        public const int AudioLimit = 12582912;
        public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FortniteZoneHelper");
        public static string SettingsPath { get { return Path.Combine(Folder, "settings.json"); } }
        public static string MatchPath { get { return Path.Combine(Folder, "match.json"); } }
        /// <summary>
        /// The maximum length is raised so profiles carrying base64 audio can be serialized and
        /// parsed.
        /// </summary>
        static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }
        public static string Encode<T>(T value) { return Serializer().Serialize(value); }
        public static T Decode<T>(string text) { return Serializer().Deserialize<T>(text); }
        /// <summary>
        /// Deep copy through a JSON round trip, so it copies only what the serializer writes and
        /// reads back.
        /// </summary>
        public static T Clone<T>(T value) { return Decode<T>(Encode(value)); }
        /// <summary>
        /// IO and permission failures while logging are swallowed so that logging cannot raise a
        /// second error.
        /// </summary>
        public static void Log(Exception error)
        {
            try { Directory.CreateDirectory(Folder); File.AppendAllText(Path.Combine(Folder, "errors.log"), DateTime.UtcNow.ToString("o") + " " + error.GetType().Name + ": " + error.Message + Environment.NewLine); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        public static void Write<T>(string path, T value) { Atomic(path, Encode(value)); }
        /// <summary>
        /// Content goes to a uniquely named temp file and is flushed to disk before it takes the
        /// place of the target. An existing target is replaced with its previous content kept as
        /// .bak; otherwise the temp file is moved into place. The finally block removes the temp
        /// file when a step failed before the swap.
        /// </summary>
        public static void Atomic(string path, string value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { var bytes = Encoding.UTF8.GetBytes(value); stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
                if (File.Exists(path)) File.Replace(temp, path, path + ".bak", true); else File.Move(temp, path);
            } finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        /// <summary>
        /// Tries the main file and then its .bak. A parse error or a failed validity check is
        /// logged and the next candidate is tried; fallback runs only when neither yields a valid
        /// object.
        /// </summary>
        public static T Recover<T>(string path, Func<T, bool> valid, Func<T> fallback)
        {
            foreach (var candidate in new[] { path, path + ".bak" })
            {
                if (!File.Exists(candidate)) continue;
                try { var loaded = Decode<T>(File.ReadAllText(candidate)); if (valid(loaded)) return loaded; throw new InvalidDataException("Invalid configuration format"); }
                catch (Exception error) { Log(error); }
            }
            return fallback();
        }
        public static bool Valid(Profile p)
        {
            if (p == null || string.IsNullOrWhiteSpace(p.Id) || string.IsNullOrWhiteSpace(p.Name) || p.BusSeconds < 0 || p.BusSeconds > 86400 || p.FirstZoneDelay < 0 || p.FirstZoneDelay > 86400 || p.Zones == null || p.Zones.Count != 12 || p.Overlay == null || p.Audio == null || p.Keys == null || p.Keys.Length != 3 || p.Keys.Any(k => k == null)) return false;
            // The Interval upper bound doubles to 172800 when WaitSeconds is set, because Interval
            // is then wait plus shrink and each part may reach 86400.
            if (p.Zones.Any(z => !(z != null && z.Interval >= 1 && z.Interval <= (z.WaitSeconds == null ? 86400 : 172800) && (z.WaitSeconds == null || (z.WaitSeconds >= 0 && z.WaitSeconds <= 86400) && z.Interval - z.WaitSeconds.Value >= 1 && z.Interval - z.WaitSeconds.Value <= 86400) && z.Lead >= 0 && z.Lead <= 86400 && z.Duration >= 1 && z.Duration <= 86400 && z.Notes != null) || z.Notes.Any(s => s == null))) return false;
            var o = p.Overlay;
            if (!Between(o.X, 0, 1) || !Between(o.Y, 0, 1) || !Between(o.Scale, .25, 4) || !Between(o.Margin, -1, 200) || !Between(o.BackgroundAlpha, 0, 100) || !Between(o.ForegroundAlpha, 0, 100) || !Between(o.GlowPower, 0, 100) || !Between(o.AnimationMs, 0, 1500) || (new[] { o.Background, o.Foreground, o.GlowColor }.Any(s => s == null || !Regex.IsMatch(s, "^#[0-9a-fA-F]{6}$")))) return false;
            var a = p.Audio; if (!Between(a.Volume, 0, 100) || !(new[] { "Signal", "Chime", "Pulse", "Custom" }.Contains(a.Preset))) return false;
            // Without custom data, only the built-in presets are accepted.
            if (a.CustomBase64 == null) return a.Preset != "Custom";
            // The base64 length is checked before decoding so oversized strings are rejected
            // without allocating them. Malformed base64 throws FormatException, which counts as
            // invalid.
            try { return a.CustomName != null && a.CustomBase64.Length <= 16777220 && Convert.FromBase64String(a.CustomBase64).Length <= AudioLimit && (new[] { ".wav", ".mp3", ".wma", ".m4a" }).Contains(Path.GetExtension(a.CustomName).ToLowerInvariant()); }
            catch (FormatException) { return false; }
        }
        static bool Between(double n, double min, double max) { return n >= min && n <= max; }
        public static bool Valid(Preferences p)
        {
            // Profile ids must be unique, and window bounds, when present, must be four finite
            // numbers.
            return p != null && p.Version == 1 && (p.Language == "ru" || p.Language == "en") && (new[] { 80, 90, 100, 110, 125, 150 }.Contains(p.Scale)) && p.Profiles != null && p.Profiles.All(Valid) && p.Profiles.Select(x => x.Id).Distinct().Count() == p.Profiles.Count && (p.Bounds == null || (p.Bounds.Length == 4 && p.Bounds.All(n => !double.IsNaN(n) && !double.IsInfinity(n))));
        }
        public static bool Valid(Match m)
        {
            // An Idle match needs no arrays or profile; any other state must carry twelve-entry
            // arrays and a valid profile copy.
            return m != null && m.Version == 1 && (m.State == Match.Idle || (new[] { Match.Running, Match.Paused, Match.Ended }.Contains(m.State) && m.Times != null && m.Times.Length == 12 && m.Times.All(n => Between(n, -86400, 100000000)) && m.Reached != null && m.Reached.Length == 12 && m.Delivered != null && m.Delivered.Length == 12 && Between(m.Anchor, 0, 100000000000) && Between(m.ElapsedBeforeAnchor, 0, 1000000000) && Valid(m.Profile)));
        }
        /// <summary>
        /// Throws InvalidDataException for files over 30 MiB, for a wrong format tag, an invalid
        /// profile or a digest mismatch.
        /// </summary>
        public static Profile Import(string path)
        {
            if (new FileInfo(path).Length > 31457280) throw new InvalidDataException();
            var text = File.ReadAllText(path);
            // The untyped parse checks that the required profile keys are really in the file,
            // since the typed decode would fill missing ones with constructor defaults.
            var raw = Decode<Dictionary<string, object>>(text); object profileNode;
            if (raw == null || !raw.TryGetValue("Profile", out profileNode)) throw new InvalidDataException();
            var rawProfile = profileNode as Dictionary<string, object>;
            if (rawProfile == null || !new[] { "Id", "Name", "Zones", "Overlay", "Audio", "Keys" }.All(rawProfile.ContainsKey)) throw new InvalidDataException();
            var file = Decode<ProfileFile>(text);
            if (file == null || file.Format != "FortniteZoneHelper" || !Valid(file.Profile)) throw new InvalidDataException();
            var profile = file.Profile; string expected;
            // Version 1 files are accepted only when they use none of the newer timing fields, and
            // their digest covers only the fields that format held. Version 2 hashes the whole
            // profile, and other versions are rejected.
            if (file.Version == 1 && profile.BusSeconds == 0 && profile.FirstZoneDelay == 0 && profile.Zones.All(z => z.WaitSeconds == null && !z.UseDefaultTiming))
            {
                expected = Digest(new
                {
                    profile.Id, profile.Name, Zones = profile.Zones.Select(z => new { z.Interval, z.Lead, z.Duration, z.Notes }).ToArray(),
                    profile.Overlay, profile.Audio, profile.Keys
                });
            }
            else if (file.Version == 2) expected = Digest(profile);
            else throw new InvalidDataException();
            // The hex comparison ignores case.
            if (!string.Equals(file.Sha256, expected, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            return file.Profile;
        }
        public static void Export(string path, Profile profile)
        {
            // Always writes version 2, with the digest of the same profile object being saved.
            Write(path, new ProfileFile { Format = "FortniteZoneHelper", Version = 2, Profile = profile, Sha256 = Digest(profile) });
        }
        /// <summary>
        /// The hash runs over the serializer's JSON text, so a matching digest depends on identical
        /// objects serializing the same way. Output is uppercase hex without separators.
        /// </summary>
        static string Digest(object profile)
        {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Encode(profile)))).Replace("-", "");
        }
    }
}
