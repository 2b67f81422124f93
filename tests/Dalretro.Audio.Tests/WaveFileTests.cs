using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Dalretro.Audio;
using Xunit;

namespace Dalretro.Audio.Tests
{
    public class WaveFileTests
    {
        readonly byte[] Mono16;

        public WaveFileTests()
        {
            Library.Start();
            Mono16 = Audio.PcmFormat(1, 16, 8000);
        }

        static byte[] Seconds(int seconds)
        {
            // 16000 bytes are one second of 8 kHz, 16-bit mono (8000 × 2). Each byte holds its
            // 1-based second, so a cut in the wrong place shows in the data.
            byte[] b = new byte[seconds * 16000];
            for (int i = 0; i < b.Length; i++)
                b[i] = (byte)(i / 16000 + 1);
            return b;
        }

        [Fact]
        public void TheTrialReminderIsShownFirstAndClosedWithOk()
        {
            Assert.Equal("Trial version reminder - Dalretro.Audio", Library.ReminderTitle);
            Assert.True(Library.ReminderClosedByOk);
        }

        [Fact]
        public void WaveWriterWritesWhatWaveReaderReadsBack()
        {
            byte[] wav = Audio.Wav(Mono16, Seconds(3));
            using (WaveReader wr = new WaveReader(new MemoryStream(wav)))
            {
                Assert.Equal(Mono16, AudioCompressionManager.FormatBytes(wr.ReadFormat()));
                Assert.Equal(Seconds(3), wr.ReadData());
                // 48000 bytes at 16000 bytes a second is 3000 ms.
                Assert.Equal(3000, wr.GetDurationInMS());
                Assert.Equal(48000, wr.GetLengthInBytes());
                Assert.Equal(Seconds(3).Skip(16000).ToArray(), wr.ReadData(1, int.MaxValue));
                Assert.Equal(Seconds(3).Skip(32000).Take(100).ToArray(), wr.ReadDataInBytes(32000, 100));
            }
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            // The RIFF size field counts everything after itself and the tag, which is the file
            // length less 8.
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            // 64 zero bytes have no RIFF header.
            Assert.Throws<AudioException>(() => new WaveReader(new MemoryStream(new byte[64])));
        }

        [Fact]
        public void CopyTrimsAFileAndChecksItsArguments()
        {
            string input = Audio.WriteWav(Mono16, Seconds(3)), output = Audio.TempFile(".wav");
            // Starts at second 1 and takes 1 second, so the output is the bytes of second 2.
            AudioCompressionManager.Copy(input, output, 1, 1);
            WaveFormat wf;
            byte[] data;
            Audio.ReadWav(output, out wf, out data);
            Assert.Equal(8000, wf.nSamplesPerSec);
            Assert.Equal(Seconds(3).Skip(16000).Take(16000).ToArray(), data);
            // A negative start or a zero duration is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => AudioCompressionManager.Copy(new MemoryStream(), new MemoryStream(), -1, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => AudioCompressionManager.Copy(new MemoryStream(), new MemoryStream(), 0, 0));
        }

        [Fact]
        public void InsertPutsDataAfterTheGivenSecond()
        {
            string input = Audio.WriteWav(Mono16, Seconds(2)), output = Audio.TempFile(".wav");
            byte[] insert = Enumerable.Repeat((byte)9, 10).ToArray();
            AudioCompressionManager.Insert(input, output, 1, insert);
            WaveFormat wf;
            byte[] data;
            Audio.ReadWav(output, out wf, out data);
            Assert.Equal(Seconds(2).Take(16000).Concat(insert).Concat(Seconds(2).Skip(16000)).ToArray(), data);
            Assert.Throws<ArgumentNullException>(() => AudioCompressionManager.Insert(new MemoryStream(), new MemoryStream(), 0, null));
        }

