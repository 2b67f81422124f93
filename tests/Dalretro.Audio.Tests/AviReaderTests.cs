/*
 * Builds AVI files as RIFF byte arrays in memory, each with a video stream and optionally an
 * interleaved PCM audio stream. It checks that AviReader finds the audio stream and its format,
 * and reads the data whole, by seconds and by bytes. A video-only AVI must report no audio, and a
 * WAVE file must be rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Dalretro.Audio;
using Xunit;

namespace Dalretro.Audio.Tests
{
    public class AviReaderTests
    {
        public AviReaderTests()
        {
            Library.Start();
        }

        static byte[] Chunk(string id, params byte[][] parts)
        {
            byte[] body = parts.SelectMany(p => p).ToArray();
            // An odd body gets one pad byte, since RIFF chunks align to even offsets, while the
            // size field keeps the unpadded length.
            byte[] pad = new byte[body.Length & 1];
            return Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(body.Length)).Concat(body).Concat(pad).ToArray();
        }

        static byte[] List(string type, params byte[][] parts)
        {
            return Chunk("LIST", new[] { Encoding.ASCII.GetBytes(type) }.Concat(parts).ToArray());
        }

        static byte[] Ints(params int[] values)
        {
            return values.SelectMany(BitConverter.GetBytes).ToArray();
        }

        static byte[] StreamHeader(string type, int scale, int rate, int length, int sampleSize)
        {
            // After the type come the stream header's 32-bit fields; rate divided by scale is the
            // stream rate, so 10 / 1 = 10 frames or 16000 / 2 = 8000 samples a second.
            return Chunk("strh", Encoding.ASCII.GetBytes(type), Ints(0, 0, 0, 0, scale, rate, 0, length, 0, 0, sampleSize, 0, 0));
        }

        /// <summary>An AVI with 10 video frames a second and, if given, 16-bit mono PCM at 8 kHz, interleaved.</summary>
        static byte[] Avi(byte[] audio)
        {
            int frames = 10;
            byte[] video = List("strl", StreamHeader("vids", 1, 10, frames, 0), Chunk("strf", Ints(40, 4, 4, 0x180001, 0, 48, 0, 0, 0, 0)));
            byte[][] streams = audio == null ? new[] { video }
                : new[] { video, List("strl", StreamHeader("auds", 2, 16000, audio.Length / 2, 2), Chunk("strf", Audio.PcmFormat(1, 16, 8000))) };
            int piece = audio == null ? 0 : audio.Length / frames;
            // Each of the 10 frames is a video chunk, followed, when there is audio, by its share
            // of the audio; the last share takes everything left.
            byte[][] movi = Enumerable.Range(0, frames).SelectMany(i => audio == null
                ? new[] { Chunk("00dc", new byte[48]) }
                : new[] { Chunk("00dc", new byte[48]), Chunk("01wb", audio.Skip(i * piece).Take(i == frames - 1 ? audio.Length : piece).ToArray()) }).ToArray();
            byte[] riff = new[] { Encoding.ASCII.GetBytes("AVI "), List("hdrl", new[] { Chunk("avih", new byte[56]) }.Concat(streams).ToArray()), List("movi", movi) }
                .SelectMany(p => p).ToArray();
            return Chunk("RIFF", riff);
        }

        static byte[] Ramp(int bytes)
        {
            // The i / 256 term shifts each 256-byte run, so the pattern does not simply repeat
            // every 256 bytes and a read from a wrong offset fails to match.
            return Enumerable.Range(0, bytes).Select(i => (byte)(i * 7 + i / 256)).ToArray();
        }

        [Fact]
        public void AviReaderReadsTheAudioStreamBesideTheVideo()
        {
            // 48000 bytes are 24000 samples of 16-bit mono at 8000 Hz, or three seconds, hence
            // 3000 ms.
            byte[] audio = Ramp(48000);
            AviReader reader = new AviReader(new MemoryStream(Avi(audio)));
            Assert.True(reader.HasAudio);
            Assert.Equal(Audio.PcmFormat(1, 16, 8000), AudioCompressionManager.FormatBytes(reader.ReadFormat()));
            Assert.Equal(audio, reader.ReadData());
            // One second is 8000 × 2 = 16000 bytes, so reading from second 1 skips that many
            // bytes, and (1, 1) takes the next 16000.
            Assert.Equal(audio.Skip(16000).ToArray(), reader.ReadData(1));
            Assert.Equal(audio.Skip(16000).Take(16000).ToArray(), reader.ReadData(1, 1));
            Assert.Equal(audio.Skip(100).Take(50).ToArray(), reader.ReadDataInBytes(100, 50));
            Assert.Equal(audio.Skip(47000).ToArray(), reader.ReadDataInBytes(47000));
            Assert.Equal(3000, reader.GetDurationInMS());
            Assert.Equal(48000, reader.GetLengthInBytes());
            reader.Close();
        }

        [Fact]
        public void AnAviWithoutAudioHasNoAudioAndNotAnAviRaises()
        {
            AviReader reader = new AviReader(new MemoryStream(Avi(null)));
            Assert.False(reader.HasAudio);
            // Without audio, the format must be a zero pointer, the data empty and the duration 0.
            Assert.Equal(IntPtr.Zero, reader.ReadFormat());
            Assert.Empty(reader.ReadData());
            Assert.Equal(0, reader.GetDurationInMS());
            reader.Close();

            Assert.Throws<AviReaderException>(() => new AviReader(new MemoryStream(Audio.Wav(Audio.PcmFormat(1, 16, 8000), new byte[100]))));
        }
    }
}
