/*
 * Tests the bedtime ping's sound. They cover a custom WAV in the sounds folder beside the plugin,
 * which is re-read whenever the file changes. If that file breaks, the ping falls back to Chime
 * and warns once; if it is missing, a different notice appears. They also check the synthesized
 * clips and TryReadWav's decoding and refusals. Every case drives a World through text commands
 * and asserts on the log it returns. The Wav helper builds each test file byte by byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ClockDaddy.Tests
{
    public class ChimeTests
    {
        /// <summary>
        /// Appending a sound name makes a complete setting command, such as "...Ping Sound=Custom".
        /// </summary>
        private const string Sound = "set 3 - Bedtime Reminder/Ping Sound=";

        [Fact]
        public void Custom_plays_the_wav_beside_the_plugin_reloads_it_and_warns_once_when_broken()
        {
            // The folder is created under World.PluginDir, and the finally block deletes it so
            // that custom.wav cannot leak into other tests.
            var dir = Directory.CreateDirectory(Path.Combine(World.PluginDir, "sounds")).FullName;
            var file = Path.Combine(dir, "custom.wav");
            var stamp = DateTime.UtcNow;
            // Each rewrite moves the last-write time one second past the previous one, so two
            // writes within the same clock tick still carry different stamps.
            void Put(byte[] bytes)
            {
                File.WriteAllBytes(file, bytes);
                File.SetLastWriteTimeUtc(file, stamp = stamp.AddSeconds(1));
            }
            try
            {
                var world = new World();
                world.Run(Sound + "Custom", "settings open");
                // 16-bit stereo uses 4 bytes per frame, so 22050 * 4 bytes gives 22050 frames,
                // which is 1.00s at 22050 Hz.
                Put(Wav(1, 16, new byte[22050 * 4], channels: 2, rate: 22050));
                Assert.Contains("sound ClockDaddy_Custom 2ch 22050Hz 1.00s volume 0.70", world.Run("button Test Ping"));
                // 4000 one-byte mono samples at the default 8000 Hz give 0.50s, which proves the
                // changed file was re-read.
                Put(Wav(1, 8, new byte[4000]));
                Assert.Contains("sound ClockDaddy_Custom 1ch 8000Hz 0.50s", world.Run("button Test Ping"));

                // Three bytes are not a RIFF file, so TryReadWav fails on them.
                Put(new byte[] { 1, 2, 3 });
                var log = world.Run("button Test Ping", "button Test Ping");
                // Both pings fall back to Chime, but the warning appears only on the first one.
                Assert.Equal(1, World.Count(log, "Could not play " + file + ": not a WAV file. Playing Chime instead."));
                Assert.Equal(2, World.Count(log, "sound ClockDaddy_Chime"));

                // 2400 bytes at 3 bytes per 24-bit sample give 800 samples, which is 0.10s at 8000
                // Hz; a good file after a broken one plays again.
                Put(Wav(1, 24, new byte[2400]));
                Assert.Contains("sound ClockDaddy_Custom 1ch 8000Hz 0.10s", world.Run("button Test Ping"));
                File.Delete(file);
                log = world.Run("button Test Ping");
                // A missing file gets its own message, distinct from the one for an unreadable
                // file.
                Assert.Contains("Ping Sound is Custom but " + file + " does not exist; playing Chime.", log);
                Assert.Contains("sound ClockDaddy_Chime", log);
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void Each_synthesized_sound_plays_its_own_clip_at_the_ping_volume_and_none_plays_nothing()
        {
            var world = new World();
            // A non-default volume shows that every clip takes its volume from Ping Volume.
            world.Run("settings open", "set 3 - Bedtime Reminder/Ping Volume=0.25");
            var lengths = new Dictionary<string, string>();
            foreach (var name in new[] { "Chime", "Bell", "Beeps", "Cuckoo", "MusicBox", "Marimba", "WindChimes", "Triangle", "Gong" })
            {
                var log = world.Run(Sound + name, "button Test Ping");
                // Single also asserts that each ping logs exactly one sound line.
                var line = log.Split('\n').Single(l => l.Contains("sound "));
                Assert.Contains("sound ClockDaddy_" + name + " 1ch 44100Hz ", line);
                Assert.EndsWith("s volume 0.25", line.TrimEnd());
                // The line ends "<length>s volume 0.25", so reversing the space-split words and
                // skipping "0.25" and "volume" lands on the length.
                lengths[name] = line.Split(' ').Reverse().Skip(2).First();
            }
            // The expected lengths follow the order of the names array above.
            Assert.Equal(new[] { "1.60s", "2.40s", "0.90s", "1.50s", "2.60s", "1.40s", "2.40s", "2.20s", "3.20s" }, lengths.Values);
            // Get returns the same instance on repeated calls, so each clip is built once and
            // reused.
            Assert.Same(Chime.Get(PingSound.Gong), Chime.Get(PingSound.Gong));

            // With None, the message still shows but no sound line is logged.
            var none = world.Run(Sound + "None", "button Test Ping");
            Assert.DoesNotContain("sound", none);
            Assert.Contains("message Center: Time for bed.", none);
        }

        /// <summary>
        /// Each row pairs a file with its decoded samples. 8-bit is unsigned: (192-128)/128 = 0.5,
        /// and 0 gives -1. 16-bit 0x4000/32768 = 0.5, and 0x8000 gives -1. 24-bit FF FF FF is -1
        /// over 2^23, and 0x400000 gives 0.5. 32-bit int 0x40000000/2^31 = 0.5. Float format 3 and
        /// extensible 0xFFFE with sub-format 3 pass through unchanged. An odd LIST chunk's pad byte
        /// is skipped. A data size larger than the bytes present reads only what exists. A stray
        /// byte after a whole stereo frame is dropped.
        /// </summary>
        public static IEnumerable<object[]> Decoded() => new[]
        {
            new object[] { Wav(1, 8, new byte[] { 192, 0 }), new[] { 0.5f, -1f } },
            new object[] { Wav(1, 16, new byte[] { 0x00, 0x40, 0x00, 0x80 }), new[] { 0.5f, -1f } },
            new object[] { Wav(1, 24, new byte[] { 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x40 }), new[] { -1f / 8388608f, 0.5f } },
            new object[] { Wav(1, 32, BitConverter.GetBytes(0x40000000)), new[] { 0.5f } },
            new object[] { Wav(3, 32, BitConverter.GetBytes(0.25f)), new[] { 0.25f } },
            new object[] { Wav(0xFFFE, 32, BitConverter.GetBytes(0.25f), subFormat: 3), new[] { 0.25f } },
            new object[] { Wav(1, 16, new byte[] { 0x00, 0x40 }, extra: new byte[5]), new[] { 0.5f } },
            new object[] { Wav(1, 16, new byte[] { 0x00, 0x40, 0x00, 0x40 }, dataSize: 100), new[] { 0.5f, 0.5f } },
            new object[] { Wav(1, 16, new byte[] { 0x00, 0x40, 0x00, 0x80, 0x11 }, channels: 2), new[] { 0.5f, -1f } },
        };

        [Theory]
        [MemberData(nameof(Decoded))]
        public void TryReadWav_decodes_each_sample_width_and_chunk_layout(byte[] wav, float[] expected)
        {
            // The error string doubles as the assertion message, so a failed decode shows its
            // reason.
            Assert.True(Chime.TryReadWav(wav, out var samples, out _, out _, out var error), error);
            Assert.Equal(expected, samples);
        }

        /// <summary>
        /// Take(36) ends the file right after the 16-byte fmt chunk, so there is no data chunk.
        /// Format 2 is not PCM or float, and 12 bits is not a supported width. One byte cannot hold
        /// a 16-bit sample. Only a "RIFF" marker is accepted.
        /// </summary>
        public static IEnumerable<object[]> Refused() => new[]
        {
            new object[] { Wav(1, 16, new byte[2]).Take(36).ToArray(), "no audio data found." },
            new object[] { Wav(2, 4, new byte[8]), "only uncompressed PCM or 32-bit float WAV is supported." },
            new object[] { Wav(1, 12, new byte[8]), "only uncompressed PCM or 32-bit float WAV is supported." },
            new object[] { Wav(1, 16, new byte[1]), "the file has no samples." },
            new object[] { "RIFX\0\0\0\0WAVEfmt "u8.ToArray(), "not a WAV file." },
        };

        [Theory]
        [MemberData(nameof(Refused))]
        public void TryReadWav_refuses_what_it_cannot_play(byte[] wav, string error)
        {
            Assert.False(Chime.TryReadWav(wav, out _, out _, out _, out var actual));
            Assert.Equal(error, actual);
        }

        /// <summary>A RIFF/WAVE file: fmt (extensible when subFormat is set), an optional odd-sized LIST chunk, then data.</summary>
        private static byte[] Wav(ushort format, ushort bits, byte[] data, ushort channels = 1, int rate = 8000,
            ushort subFormat = 0, byte[] extra = null, int? dataSize = null)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write("RIFF"u8);
            // The RIFF size is left as 0, and the cases above still decode, so the reader does not
            // rely on it.
            w.Write(0);
            w.Write("WAVEfmt "u8);
            // The fmt chunk grows from 16 to 40 bytes when the extensible fields are written.
            w.Write(subFormat > 0 ? 40 : 16);
            w.Write(format);
            w.Write(channels);
            w.Write(rate);
            // These lines write the byte rate and then the block align (bytes per frame), both
            // derived from channels and bits.
            w.Write(rate * channels * bits / 8);
            w.Write((ushort)(channels * bits / 8));
            w.Write(bits);
            if (subFormat > 0)
            {
                // These are the extension size 22, the valid bits and a zero channel mask. The
                // sub-format's first two bytes carry the format code, and its remaining 14 bytes
                // stay zero.
                w.Write((ushort)22);
                w.Write(bits);
                w.Write(0);
                w.Write(subFormat);
                w.Write(new byte[14]);
            }
            if (extra != null)
            {
                w.Write("LIST"u8);
                w.Write(extra.Length);
                w.Write(extra);
                // RIFF chunks are padded to an even length; 0xAA makes a misread pad byte show up
                // as a wrong tag or sample.
                if (extra.Length % 2 == 1) w.Write((byte)0xAA);
            }
            w.Write("data"u8);
            // dataSize lets the header claim more bytes than are actually written.
            w.Write(dataSize ?? data.Length);
            w.Write(data);
            return ms.ToArray();
        }
    }
}