        [Fact]
        public void RemoveCutsTheMiddleTheStartOrTheEnd()
        {
            string input = Audio.WriteWav(Mono16, Seconds(3));
            byte[] all = Seconds(3);
            foreach (var c in new[] { new { from = 1, duration = 1, expected = all.Take(16000).Concat(all.Skip(32000)) },
                                      new { from = 0, duration = 2, expected = all.Skip(32000) },
                                      new { from = 1, duration = int.MaxValue, expected = all.Take(16000) } })
            {
                string output = Audio.TempFile(".wav");
                AudioCompressionManager.Remove(input, output, c.from, c.duration);
                WaveFormat wf;
                byte[] data;
                Audio.ReadWav(output, out wf, out data);
                Assert.Equal(c.expected.ToArray(), data);
            }
            Assert.Throws<ArgumentOutOfRangeException>(() => AudioCompressionManager.Remove(new MemoryStream(), new MemoryStream(), 0, 0));
        }

        [Fact]
        public void JoinAppendsFilesInOrder()
        {
            string a = Audio.WriteWav(Mono16, Seconds(1)), b = Audio.WriteWav(Mono16, Seconds(2)), output = Audio.TempFile(".wav");
            AudioCompressionManager.Join(output, a, b);
            WaveFormat wf;
            byte[] data;
            Audio.ReadWav(output, out wf, out data);
            Assert.Equal(Seconds(1).Concat(Seconds(2)).ToArray(), data);
            // Joining with no input files is rejected.
            Assert.Throws<ArgumentOutOfRangeException>(() => AudioCompressionManager.Join(output));
        }

        [Fact]
        public void MixKeepsTheLouderSampleOrAddsOppositeSigns()
        {
            IntPtr format = AudioCompressionManager.GetPcmFormat(1, 16, 8000);
            short[] a = { 100, -100, 100, -300, 7 };
            short[] b = { 300, -300, -30, 100 };
            byte[] ab = new byte[10], bb = new byte[8];
            Buffer.BlockCopy(a, 0, ab, 0, 10);
            Buffer.BlockCopy(b, 0, bb, 0, 8);
            // Same signs keep the louder sample (100 and 300 give 300). Opposite signs are added
            // (100 and -30 give 70). The longer input's extra sample 7 passes unchanged.
            Assert.Equal(new short[] { 300, -300, 70, -200, 7 }, Audio.Samples(AudioCompressionManager.Mix(format, ab, bb)));

            IntPtr format8 = AudioCompressionManager.GetPcmFormat(1, 8, 8000);
            // For 8-bit the expectations are the mean of the two bytes (100 and 200 give 150), and
            // the unmatched 7 is kept.
            Assert.Equal(new byte[] { 150, 10, 7 }, AudioCompressionManager.Mix(format8, new byte[] { 100, 0, 7 }, new byte[] { 200, 20 }));

            string fa = Audio.WriteWav(Mono16, ab), fb = Audio.WriteWav(Mono16, bb), output = Audio.TempFile(".wav");
            AudioCompressionManager.Mix(output, fa, fb);
            WaveFormat wf;
            byte[] data;
            Audio.ReadWav(output, out wf, out data);
            Assert.Equal(new short[] { 300, -300, 70, -200, 7 }, Audio.Samples(data));
            // Mixing needs at least one data array.
            Assert.Throws<ArgumentOutOfRangeException>(() => AudioCompressionManager.Mix(format));
        }

        [Fact]
        public void ReverseReversesWholeFramesOf16And8Bits()
        {
            byte[] stereo = { 1, 2, 3, 4, 5, 6, 7, 8 };
            // Whole frames move: a 16-bit stereo frame is 4 bytes and keeps its byte order.
            Assert.Equal(new byte[] { 5, 6, 7, 8, 1, 2, 3, 4 }, AudioCompressionManager.Reverse(AudioCompressionManager.GetPcmFormat(2, 16, 8000), stereo));
            byte[] pcm16 = { 1, 2, 3, 4, 5, 6 };
            Assert.Equal(new byte[] { 5, 6, 3, 4, 1, 2 }, AudioCompressionManager.Reverse(AudioCompressionManager.GetPcmFormat(1, 16, 8000), pcm16));
            // The input array is left as it was; Reverse returns a new one.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, pcm16);
            Assert.Equal(new byte[] { 3, 2, 1 }, AudioCompressionManager.Reverse(AudioCompressionManager.GetPcmFormat(1, 8, 8000), new byte[] { 1, 2, 3 }));
        }

