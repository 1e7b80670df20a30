using System;
using System.IO;
using System.Media;
using System.Reflection;
using System.Windows.Media;
using Ralverio.Core;

namespace Ralverio.Ui
{
    /// <summary>
    /// Alert-sound playback. The .mp3 ringtones are played through <see cref="MediaPlayer"/>; when they are
    /// missing, a synthesized chime is played instead.
    /// </summary>
    public static class Sound
    {
        private static MediaPlayer _waiterPlayer, _orderPlayer;
        private static SoundPlayer _fallback;       // the synthesized fallback chime, used when no MP3 is present
        private static bool _initialised;

        /// <summary>Directory holding the audio assets — next to the running exe (== the application folder).</summary>
        private static string AssetDir
        {
            get
            {
                try
                {
                    string here = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    return here ?? ".";
                }
                catch { return "."; }
            }
        }

        public static void Play(NotifyKind kind, int volumePercent)
        {
            try
            {
                Init();
                // When only the waiter file is present, Init points the order player at it as
                // well, so both kinds play the same ringtone.
                MediaPlayer player = (kind == NotifyKind.Order) ? _orderPlayer : _waiterPlayer;
                if (player != null)
                {
                    // Volume is a percentage mapped to 0..1 and clamped; for example 150 gives 1.0
                    // and -20 gives 0.
                    player.Volume = Math.Max(0, Math.Min(1, volumePercent / 100.0));
                    // Rewinding to zero replays from the start even when the previous alert has
                    // not finished.
                    player.Position = TimeSpan.Zero;
                    player.Play();
                    return;
                }
                // If no MP3 loaded, the synthesized chime plays; if that also fails, the catch
                // plays the system exclamation sound.
                if (_fallback != null) _fallback.Play();
            }
            catch (Exception ex)
            {
                Log.Warn("Could not play the alert sound: " + ex.Message);
                try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
            }
        }

        private static void Init()
        {
            // Init runs at most once, so ringtone files added after the first alert are not picked
            // up until restart.
            if (_initialised) return;
            // The flag is set before loading, so a load that fails is never retried.
            _initialised = true;

            _waiterPlayer = LoadPlayer("ring-waiter.mp3");
            _orderPlayer = LoadPlayer("ring-order.mp3");
            if (_orderPlayer == null) _orderPlayer = _waiterPlayer;

            if (_waiterPlayer == null)
            {
                Log.Warn("Ringtone files not found — falling back to the built-in chime");
                _fallback = new SoundPlayer(new MemoryStream(BuildChime())); // the rising G5 → C6 chime as a .wav
            }
        }

        private static MediaPlayer LoadPlayer(string fileName)
        {
            try
            {
                string path = Path.Combine(AssetDir, fileName);
                // A missing file returns null without an exception, and that null is what triggers
                // the fallback chime.
                if (!File.Exists(path)) return null;
                var p = new MediaPlayer();
                p.Open(new Uri(path, UriKind.Absolute));
                Log.Info("Loaded ringtone: " + fileName);
                return p;
            }
            catch (Exception ex)
            {
                Log.Warn("Could not load " + fileName + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Synthesize the fallback chime (two decaying sines a fifth apart) as an in-memory WAV — used only
        /// when the MP3 ringtone files are missing, so no .wav files need shipping.
        /// </summary>
        private static byte[] BuildChime()
        {
            const int sampleRate = 44100;
            double[] freqs = { 784.00, 1046.50 };   // rising fifth
            // 14112 samples at 44100 Hz is 0.32 s per note; two notes give 28224 samples, 56448
            // bytes of data.
            const int perNote = 14112;             // 0.32 s per note
            var samples = new short[perNote * freqs.Length];
            int at = 0;
            for (int note = 0; note < freqs.Length; note++)
            {
                for (int n = 0; n < perNote; n++)
                {
                    double t = n / (double)sampleRate;
                    // At the end of a note t reaches 0.32, so the envelope falls to e^-4, about
                    // 1.8% of its start.
                    double envelope = Math.Exp(-4.0 * t / 0.32);                 // ~e^-4 decay
                    double wave = Math.Sin(2 * Math.PI * freqs[note] * t)
                                + 0.3 * Math.Sin(2 * Math.PI * 2 * freqs[note] * t);   // soft second harmonic
                    double fade = Math.Min(1.0, t / 0.005);                     // 5 ms attack
                    // Peak amplitude is about 1.3 × 9000 = 11700, which stays below the short
                    // limit of 32767, so the cast does not wrap.
                    samples[at++] = (short)(wave * envelope * fade * 9000);
                }
            }

            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                int dataSize = samples.Length * 2;
                bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: 36 header bytes plus the
                // sample data.
                bw.Write(36 + dataSize);
                bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
                bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
                bw.Write(16);                 // PCM chunk size
                bw.Write((short)1);           // PCM
                bw.Write((short)1);           // mono
                bw.Write(sampleRate);
                // Byte rate is the sample rate × 2 bytes for 16-bit mono; the block align below is
                // 2 for the same reason.
                bw.Write(sampleRate * 2);     // byte rate
                bw.Write((short)2);           // block align
                bw.Write((short)16);          // bits per sample
                bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                bw.Write(dataSize);
                foreach (short s in samples) bw.Write(s);
                bw.Flush();
                return ms.ToArray();
            }
        }
    }
}
