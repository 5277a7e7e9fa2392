using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ClockDaddy
{
    // Ping sounds are synthesised here, once per sound, instead of being
    // shipped as files. A custom WAV file can stand in for them.
    internal static class Chime
    {
        // One cached clip per PingSound, built on first use.
        private static readonly AudioClip[] Clips =
            new AudioClip[Enum.GetValues(typeof(PingSound)).Length];

        /// <summary>
        /// Every synthesised clip is built at this rate, so a sample index i falls at i / 44100
        /// seconds; a custom WAV keeps its own rate.
        /// </summary>
        private const int Rate = 44100;

        // Where the Custom sound is read from: the "sounds" folder beside the
        // plugin DLL. Set once by the plugin at startup.
        public static string CustomDir { get; set; }

        public static string CustomPath => string.IsNullOrEmpty(CustomDir)
            ? null
            : Path.Combine(CustomDir, "custom.wav");

        /// <summary>
        /// Returns null for Off, and also for a value outside the enum's range. Callers must handle
        /// a null clip.
        /// </summary>
        public static AudioClip Get(PingSound sound)
        {
            if (sound == PingSound.Off)
            {
                return null;
            }

            if (sound == PingSound.Custom)
            {
                // A Custom sound with no file to play becomes the Chime, so a
                // ping never goes missing because of a file being moved.
                return LoadCustom() ?? Get(PingSound.Chime);
            }

            // Indexing by the enum value assumes PingSound values run from 0 without gaps; a new
            // member with a large explicit value would fall outside Clips and play nothing.
            int index = (int)sound;
            if (index < 0 || index >= Clips.Length)
            {
                return null;
            }

            // Built once and then reused for the rest of the session; the stored clip is never
            // destroyed.
            return Clips[index]
                ?? (Clips[index] = Build("ClockDaddy_" + sound, Samples(sound)));
        }

        // The recipe for each synthesised sound.
        private static float[] Samples(PingSound sound)
        {
            switch (sound)
            {
                case PingSound.Chime: return ChimeSamples();
                case PingSound.Bell: return BellSamples();
                case PingSound.Beeps: return BeepSamples();
                case PingSound.Cuckoo: return CuckooSamples();
                case PingSound.MusicBox: return MusicBoxSamples();
                case PingSound.Marimba: return MarimbaSamples();
                case PingSound.WindChimes: return WindChimeSamples();
                case PingSound.Triangle: return TriangleSamples();
                case PingSound.Gong: return GongSamples();
                // A single silent sample, so Build never creates a zero-length clip.
                default: return new float[1];
            }
        }

        private static AudioClip Build(string name, float[] samples, int channels = 1, int rate = Rate)
        {
            // AudioClip.Create takes frames per channel, not samples. Interleaved stereo with
            // 88200 samples gives 44100 frames, one second at 44100 Hz.
            AudioClip clip = AudioClip.Create(name, samples.Length / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        // Two bell strokes falling a major third, E6 to C6.
        private static float[] ChimeSamples()
        {
            float[] buf = new float[Rate * 8 / 5]; // 1.6 s
            AddBell(buf, 0.000f, 1318.5f, 0.9f, 3.5f);
            AddBell(buf, 0.450f, 1046.5f, 1.1f, 3.0f);
            return Normalize(buf, 0.8f);
        }

        // One large bell pealing alone, low and slow.
        private static float[] BellSamples()
        {
            float[] buf = new float[Rate * 12 / 5]; // 2.4 s
            AddBell(buf, 0.0f, 523.25f, 2.3f, 1.8f);
            return Normalize(buf, 0.8f);
        }

        // Three short two-tone beeps, the way a microwave or kitchen timer sounds.
        private static float[] BeepSamples()
        {
            float[] buf = new float[Rate * 9 / 10]; // 0.9 s
            for (int c = 0; c < 3; c++)
            {
                // Beeps start 0.28 s apart and last 0.14 s: starts at 0, 12348 and 24696 samples,
                // each 6174 samples long.
                int start = (int)(Rate * c * 0.28f);
                int n = (int)(Rate * 0.14f);
                for (int i = 0; i < n && start + i < buf.Length; i++)
                {
                    float t = i / (float)Rate;
                    // A 5 ms (220-sample) ramp at each end of a beep, so it doesn't click where it
                    // starts and stops.
                    float env = Mathf.Min(1f, Mathf.Min(i, n - i) / (Rate * 0.005f));
                    float tone = Mathf.Sin(2f * Mathf.PI * 1760f * t)
                                 + 0.3f * Mathf.Sin(2f * Mathf.PI * 3520f * t);
                    buf[start + i] += tone * env;
                }
            }
            return Normalize(buf, 0.6f);
        }

        // Two cuckoo calls: a falling major third (E5 to C5) on a soft
        // whistle with a touch of vibrato.
        private static float[] CuckooSamples()
        {
            float[] buf = new float[Rate * 3 / 2]; // 1.5 s
            for (int c = 0; c < 2; c++)
            {
                float start = c * 0.7f;
                AddWhistle(buf, start, 659.25f, 0.20f);
                AddWhistle(buf, start + 0.25f, 523.25f, 0.32f);
            }
            return Normalize(buf, 0.7f);
        }

        // Six notes on a music box: E6, E6, G6, played twice.
        private static float[] MusicBoxSamples()
        {
            float[] notes = { 1318.5f, 1318.5f, 1568f, 1318.5f, 1318.5f, 1568f };
            float[] starts = { 0f, 0.2f, 0.4f, 0.9f, 1.1f, 1.3f };

            // 2.6 s leaves room for the last note, at 1.3 s, to ring its full 1.2 s and end at 2.5
            // s.
            float[] buf = new float[(int)(Rate * 2.6f)];
            for (int i = 0; i < notes.Length; i++)
            {
                AddTine(buf, starts[i], notes[i], 1.2f);
            }
            return Normalize(buf, 0.7f);
        }

        // A rising C5-E5-G5-C6 figure on struck bars.
        private static float[] MarimbaSamples()
        {
            float[] notes = { 523.25f, 659.25f, 783.99f, 1046.5f };

            // The last bar starts at 0.45 s and rings 0.8 s, ending at 1.25 s, inside the 1.4 s
            // buffer.
            float[] buf = new float[(int)(Rate * 1.4f)];
            for (int i = 0; i < notes.Length; i++)
            {
                AddMarimba(buf, i * 0.15f, notes[i], 0.8f);
            }
            return Normalize(buf, 0.8f);
        }

        // Five notes (G6-A6-C7-D7-E7) struck in a loose, uneven order, each
        // stroke a little softer than the one before.
        private static float[] WindChimeSamples()
        {
            float[] notes = { 1567.98f, 1760f, 2093f, 2349.3f, 2637f };
            // Indexes into notes; order and starts must stay the same length. Gain falls 0.08 per
            // stroke, from 1.0 to 0.52 on the seventh.
            int[] order = { 2, 4, 1, 3, 0, 2, 4 };
            float[] starts = { 0.00f, 0.13f, 0.31f, 0.42f, 0.66f, 0.80f, 1.05f };

            float[] buf = new float[(int)(Rate * 2.4f)];
            for (int i = 0; i < order.Length; i++)
            {
                AddBell(buf, starts[i], notes[order[i]], 1.3f, 2.4f, 1f - i * 0.08f);
            }
            return Normalize(buf, 0.7f);
        }

        // A triangle struck twice.
        private static float[] TriangleSamples()
        {
            float[] buf = new float[(int)(Rate * 2.2f)];
            AddTriangle(buf, 0.0f);
            AddTriangle(buf, 0.35f);
            return Normalize(buf, 0.6f);
        }

        // A struck gong: inharmonic mode ratios (1, 1.52, 2.15, 2.71...) over a
        // 10 ms attack; the upper partials swell in and die away faster than
        // the fundamental.
        private static float[] GongSamples()
        {
            float[] ratios = { 1f, 1.52f, 2.15f, 2.71f, 3.40f, 4.17f };
            float[] levels = { 1f, 0.7f, 0.5f, 0.35f, 0.25f, 0.15f };

            float[] buf = new float[(int)(Rate * 3.2f)];
            for (int i = 0; i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                float attack = Mathf.Min(1f, t / 0.010f);
                float sum = 0f;
                for (int p = 0; p < ratios.Length; p++)
                {
                    // Upper partials swell in more slowly. The rate drops from 6.0 for the
                    // fundamental to 2.0 for the sixth partial; the fundamental skips the swell.
                    float swell = 1f - Mathf.Exp(-t * (6f - p * 0.8f));
                    float decay = Mathf.Exp(-t * (0.9f + p * 0.35f));
                    sum += levels[p] * Mathf.Sin(2f * Mathf.PI * 130.8f * ratios[p] * t)
                           * decay * (p == 0 ? 1f : swell);
                }
                buf[i] = sum * attack;
            }
            return Normalize(buf, 0.85f);
        }

        // Adds a bell's strike: inharmonic partials with a fast attack over a
        // decay that shortens at the higher partials.
        private static void AddBell(float[] buf, float startSec, float freq,
            float lengthSec, float decay, float gain = 1f)
        {
            float[] ratios = { 1f, 2f, 2.76f, 5.4f };
            float[] levels = { 1f, 0.5f, 0.25f, 0.1f };
            int start = (int)(startSec * Rate);
            int n = (int)(lengthSec * Rate);
            // Every Add* helper stops at the end of the buffer, so a note that runs past it is cut
            // off rather than written out of range.
            for (int i = 0; i < n && start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                float attack = Mathf.Min(1f, t / 0.004f);
                float sum = 0f;
                for (int p = 0; p < ratios.Length; p++)
                {
                    sum += levels[p] * Mathf.Sin(2f * Mathf.PI * freq * ratios[p] * t)
                           * Mathf.Exp(-t * decay * (1f + p));
                }
                buf[start + i] += sum * attack * gain;
            }
        }

        // Adds a cuckoo whistle: a slow attack and release, a touch of vibrato
        // and a faint second harmonic.
        private static void AddWhistle(float[] buf, float startSec, float freq, float lengthSec)
        {
            int start = (int)(startSec * Rate);
            int n = (int)(lengthSec * Rate);
            float phase = 0f;
            for (int i = 0; i < n && start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                // The second factor falls from 1 to 0 over the last 80 ms, so the whistle fades
                // out rather than stopping dead.
                float env = Mathf.Min(1f, t / 0.03f) * Mathf.Min(1f, (lengthSec - t) / 0.08f);
                float f = freq * (1f + 0.004f * Mathf.Sin(2f * Mathf.PI * 6f * t));
                // Phase is summed sample by sample because the frequency moves with the vibrato;
                // sin(2πft) with a changing f would jump.
                phase += 2f * Mathf.PI * f / Rate;
                buf[start + i] += (Mathf.Sin(phase) + 0.15f * Mathf.Sin(2f * phase)) * env;
            }
        }

        // Adds a steel music-box tine. The partial at 6.27x dies away fast and
        // gives the attack its metallic ring.
        private static void AddTine(float[] buf, float startSec, float freq, float lengthSec)
        {
            int start = (int)(startSec * Rate);
            int n = (int)(lengthSec * Rate);
            for (int i = 0; i < n && start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                float attack = Mathf.Min(1f, t / 0.002f);
                float tine = Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t * 3f)
                             + 0.4f * Mathf.Sin(2f * Mathf.PI * freq * 6.27f * t)
                                    * Mathf.Exp(-t * 25f);
                buf[start + i] += tine * attack;
            }
        }

        // Adds a struck marimba bar: very fast attack, quick decay, with a
        // faint overtone two octaves up to give the wood its bite.
        private static void AddMarimba(float[] buf, float startSec, float freq, float lengthSec)
        {
            int start = (int)(startSec * Rate);
            int n = (int)(lengthSec * Rate);
            for (int i = 0; i < n && start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                float attack = Mathf.Min(1f, t / 0.003f);
                float bar = Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Exp(-t * 5f)
                            + 0.3f * Mathf.Sin(2f * Mathf.PI * freq * 4f * t) * Mathf.Exp(-t * 30f);
                buf[start + i] += bar * attack;
            }
        }

        // Adds a triangle strike: four partials (2637, 4186, 5588, 7040 Hz),
        // fast attack, fast decay.
        private static void AddTriangle(float[] buf, float startSec)
        {
            float[] freqs = { 2637f, 4186f, 5588f, 7040f };
            float[] levels = { 1f, 0.6f, 0.4f, 0.25f };
            int start = (int)(startSec * Rate);
            // A triangle strike runs on to the end of the buffer instead of having a fixed length.
            for (int i = 0; start + i < buf.Length; i++)
            {
                float t = i / (float)Rate;
                float attack = Mathf.Min(1f, t / 0.001f);
                float sum = 0f;
                for (int p = 0; p < freqs.Length; p++)
                {
                    sum += levels[p] * Mathf.Sin(2f * Mathf.PI * freqs[p] * t)
                           * Mathf.Exp(-t * (1.8f + p * 0.9f));
                }
                buf[start + i] += sum * attack;
            }
        }

        /// <summary>
        /// Scales the loudest sample to exactly peak. An all-silent buffer is left as it is, which
        /// avoids dividing by zero.
        /// </summary>
        private static float[] Normalize(float[] buf, float peak)
        {
            float max = 0f;
            foreach (float s in buf)
            {
                max = Mathf.Max(max, Mathf.Abs(s));
            }
            if (max > 0f)
            {
                for (int i = 0; i < buf.Length; i++)
                {
                    buf[i] *= peak / max;
                }
            }
            return buf;
        }

        private static AudioClip _custom;
        private static DateTime _customStamp;
        private static bool _customWarned;

        private static AudioClip LoadCustom()
        {
            string path = CustomPath;
            if (path == null || !File.Exists(path))
            {
                Warn("Ping Sound is Custom but " + (path ?? "sounds/custom.wav")
                    + " does not exist; playing Chime.");
                return null;
            }

            // The clip is reloaded only when the file's write time changes, so replacing
            // custom.wav takes effect on the next ping with no restart.
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            if (_custom != null && stamp == _customStamp)
            {
                return _custom;
            }

            _customStamp = stamp;
            if (_custom != null)
            {
                // The old clip is destroyed before replacement so repeated edits don't leak audio
                // clips.
                UnityEngine.Object.Destroy(_custom);
            }

            _custom = null;
            try
            {
                if (TryReadWav(File.ReadAllBytes(path), out float[] samples,
                    out int channels, out int rate, out string error))
                {
                    _custom = Build("ClockDaddy_Custom", samples, channels, rate);
                    // Warnings are reset only after a successful load; until then each failure
                    // logs just once instead of on every ping.
                    _customWarned = false;
                }
                else
                {
                    Warn("Could not play " + path + ": " + error + " Playing Chime instead.");
                }
            }
            catch (IOException e)
            {
                Warn("Could not read " + path + ": " + e.Message);
            }
            return _custom;
        }

        /// <summary>
        /// Logs only the first of a run of failures.
        /// </summary>
        private static void Warn(string message)
        {
            if (_customWarned)
            {
                return;
            }
            _customWarned = true;
            Debug.LogWarning("[ClockDaddy] " + message);
        }

        // Reads a WAV file's samples. Uncompressed PCM of 8, 16, 24 or 32 bits
        // and IEEE float are accepted; samples are returned interleaved in the
        // file's own channel count.
        internal static bool TryReadWav(byte[] b, out float[] samples,
            out int channels, out int rate, out string error)
        {
            samples = null;
            channels = rate = 0;
            error = null;

            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE")
            {
                error = "not a WAV file.";
                return false;
            }

            int format = 0, bits = 0, dataAt = -1, dataLen = 0;
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string id = Tag(b, p);
                // A chunk size read as negative, over 2 GB, stops the scan instead of moving p
                // backwards.
                int size = BitConverter.ToInt32(b, p + 4);
                int at = p + 8;
                if (size < 0)
                {
                    break;
                }
                if (id == "fmt " && at + 16 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, at);
                    channels = BitConverter.ToUInt16(b, at + 2);
                    rate = BitConverter.ToInt32(b, at + 4);
                    bits = BitConverter.ToUInt16(b, at + 14);
                    // WAVE_FORMAT_EXTENSIBLE keeps the real format code at the start of its
                    // sub-format GUID, 24 bytes into the fmt chunk.
                    if (format == 0xFFFE && size >= 26 && at + 26 <= b.Length)
                    {
                        format = BitConverter.ToUInt16(b, at + 24);
                    }
                }
                else if (id == "data")
                {
                    dataAt = at;
                    // A data chunk longer than the file, as in a truncated download, is read only
                    // up to what is actually there.
                    dataLen = Math.Min(size, b.Length - at);
                    break;
                }
                // RIFF chunks are word-aligned: an odd-sized chunk is followed by one padding
                // byte. A size running past the end of the file ends the scan.
                p = (int)Math.Min((long)at + size + (size & 1), b.Length);
            }

            if (dataAt < 0 || channels < 1 || rate < 1)
            {
                error = "no audio data found.";
                return false;
            }

            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            bool floatFormat = format == 3 && bits == 32;
            if (!pcm && !floatFormat)
            {
                error = "only uncompressed PCM or 32-bit float WAV is supported.";
                return false;
            }

            int width = bits / 8;
            // Rounds down to whole frames. Stereo 16-bit data of 10 bytes gives 5 samples, cut to
            // 4.
            int count = dataLen / width / channels * channels;
            if (count == 0)
            {
                error = "the file has no samples.";
                return false;
            }

            samples = new float[count];
            for (int i = 0, at = dataAt; i < count; i++, at += width)
            {
                switch (bits)
                {
                    case 8:
                        // 8-bit WAV is unsigned, centred on 128; larger widths are signed.
                        samples[i] = (b[at] - 128) / 128f;
                        break;
                    case 16:
                        samples[i] = BitConverter.ToInt16(b, at) / 32768f;
                        break;
                    case 24:
                        // Shifting left 8 and back right 8 extends the sign of the 24-bit value:
                        // bytes 00 00 80 give -8388608, which becomes -1.0.
                        samples[i] = ((b[at] | (b[at + 1] << 8) | (b[at + 2] << 16)) << 8 >> 8)
                            / 8388608f;
                        break;
                    default:
                        samples[i] = floatFormat
                            ? BitConverter.ToSingle(b, at)
                            : BitConverter.ToInt32(b, at) / 2147483648f;
                        break;
                }
            }
            return true;
        }

        private static string Tag(byte[] b, int at) =>
            at + 4 <= b.Length ? Encoding.ASCII.GetString(b, at, 4) : "";
    }
}
