/*
 * Plays an alert either as a short tone synthesized into an in-memory WAV or as a user-supplied
 * file cached under the data folder. Only one custom MediaPlayer is current at a time: each play
 * closes the previous one, and callbacks from a replaced player are ignored by comparing against
 * the player field. A custom file that fails falls back to the built-in "Signal" tone, and a tone
 * that fails to play calls the failed callback.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media;

namespace ZoneHelper {
    internal sealed class Sounds {
        MediaPlayer player;
        readonly Action failed;
        readonly System.Media.SoundPlayer tone = new System.Media.SoundPlayer();
        public Sounds(Action failed) { this.failed = failed; }
        public void Play(AudioOptions audio, bool audition) {
            // Audition plays even with alerts disabled, but volume 0 stays silent either way.
            if (!audio.Enabled && !audition || audio.Volume == 0) return;
            StopCustom();
            var volume = audio.Volume;
            // Any preset other than "Custom" is synthesized; names other than "Pulse" and "Chime"
            // get the 960 Hz beep.
            if (audio.Preset != "Custom") { PlayTone(audio.Preset, volume); return; }
            string path;
            try {
                path = AudioPath(audio);
                var media = new MediaPlayer { Volume = volume / 100.0 };
                player = media;
                // MediaFailed can arrive later; the reference check ignores failures from a player
                // that a later Play or Close already replaced.
                media.MediaFailed += (sender, args) => { if (ReferenceEquals(player, media)) PlayFallback(args.ErrorException, volume); };
                media.Open(new Uri(path));
                if (ReferenceEquals(player, media)) media.Play();
            } catch (Exception error) { PlayFallback(error, volume); }
        }
        void StopCustom() { var old = player; player = null; if (old != null) old.Close(); }
        /// <summary>
        /// Releases the custom player, stops the tone and disposes its WAV stream.
        /// </summary>
        public void Close() { StopCustom(); tone.Stop(); if (tone.Stream != null) tone.Stream.Dispose(); tone.Dispose(); }
        void PlayFallback(Exception error, int volume) {
            Store.Log(error);
            StopCustom();
            PlayTone("Signal", volume);
        }
        void PlayTone(string preset, int volume) {
            try {
                // Stops and disposes the previous WAV before replacing it; SoundPlayer.Play
                // returns at once and sounds asynchronously.
                tone.Stop();
                if (tone.Stream != null) tone.Stream.Dispose();
                tone.Stream = new MemoryStream(Synth(preset, volume), false);
                tone.Play();
            }
            catch (Exception error) { Store.Log(error); failed(); }
        }
        /// <summary>
        /// Decodes the base64 file and saves it under its SHA-256 hex name plus the original
        /// extension, so identical audio is written once and reused; bad base64 throws into Play's
        /// fallback.
        /// </summary>
        static string AudioPath(AudioOptions audio) {
            var folder = Path.Combine(Store.Folder, "audio");
            Directory.CreateDirectory(folder);
            var bytes = Convert.FromBase64String(audio.CustomBase64);
            string digest;
            using (var sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
            var path = Path.Combine(folder, digest + Path.GetExtension(audio.CustomName));
            if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
            return path;
        }
        static byte[] Synth(string preset, int volume) {
            // 22,050 samples per second for 420 ms (Chime) or 290 ms otherwise: 22050 × 420 / 1000
            // = 9261 frames, and 22050 × 290 / 1000 = 6394 after integer division.
            var frames = 22050 * (preset == "Chime" ? 420 : 290) / 1000;
            using (var result = new MemoryStream())
            using (var writer = new BinaryWriter(result)) {
                // A 44-byte header: PCM format 1, mono, 22,050 Hz, byte rate 44,100 (two bytes per
                // sample), block align 2, 16 bits; the RIFF size is 36 plus the data bytes, and
                // each ASCII tag character writes one byte.
                writer.Write("RIFF".ToCharArray()); writer.Write(36 + frames * 2);
                writer.Write("WAVEfmt ".ToCharArray()); writer.Write(16); writer.Write((short) 1); writer.Write((short) 1);
                writer.Write(22050); writer.Write(44100); writer.Write((short) 2); writer.Write((short) 16);
                writer.Write("data".ToCharArray()); writer.Write(frames * 2);
                for (int index = 0; index < frames; index++) {
                    var time = index / 22050.0;
                    // Linear fade-in over the first 160 samples (about 7 ms) to avoid a click,
                    // then a linear fade to zero by the last frame.
                    var envelope = Math.Min(1, index / 160.0) * (1 - index / (double) frames);
                    double frequency = preset == "Pulse" ? 380 : preset == "Chime" ? 740 : 960;
                    var sample = Math.Sin(2 * Math.PI * time * frequency);
                    // Chime averages 740 Hz and 1,110 Hz so the sum stays within plus or minus 1.
                    if (preset == "Chime") sample = (sample + Math.Sin(2 * Math.PI * time * 1110)) / 2;
                    // Pulse is silenced between 90 and 150 ms, splitting the 380 Hz tone into two
                    // beats.
                    if (preset == "Pulse" && time > 0.09 && time < 0.15) sample = 0;
                    // Peak 16,500 at volume 100 stays below the 16-bit limit of 32,767; volume 50
                    // peaks at 8,250.
                    writer.Write((short) (sample * envelope * 16500 * volume / 100));
                }
                return result.ToArray();
            }
        }
    }
}