        [Fact]
        public void ChangeVolumeScalesAndClipsSamples()
        {
            byte[] pcm16 = new byte[6];
            Buffer.BlockCopy(new short[] { 1000, -20000, 30000 }, 0, pcm16, 0, 6);
            byte[] louder = AudioCompressionManager.ChangeVolume(AudioCompressionManager.GetPcmFormat(1, 16, 8000), pcm16, 200);
            // At 200%, 1000 becomes 2000. -40000 clips to -32768 and 60000 clips to 32767.
            Assert.Equal(new short[] { 2000, -32768, 32767 }, Audio.Samples(louder));
            byte[] quieter = AudioCompressionManager.ChangeVolume(AudioCompressionManager.GetPcmFormat(1, 8, 8000), new byte[] { 128, 228, 0, 255 }, 50);
            // 8-bit samples are scaled around 128. At 50%, 228 gives 178, 0 gives 64, and 255
            // gives 191 once 127.5 is truncated.
            Assert.Equal(new byte[] { 128, 178, 64, 191 }, quieter);
            Assert.Throws<ArgumentOutOfRangeException>(() => AudioCompressionManager.ChangeVolume(IntPtr.Zero, pcm16, -1));
        }

        /// <summary>MPEG-1 Layer III frames at 128 kbit/s, 44.1 kHz, joint stereo: 417 bytes each.</summary>
        static byte[] Mp3Frames(int count)
        {
            // Only the 4 header bytes of each frame are set; the rest are zero.
            byte[] b = new byte[417 * count];
            for (int i = 0; i < count; i++)
            {
                b[i * 417] = 0xFF;
                b[i * 417 + 1] = 0xFB;
                b[i * 417 + 2] = 0x90;
                b[i * 417 + 3] = 0x40;
            }
            return b;
        }

        [Fact]
        public void Mp3ReaderFindsTheFormatAndReadsSeconds()
        {
            byte[] frames = Mp3Frames(100);
            // The 7 leading bytes come before the first frame, so the reader has to search for it.
            byte[] file = new byte[7].Concat(frames).ToArray();
            using (Mp3Reader reader = new Mp3Reader(new MemoryStream(file)))
            {
                WaveFormat wf = AudioCompressionManager.GetWaveFormat(reader.ReadFormat());
                Assert.Equal(AudioCompressionManager.MpegLayer3FormatTag, wf.wFormatTag);
                Assert.Equal(44100, wf.nSamplesPerSec);
                Assert.Equal(2, wf.nChannels);
                // 128 kbit/s / 8 = 16000 bytes a second, which ReadData uses to turn seconds into
                // byte offsets.
                Assert.Equal(16000, wf.nAvgBytesPerSec);
                // 41700 bytes × 1000 / 16000 = 2606 ms, truncated.
                Assert.Equal(frames.Length * 1000 / 16000, reader.GetDurationInMS());
                Assert.Equal(frames.Skip(16000).Take(16000).ToArray(), reader.ReadData(1, 1));
                Assert.Equal(frames.Skip(32000).ToArray(), reader.ReadData(2, int.MaxValue));
            }
            // 100 zero bytes contain no frame header.
            Assert.Throws<Mp3ReaderException>(() => new Mp3Reader(new MemoryStream(new byte[100])).ReadFormat());

            MemoryStream output = new MemoryStream();
            Mp3Writer writer = new Mp3Writer(output);
            writer.WriteData(frames.Take(417).ToArray());
            // An empty write adds nothing, so the output equals the frames exactly.
            writer.WriteData(new byte[0]);
            writer.WriteData(frames.Skip(417).ToArray());
            Assert.Equal(frames, output.ToArray());
        }

