using System;
using System.IO;
using UnityEngine;

namespace ClockDaddy
{
    // reminder sounds: short tunes synthesized at first use and cached, plus an
    // optional user-supplied WAV file
    internal static class Chime
    {
        private const int Rate = 44100;
        /// <summary>
        /// One cached clip per PingSound, indexed by the enum's value. Get returns null for a value
        /// outside the array.
        /// </summary>
        private static readonly AudioClip[] Clips = new AudioClip[Enum.GetValues(typeof(PingSound)).Length];

        // folder that holds the user's custom.wav; the plugin points it at the sounds
        // folder beside its dll - the synthesized fallback keeps working when the file is absent
        public static string CustomDir { get; set; }
        public static string CustomPath =>
            string.IsNullOrEmpty(CustomDir) ? null : Path.Combine(CustomDir, "custom.wav");

        private static AudioClip _custom;
        private static DateTime _customStamp;
        private static bool _customWarned;

        public static AudioClip Get(PingSound sound)
        {
            if (sound == PingSound.None)
                return null;
            // A missing or unreadable custom file falls back to the Chime clip.
            if (sound == PingSound.Custom)
                return LoadCustom() ?? Get(PingSound.Chime);
            int i = (int)sound;
            if (i < 0 || i >= Clips.Length)
                return null;
            // Each synthesized clip is built once, on first request, and kept from then on.
            return Clips[i] ?? (Clips[i] = Build("ClockDaddy_" + sound, Samples(sound)));
        }

        private static float[] Samples(PingSound sound)
        {
            switch (sound)
            {
                case PingSound.Chime:     return ChimeSamples();     // E6 C6
                case PingSound.Bell:      return BellSamples();      // C5, one struck note singing for seconds
                case PingSound.Beeps:     return BeepSamples();      // 3 quick A6
                case PingSound.Cuckoo:    return CuckooSamples();    // cuckoo: 2 two-note calls (E5 C5)
                case PingSound.MusicBox:  return MusicBoxSamples();  // glockenspiel tune (E E G E E G)
                case PingSound.Marimba:   return MarimbaSamples();   // wooden tune (C E G C)
                case PingSound.WindChimes:return WindChimeSamples(); // high tinkly bells (G A C D E)
                case PingSound.Triangle:  return TriangleSamples();  // two high E7 taps, is metal
                case PingSound.Gong:      return GongSamples();      // low C3, the biggest bell
                default:                  return new float[1];       // None: never built
            }
        }

        // --- clip assembly ------------------------------------------------------------

        private static AudioClip Build(string name, float[] samples, int channels = 1, int rate = Rate)
        {
            // AudioClip.Create takes frames per channel, not samples: 88200 interleaved stereo
            // floats make 44100 frames, one second at 44100 Hz.
            var c = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
            c.SetData(samples, 0);
            return c;
        }

        // user-supplied <sounds dir>\custom.wav: uncompressed WAV, 8/16/24/32-bit PCM or
        // 32-bit float, played with its own channel count and rate.
        // Read on first use; reloaded whenever the file changes, so it can be swapped live
        private static AudioClip LoadCustom()
        {
            string path = CustomPath;
            if (path == null || !File.Exists(path))
            {
                Warn("Ping Sound is Custom but " + (path ?? "sounds/custom.wav") + " does not exist; playing Chime.");
                return null;
            }
            // The file is reloaded only when its last write time differs from the stamp taken at
            // the last load.
            var stamp = File.GetLastWriteTimeUtc(path);
            if (_custom != null && stamp == _customStamp)
                return _custom;
            _customStamp = stamp;
            // The replaced clip is destroyed so reloads do not pile up clips.
            if (_custom != null)
                UnityEngine.Object.Destroy(_custom);
            _custom = null;
            try
            {
                if (TryReadWav(File.ReadAllBytes(path), out var samples, out var channels, out var rate, out var error))
                {
                    _custom = Build("ClockDaddy_Custom", samples, channels, rate);
                    // A successful load rearms the warning, so a later bad file is reported again.
                    _customWarned = false;
                }
                else
                    Warn("Could not play " + path + ": " + error + " Playing Chime instead.");
            }
            catch (IOException e)
            {
                Warn("Could not read " + path + ": " + e.Message);
            }
            return _custom;
        }

        /// <summary>
        /// Logs at most one warning until a custom file loads successfully, since Get runs for
        /// every reminder ping.
        /// </summary>
        private static void Warn(string message)
        {
            if (_customWarned)
                return;
            _customWarned = true;
            Debug.LogWarning("[ClockDaddy] " + message);
        }

        // decodes to interleaved [-1, 1] floats in the file's own rate and channel count
        // (no resampling: the clip is built at that rate). Returns false with an error message otherwise
        internal static bool TryReadWav(byte[] b, out float[] samples, out int channels, out int rate, out string error)
        {
            samples = null;
            channels = rate = 0;
            error = null;
            // The 12-byte RIFF header is the tag "RIFF", a size, then "WAVE". Chunks follow from
            // offset 12.
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE")
            {
                error = "not a WAV file.";
                return false;
            }
            int format = 0, bits = 0, dataAt = -1, dataLen = 0;
            // Each chunk is a 4-byte id and a 4-byte little-endian size, then the body. The loop
            // ends when fewer than 8 bytes remain.
            for (int p = 12; p + 8 <= b.Length;)
            {
                string id = Tag(b, p);
                int size = BitConverter.ToInt32(b, p + 4);
                int body = p + 8;
                // A size that reads negative ends the walk, and the data check below then reports
                // the failure.
                if (size < 0)
                    break;
                // fmt fields: format tag at 0, channels at 2, sample rate at 4, bits per sample at
                // 14.
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26 && body + 26 <= b.Length) // extensible: real format is the first sub-format GUID
                        format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    dataAt = body;
                    // A data chunk claiming more than the file holds is cut to the bytes present.
                    dataLen = Math.Min(size, b.Length - body);
                    // Reading stops at the first data chunk, so a fmt chunk placed after it is
                    // never read.
                    break;
                }
                // Chunk bodies are padded to even length: a 5-byte body puts the next chunk 6
                // bytes on. A size running past the end of the file ends the walk.
                p = (int)Math.Min((long)body + size + (size & 1), b.Length);
            }
            if (dataAt < 0 || channels < 1 || rate < 1)
            {
                error = "no audio data found.";
                return false;
            }
            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32), floats = format == 3 && bits == 32;
            if (!pcm && !floats)
            {
                error = "only uncompressed PCM or 32-bit float WAV is supported.";
                return false;
            }
            // A trailing partial frame is dropped: 1001 bytes of 16-bit stereo give step 2 and 250
            // frames (500 samples).
            int step = bits / 8, frames = dataLen / step / channels;
            if (frames == 0)
            {
                error = "the file has no samples.";
                return false;
            }
            samples = new float[frames * channels];
            for (int i = 0, p = dataAt; i < samples.Length; i++, p += step)
            {
                switch (bits)
                {
                    // 8-bit PCM is unsigned with 128 as silence: 192 becomes 0.5.
                    case 8: samples[i] = (b[p] - 128) / 128f; break;
                    case 16: samples[i] = BitConverter.ToInt16(b, p) / 32768f; break;
                    // The three little-endian bytes go into the top of an int, and an arithmetic
                    // shift right by 8 sign-extends them: bytes FF FF FF decode to -1/8388608.
                    case 24: samples[i] = ((b[p] << 8 | b[p + 1] << 16 | b[p + 2] << 24) >> 8) / 8388608f; break;
                    // 32-bit is either float, copied as is, or integer scaled by 2^31.
                    default: samples[i] = floats ? BitConverter.ToSingle(b, p) : BitConverter.ToInt32(b, p) / 2147483648f; break;
                }
            }
            return true;
        }

        /// <summary>
        /// Past the end no tag can match, so reads near a truncated tail do not throw.
        /// </summary>
        private static string Tag(byte[] b, int at) =>
            at + 4 > b.Length ? "" : System.Text.Encoding.ASCII.GetString(b, at, 4);

        // one synthesized bell strike: fundamental, octave and two inharmonic partials,
        // each higher partial decaying faster; 4 ms attack, exponential decays
        private static void AddBell(float[] buf, float startSec, float freq, float lengthSec, float decay, float gain = 1f)
        {
            float[] partial = { 1f, 2f, 2.76f, 5.40f };
            float[] amp = { 1f, 0.5f, 0.25f, 0.1f };
            // Notes running past the end of the buffer are cut off.
            int n = (int)(lengthSec * Rate), start = (int)(startSec * Rate);
            for (int i = 0; i < n && start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                // Rises linearly to full level over 4 ms, 176 samples at 44100 Hz.
                float env = Mathf.Min(1f, t / 0.004f);
                float s = 0f;
                // Partial p decays (p + 1) times as fast: with decay 3.5 the fundamental falls to
                // 1/e in about 0.29 s, the top partial in about 0.07 s.
                for (int p = 0; p < partial.Length; p++)
                    s += amp[p] * Mathf.Sin(2f * Mathf.PI * freq * partial[p] * t) * Mathf.Exp(-t * decay * (1f + p));
                // Adding lets overlapping notes mix, and Normalize later rescales the sum.
                buf[start + i] += s * env * gain;
            }
        }

        private static float[] ChimeSamples()
        {
            // E6 bell then C6, notes overlapping so the first hangs under the second
            var buf = new float[(int)(Rate * 1.6f)];
            AddBell(buf, 0.00f, 1318.5f, 0.90f, 3.5f);
            // Starting at 0.45 s and lasting 1.1 s, the C6 ends at 1.55 s, inside the 1.6 s
            // buffer.
            AddBell(buf, 0.45f, 1046.5f, 1.10f, 3.0f);
            return Normalize(buf, 0.8f);
        }

        private static float[] BellSamples()
        {
            var buf = new float[(int)(Rate * 2.4f)];
            AddBell(buf, 0f, 523.25f, 2.3f, 1.8f); // one struck C5: mellow, rings for seconds
            return Normalize(buf, 0.8f);
        }

        private static float[] BeepSamples()
        {
            var buf = new float[(int)(Rate * 0.9f)];
            for (int beep = 0; beep < 3; beep++)
            {
                // Beeps start at 0, 0.28 and 0.56 s and last 0.14 s each.
                int start = (int)(Rate * beep * 0.28f);
                int n = (int)(Rate * 0.14f);
                for (int i = 0; i < n && start + i < buf.Length; i++)
                {
                    float t = i / (float)Rate;
                    // A 5 ms ramp at both ends of each beep, measured from the nearer end, avoids
                    // clicks.
                    float env = Mathf.Min(1f, Mathf.Min(i, n - i) / (Rate * 0.005f));
                    float s = Mathf.Sin(2f * Mathf.PI * 1760f * t) + 0.3f * Mathf.Sin(2f * Mathf.PI * 3520f * t);
                    buf[start + i] += s * env;
                }
            }
            return Normalize(buf, 0.6f);
        }

        private static float[] CuckooSamples()
        {
            var buf = new float[(int)(Rate * 1.5f)];
            var calls = new[] { new[] { 659.25f, 523.25f }, new[] { 659.25f, 523.25f } };
            for (int c = 0; c < calls.Length; c++)
            {
                // Calls start 0.70 s apart, and in each the second note begins 0.25 s after the
                // first.
                float t0 = c * 0.70f;
                AddWhistle(buf, t0, calls[c][0], 0.20f);
                AddWhistle(buf, t0 + 0.25f, calls[c][1], 0.32f);
            }
            return Normalize(buf, 0.7f);
        }

        private static float[] MusicBoxSamples()
        {
            // glockenspiel: E6 E6 G6 E6 E6 G6
            var notes = new[] { 1318.5f, 1318.5f, 1568.0f, 1318.5f, 1318.5f, 1568.0f };
            var starts = new[] { 0f, 0.2f, 0.4f, 0.9f, 1.1f, 1.3f };
            var buf = new float[(int)(Rate * 2.6f)];
            for (int n = 0; n < notes.Length; n++)
                AddTine(buf, starts[n], notes[n], 1.2f);
            return Normalize(buf, 0.7f);
        }

        private static float[] MarimbaSamples()
        {
            var notes = new[] { 523.25f, 659.25f, 783.99f, 1046.5f }; // C5 E5 G5 C6
            var buf = new float[(int)(Rate * 1.4f)];
            for (int n = 0; n < notes.Length; n++)
                AddMarimba(buf, n * 0.15f, notes[n], 0.8f);
            return Normalize(buf, 0.8f);
        }

        private static float[] WindChimeSamples()
        {
            // G6 A6 C7 D7 E7 - five bells in a little falling-and-answering run
            var notes = new[] { 1567.98f, 1760.0f, 2093.0f, 2349.3f, 2637.0f };
            var seq = new[] { 2, 4, 1, 3, 0, 2, 4 };
            var starts = new[] { 0f, 0.13f, 0.31f, 0.42f, 0.66f, 0.80f, 1.05f };
            var buf = new float[(int)(Rate * 2.4f)];
            for (int i = 0; i < seq.Length; i++)
                AddBell(buf, starts[i], notes[seq[i]], 1.3f, 2.4f, 1f - i * 0.08f);
            return Normalize(buf, 0.7f);
        }

        private static float[] TriangleSamples()
        {
            var buf = new float[(int)(Rate * 2.2f)];
            AddTriangle(buf, 0f);
            // The second tap sums with the still-ringing first, and both last to the end of the
            // 2.2 s buffer.
            AddTriangle(buf, 0.35f);
            return Normalize(buf, 0.6f);
        }

        private static float[] GongSamples()
        {
            // low C3 with inharmonic partials; swells in over ~10 ms to skip the click
            var partial = new[] { 1f, 1.52f, 2.15f, 2.71f, 3.40f, 4.17f };
            var amp = new[] { 1f, 0.7f, 0.5f, 0.35f, 0.25f, 0.15f };
            int len = (int)(Rate * 3.2f);
            var buf = new float[len];
            for (int i = 0; i < len; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Min(1f, t / 0.01f);
                float s = 0f;
                for (int p = 0; p < partial.Length; p++)
                {
                    // Upper partials fade in, faster for lower p, while the fundamental is at full
                    // level at once.
                    float swell = 1f - Mathf.Exp(-t * (6f - p * 0.8f));
                    // Higher partials decay faster: 0.9 per second for the fundamental, 2.65 for
                    // the sixth.
                    s += amp[p] * Mathf.Sin(2f * Mathf.PI * 130.8f * partial[p] * t) * Mathf.Exp(-t * (0.9f + p * 0.35f)) * (p == 0 ? 1f : swell);
                }
                buf[i] = s * env;
            }
            return Normalize(buf, 0.85f);
        }

        private static void AddTine(float[] buf, float startSec, float freq, float lengthSec)
        {
            // glockenspiel bar: fundamental + inharmonic upper partial with a sharp fast decay
            int n = (int)(lengthSec * Rate), start = (int)(startSec * Rate);
            for (int i = 0; i < n && start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Min(1f, t / 0.002f);
                float s = Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t * 3f)
                        + 0.4f * Mathf.Sin(2f * Mathf.PI * freq * 6.27f * t) * Mathf.Exp(-t * 25f);
                buf[start + i] += s * env;
            }
        }

        private static void AddMarimba(float[] buf, float startSec, float freq, float lengthSec)
        {
            // wooden bar: fundamental + a partial two octaves up that dies in milliseconds
            int n = (int)(lengthSec * Rate), start = (int)(startSec * Rate);
            for (int i = 0; i < n && start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Min(1f, t / 0.003f);
                float s = Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t * 5f)
                        + 0.3f * Mathf.Sin(2f * Mathf.PI * freq * 4f * t) * Mathf.Exp(-t * 30f);
                buf[start + i] += s * env;
            }
        }

        private static void AddTriangle(float[] buf, float startSec)
        {
            // triangle rod: high E7 fundamental + higher partials, ringing to the end of the buffer
            var partial = new[] { 2637f, 4186f, 5588f, 7040f };
            float[] amp = { 1f, 0.6f, 0.4f, 0.25f };
            int start = (int)(startSec * Rate);
            for (int i = 0; start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Min(1f, t / 0.001f);
                float s = 0f;
                for (int p = 0; p < partial.Length; p++)
                    s += amp[p] * Mathf.Sin(2f * Mathf.PI * partial[p] * t) * Mathf.Exp(-t * (1.8f + p * 0.9f));
                buf[start + i] += s * env;
            }
        }

        private static void AddWhistle(float[] buf, float startSec, float freq, float lengthSec)
        {
            int start = (int)(startSec * Rate), n = (int)(lengthSec * Rate);
            float phase = 0f;
            for (int i = 0; i < n && start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                // Fades in over 30 ms and out over the last 80 ms of the note.
                float env = Mathf.Min(1f, t / 0.03f) * Mathf.Min(1f, (lengthSec - t) / 0.08f);
                // slow vibrato; phase accumulated so the pitch bends without buzzing
                phase += 2f * Mathf.PI * freq * (1f + 0.004f * Mathf.Sin(2f * Mathf.PI * 6f * t)) / Rate;
                float s = Mathf.Sin(phase) + 0.15f * Mathf.Sin(2f * phase); // pure + a whisper of clarinet-ish octave
                buf[start + i] += s * env;
            }
        }

        /// <summary>
        /// Scales the buffer so its loudest sample equals peak: a maximum of 2.4 with peak 0.8
        /// multiplies every sample by 1/3. An all-silent buffer is returned unchanged.
        /// </summary>
        private static float[] Normalize(float[] buf, float peak)
        {
            float max = 0f;
            foreach (float s in buf)
                max = Mathf.Max(max, Mathf.Abs(s));
            if (max > 0f)
                for (int i = 0; i < buf.Length; i++)
                    buf[i] *= peak / max;
            return buf;
        }
    }
}