        [Fact]
        public void RawReaderReadsSecondsOfAHeaderlessStream()
        {
            MemoryStream ms = new MemoryStream();
            RawWriter writer = new RawWriter(ms);
            writer.WriteData(Seconds(2));
            writer.WriteData(Seconds(1));
            byte[] raw = ms.ToArray();
            // RawWriter adds no header, only the data in the order it was written.
            Assert.Equal(Seconds(2).Concat(Seconds(1)).ToArray(), raw);

            RawReader reader = new RawReader(new MemoryStream(raw), AudioCompressionManager.GetPcmFormat(1, 16, 8000));
            Assert.Equal(3000, reader.GetDurationInMS());
            Assert.Equal(raw, reader.ReadData());
            Assert.Equal(raw.Skip(16000).ToArray(), reader.ReadData(1));
            Assert.Equal(raw.Skip(16000).Take(16000).ToArray(), reader.ReadData(1, 1));
        }

        [Fact]
        public void SoundLevelMeterDrawsItsData()
        {
            using (SoundLevelMeter meter = new SoundLevelMeter())
            {
                meter.BorderStyle = System.Windows.Forms.BorderStyle.None;
                meter.Size = new Size(100, 100);
                // 16384 is half of the 16-bit full scale; the expected pixels mark where that
                // level is drawn.
                meter.Data = Enumerable.Repeat((short)16384, 100).ToArray();
                Bitmap bmp = new Bitmap(100, 100);
                meter.DrawToBitmap(bmp, new Rectangle(0, 0, 100, 100));
                Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(50, 25).ToArgb());
                Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(50, 50).ToArgb());

                meter.Data = null;
                // Setting Data to null reads back as an empty array, not null.
                Assert.Empty(meter.Data);
                meter.DrawToBitmap(bmp, new Rectangle(0, 0, 100, 100));
                Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(50, 50).ToArgb());
            }
        }

        [Fact]
        public void MyCheckBoxKeepsItsSizeAndDrawsItsBox()
        {
            using (Free_Ringtone_Maker.MyCheckBox box = new Free_Ringtone_Maker.MyCheckBox())
            {
                box.AutoSize = true;
                // The control ignores AutoSize and keeps its set size.
                Assert.False(box.AutoSize);
                box.Size = new Size(80, 20);
                box.BackColor = Color.White;
                Bitmap bmp = new Bitmap(80, 20);
                box.DrawToBitmap(bmp, new Rectangle(0, 0, 80, 20));
                // Column 0 is expected to be the box border; column 30 is plain background.
                Color border = bmp.GetPixel(0, 10), outside = bmp.GetPixel(30, 10);
                Assert.NotEqual(outside.ToArgb(), border.ToArgb());
                Assert.Equal(Color.White.ToArgb(), outside.ToArgb());
            }
        }

        [Fact]
        public void FFmpegLinesGiveDurationAndTimeInSeconds()
        {
            string duration = MinoTo.FFmpeg.Funtions.ExtractDuration("  Duration: 00:01:02.50, start: 0.000000, bitrate: 128 kb/s");
            // 00:01:02.50 is 60 + 2.5 = 62.5 seconds.
            Assert.Equal(62.5f, MinoTo.FFmpeg.Funtions.TotalStringToSeconds(duration), 3);
            string time = MinoTo.FFmpeg.Funtions.ExtractTime("size=     256kB time=01:00:05.20 bitrate= 128.0kbits/s");
            // The extracted time keeps its trailing space.
            Assert.Equal("01:00:05.20 ", time);
            // 1 hour + 5.2 seconds = 3605.2 seconds.
            Assert.Equal(3605.2f, MinoTo.FFmpeg.Funtions.CurrentStringToSeconds(time), 2);
            // A line without the bitrate field yields an empty string.
            Assert.Equal("", MinoTo.FFmpeg.Funtions.ExtractTime("time=00:00:01.00 speed=1x"));
        }
    }
}
