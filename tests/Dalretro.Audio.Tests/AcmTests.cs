/*
 * Exercises the audio compression manager through xUnit facts. They cover listing and enumerating
 * drivers, format tags and formats; choosing and suggesting compatible formats; one-shot, stream
 * and piecewise conversion; MP3 encoding; editing MP3 data; and level-meter data. Each test
 * instance calls Library.Start before any format is built. Formats are handled as pointers from
 * GetPcmFormat, GetMp3Format or GetFloat32Format and are read back through Wf. The expected names
 * and counts assume exactly two drivers, an MPEG Layer-3 codec and a PCM converter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dalretro.Audio;
using Xunit;

namespace Dalretro.Audio.Tests
{
    public class AcmTests
    {
        public AcmTests()
        {
            Library.Start();
        }

        /// <summary>
        /// Reads the WaveFormat fields behind a format pointer, so assertions can compare tag,
        /// channels, rate and bit depth.
        /// </summary>
        static WaveFormat Wf(IntPtr format)
        {
            return AudioCompressionManager.GetWaveFormat(format);
        }

        [Fact]
        public void DriversAreListedAndEnumerated()
        {
            DriverDetails[] drivers = AudioCompressionManager.GetDriverList();
            // The list must hold both drivers in this order, and the driver at index 1 is then
            // looked up again by its handle.
            Assert.Equal(new[] { "MPEG Layer-3 Codec", "PCM Converter" }, drivers.Select(d => d.ShortName).ToArray());
            Assert.Equal("PCM Converter", AudioCompressionManager.GetDriverDetails(drivers[1].Driver).ShortName);

            AudioCompressionManager acm = new AudioCompressionManager();
            List<string> seen = new List<string>();
            // Setting Proceed to false in the handler stops enumeration after the first driver, so
            // exactly one name is expected.
            acm.Driver += (s, e) => { seen.Add(e.DriverDetails.ShortName); e.Proceed = false; };
            acm.EnumDrivers();
            Assert.Single(seen);
        }

        [Fact]
        public void FormatTagsAndFormatsAreListedAndEnumerated()
        {
            FormatTagDetails[] tags = AudioCompressionManager.GetFormatTagList();
            Assert.Equal(new[] { "MPEG Layer-3", "PCM" }, tags.Select(t => t.FormatTagName).ToArray());
            Assert.Equal("MPEG Layer-3", AudioCompressionManager.GetFormatTagDetails(AudioCompressionManager.MpegLayer3FormatTag).FormatTagName);

            AudioCompressionManager acm = new AudioCompressionManager();
            List<int> tagEvents = new List<int>(), formatEvents = new List<int>();
            acm.FormatTag += (s, e) => tagEvents.Add(e.FormatTagDetails.FormatTag);
            acm.Format += (s, e) => formatEvents.Add(AudioCompressionManager.GetWaveFormat(e.FormatDetails.FormatHandle).nSamplesPerSec);
            acm.EnumFormatTags();
            acm.EnumFormats(AudioCompressionManager.PcmFormatTag);
            // Tag enumeration must report PCM as 1 and MPEG Layer-3 as 85, in that order, although
            // the tag list above gives MPEG Layer-3 first.
            Assert.Equal(new[] { 1, 85 }, tagEvents.ToArray());

            FormatDetails[] pcm = AudioCompressionManager.GetFormatList(AudioCompressionManager.PcmFormatTag);
            // Both sides are sorted, so only the set of rates must match between the list and the
            // enumeration, not their order.
            Assert.Equal(pcm.Select(f => Wf(f.FormatHandle).nSamplesPerSec).OrderBy(r => r), formatEvents.OrderBy(r => r));
            Assert.True(pcm.All(f => Wf(f.FormatHandle).wFormatTag == 1));

            WaveFormat wanted = new WaveFormat();
            wanted.wFormatTag = 1;
            wanted.nChannels = 2;
            wanted.nSamplesPerSec = 44100;
            wanted.wBitsPerSample = 16;
            // Fields left unset stay zero, and the query must match exactly one format.
            FormatDetails[] one = AudioCompressionManager.GetFormatList(wanted);
            Assert.Single(one);
            Assert.Equal("44.100 kHz, 16 Bit, Stereo", one[0].ToString());
            // With ShowFormatTag on, the tag name is put in front of the format name.
            one[0].ShowFormatTag = true;
            Assert.Equal("PCM 44.100 kHz, 16 Bit, Stereo", one[0].ToString());

            IntPtr mp3 = AudioCompressionManager.GetMp3Format(2, 128, 44100);
            Assert.Equal("128 kBit/s, 44.100 kHz, Stereo", AudioCompressionManager.GetFormatDetails(mp3).FormatName);

            FormatDetails[] compatible = AudioCompressionManager.GetCompatibleFormatList(AudioCompressionManager.GetPcmFormat(2, 16, 44100));
            // 128 kBit/s is 128000 / 8 = 16000 bytes a second, so the encoder must offer that rate
            // for 44.1 kHz stereo PCM, and every MP3 choice must keep 44100 Hz.
            Assert.Contains(compatible, f => Wf(f.FormatHandle).wFormatTag == 85 && Wf(f.FormatHandle).nAvgBytesPerSec == 16000);
            Assert.True(compatible.Where(f => Wf(f.FormatHandle).wFormatTag == 85).All(f => Wf(f.FormatHandle).nSamplesPerSec == 44100));
            // Decoding MP3 must not offer 8-bit PCM, while 32-bit float stereo must offer 16-bit
            // stereo PCM.
            Assert.DoesNotContain(AudioCompressionManager.GetCompatibleFormatList(AudioCompressionManager.GetMp3Format(2, 128, 44100)),
                f => Wf(f.FormatHandle).wFormatTag == 1 && Wf(f.FormatHandle).wBitsPerSample == 8);
            Assert.Contains(AudioCompressionManager.GetCompatibleFormatList(AudioCompressionManager.GetFloat32Format(2, 44100)),
                f => Wf(f.FormatHandle).wFormatTag == 1 && Wf(f.FormatHandle).nChannels == 2 && Wf(f.FormatHandle).wBitsPerSample == 16);
        }

        [Fact]
        public void ChooseCompatibleFormatTakesAFormatWithItsNames()
        {
            // With both pointers zero, the chooser must succeed with result 0 and pick 8 kHz,
            // 8-bit mono PCM.
            FormatChooseResult any = AudioCompressionManager.ChooseCompatibleFormat(IntPtr.Zero, IntPtr.Zero);
            Assert.Equal(0, any.Result);
            Assert.Equal("PCM", any.FormatTagName);
            Assert.Equal("8.000 kHz, 8 Bit, Mono", any.FormatName);

            // From 48 kHz mono MP3, the chosen PCM must keep the rate and channel count and use 16
            // bits.
            FormatChooseResult fromMp3 = AudioCompressionManager.ChooseCompatibleFormat(IntPtr.Zero, AudioCompressionManager.GetMp3Format(1, 64, 48000), "Format");
            Assert.Equal("48.000 kHz, 16 Bit, Mono", fromMp3.FormatName);
            Assert.Equal(48000, Wf(fromMp3.Format).nSamplesPerSec);
        }

        [Fact]
        public void ConvertChangesRateChannelsAndBits()
        {
            // 4410 stereo frames at 44100 Hz last 0.1 s; at 22050 Hz in mono 8-bit that is 2205
            // one-byte samples, hence 2205 bytes.
            byte[] stereo = Audio.Sine16(2, 44100, 4410);
            IntPtr from = AudioCompressionManager.GetPcmFormat(2, 16, 44100);
            byte[] mono8 = AudioCompressionManager.Convert(from, AudioCompressionManager.GetPcmFormat(1, 8, 22050), stereo, false);
            Assert.Equal(2205, mono8.Length);
            // the mono sample is the channels' average: 12000 * 0.75 = 9000 of 32768, 35 of 128 in 8 bits
            Assert.InRange(mono8.Max(), 128 + 33, 128 + 37);

            IntPtr float32 = AudioCompressionManager.GetFloat32Format(2, 44100);
            byte[] floats = AudioCompressionManager.Convert(from, float32, stereo, true);
            // Float samples take 4 bytes against 2, so the length doubles, and converting back
            // must give the same bytes.
            Assert.Equal(stereo.Length * 2, floats.Length);
            Assert.Equal(stereo, AudioCompressionManager.Convert(float32, from, floats, true));

            IntPtr pcm24 = AudioCompressionManager.GetPcmFormat(6, 24, 44100);
            // Six channels of 24 bits get tag -2, which is 0xFFFE read as a signed value, the
            // extensible wave format tag.
            Assert.Equal(-2, Wf(pcm24).wFormatTag);
            // Each frame grows to 6 channels × 3 bytes = 18 bytes, so 4410 frames give 79380
            // bytes.
            Assert.Equal(4410 * 18, AudioCompressionManager.Convert(from, pcm24, stereo, false).Length);

            string input = Audio.WriteWav(Audio.PcmFormat(2, 16, 44100), stereo), output = Audio.TempFile(".wav");
            // Streams the WAVE input through the converter into a writer whose header declares
            // 11025 Hz stereo 16-bit.
            using (WaveReader wr = new WaveReader(File.OpenRead(input)))
            using (WaveWriter ww = new WaveWriter(File.Create(output), Audio.PcmFormat(2, 16, 11025)))
                AudioCompressionManager.Convert(wr, ww, false);
            WaveFormat wf;
            byte[] data;
            Audio.ReadWav(output, out wf, out data);
            // 4410 frames at a quarter of the rate are 1102.5 frames, which the assertion expects
            // as 1103 frames of 4 bytes.
            Assert.Equal(1103 * 4, data.Length);

            // 22050 × 3 samples of 2 bytes are three seconds of silent 16-bit mono; at 8000 Hz
            // that is 24000 samples, or 48000 bytes.
            byte[] threeSeconds = new byte[22050 * 3 * 2];
            Assert.Equal(24000 * 2, AudioCompressionManager.Convert(AudioCompressionManager.GetPcmFormat(1, 16, 22050),
                AudioCompressionManager.GetPcmFormat(1, 16, 8000), threeSeconds, false).Length);
        }

        [Fact]
        public void AcmConverterConvertsPieceByPieceAsAWhole()
        {
            byte[] stereo = Audio.Sine16(2, 22050, 22050);
            IntPtr from = AudioCompressionManager.GetPcmFormat(2, 16, 22050), to = AudioCompressionManager.GetPcmFormat(1, 16, 22050);
            AcmConverter converter = new AcmConverter(from, to, false);
            // 10002 bytes ends halfway through a 4-byte stereo frame, yet the concatenated outputs
            // must equal the one-shot conversion of the whole buffer.
            byte[] pieces = converter.Convert(stereo.Take(10002).ToArray()).Concat(converter.Convert(stereo.Skip(10002).ToArray())).ToArray();
            converter.Close();
            Assert.Equal(AudioCompressionManager.Convert(from, to, stereo, false), pieces);
        }

        [Fact]
        public void CompatibleFormatsAreSuggested()
        {
            IntPtr pcm = AudioCompressionManager.GetPcmFormat(2, 16, 22050);
            // The suggested MP3 format must keep the PCM rate and channel count.
            WaveFormat mp3 = Wf(AudioCompressionManager.GetCompatibleFormat(pcm, AudioCompressionManager.MpegLayer3FormatTag));
            Assert.Equal(85, mp3.wFormatTag);
            Assert.Equal(22050, mp3.nSamplesPerSec);
            Assert.Equal(2, mp3.nChannels);
            WaveFormat back = Wf(AudioCompressionManager.GetCompatibleFormat(AudioCompressionManager.GetMp3Format(1, 32, 22050), AudioCompressionManager.PcmFormatTag));
            // From 32 kBit/s mono MP3, the PCM suggestion must be tag 1, mono, 22050 Hz and 16
            // bits.
            Assert.Equal(new[] { 1, 1, 22050, 16 }, new[] { (int)back.wFormatTag, back.nChannels, back.nSamplesPerSec, back.wBitsPerSample });
            // No MPEG Layer-3 format is expected for 7000 Hz PCM, so the call must raise
            // AudioException.
            Assert.Throws<AudioException>(() => AudioCompressionManager.GetCompatibleFormat(AudioCompressionManager.GetPcmFormat(1, 16, 7000), AudioCompressionManager.MpegLayer3FormatTag));
        }

        [Fact]
        public void Wave2Mp3WritesAnMp3FileThatMp3ReaderReadsBack()
        {
            string input = Audio.WriteWav(Audio.PcmFormat(2, 16, 44100), Audio.Sine16(2, 44100, 44100 * 2)), output = Audio.TempFile(".mp3");
            // The file overload encodes a two-second 44.1 kHz stereo WAVE; the reader must report
            // tag 85 and a duration of 2000 to 2200 ms.
            AudioCompressionManager.Wave2Mp3(input, output);
            using (Mp3Reader reader = new Mp3Reader(File.OpenRead(output)))
            {
                WaveFormat wf = Wf(reader.ReadFormat());
                Assert.Equal(new[] { 85, 2, 44100 }, new[] { (int)wf.wFormatTag, wf.nChannels, wf.nSamplesPerSec });
                Assert.InRange(reader.GetDurationInMS(), 2000, 2200);
            }

            // Builds one second of 8-bit mono at 16 kHz for the byte-array overload, which must
            // yield 1000 to 1200 ms of mono MP3.
            byte[] pcm8 = AudioCompressionManager.Convert(AudioCompressionManager.GetPcmFormat(1, 16, 16000), AudioCompressionManager.GetPcmFormat(1, 8, 16000), Audio.Sine16(1, 16000, 16000), false);
            byte[] mp3 = AudioCompressionManager.Wave2Mp3(AudioCompressionManager.GetPcmFormat(1, 8, 16000), pcm8);
            using (Mp3Reader reader = new Mp3Reader(new MemoryStream(mp3)))
            {
                WaveFormat wf = Wf(reader.ReadFormat());
                Assert.Equal(new[] { 85, 1, 16000 }, new[] { (int)wf.wFormatTag, wf.nChannels, wf.nSamplesPerSec });
                Assert.InRange(reader.GetDurationInMS(), 1000, 1200);
            }
        }

        [Fact]
        public void ChangeSpeedPlaysFasterAtMoreThanAHundredPercent()
        {
            IntPtr format = AudioCompressionManager.GetPcmFormat(1, 16, 8000);
            // At 200 percent, 8000 samples become 4000, that is 8000 bytes of 16-bit mono, while a
            // percentage of 0 is out of range.
            Assert.Equal(4000 * 2, AudioCompressionManager.ChangeSpeed(format, Audio.Sine16(1, 8000, 8000), 200).Length);
            Assert.Throws<ArgumentOutOfRangeException>(() => AudioCompressionManager.ChangeSpeed(format, new byte[2], 0));
        }

        [Fact]
        public void SplitStereoSeparatesPcmAndMp3Channels()
        {
            IntPtr stereo = AudioCompressionManager.GetPcmFormat(2, 16, 44100);
            byte[] data = Audio.Sine16(2, 44100, 1000);
            IntPtr mono = IntPtr.Zero;
            byte[] left = null, right = null;
            // mono, left and right are passed by reference and get filled: mono with a one-channel
            // format, left and right with each channel's data.
            AudioCompressionManager.SplitStereo(stereo, data, ref mono, ref left, ref right);
            Assert.Equal(1, Wf(mono).nChannels);
            short[] all = Audio.Samples(data);
            // Interleaved samples alternate left and right, so left must hold the even indices and
            // right the odd ones.
            Assert.Equal(all.Where((v, i) => i % 2 == 0).ToArray(), Audio.Samples(left));
            Assert.Equal(all.Where((v, i) => i % 2 == 1).ToArray(), Audio.Samples(right));

            IntPtr mp3 = AudioCompressionManager.GetMp3Format(2, 128, 44100);
            // MP3 input must split into two mono MP3 streams, which are checked by decoding each
            // one to PCM.
            byte[] mp3Data = AudioCompressionManager.Convert(stereo, mp3, Audio.Sine16(2, 44100, 44100), false);
            AudioCompressionManager.SplitStereo(mp3, mp3Data, ref mono, ref left, ref right);
            Assert.Equal(new[] { 85, 1 }, new[] { (int)Wf(mono).wFormatTag, Wf(mono).nChannels });
            IntPtr pcmMono = AudioCompressionManager.GetPcmFormat(1, 16, 44100);
            short leftPeak = Audio.Samples(AudioCompressionManager.Convert(mono, pcmMono, left, false)).Max();
            short rightPeak = Audio.Samples(AudioCompressionManager.Convert(mono, pcmMono, right, false)).Max();
            Assert.InRange(leftPeak, 10000, 14000);
            // The ranges expect the right channel's peak at about half the left's, in line with
            // the 12000 × 0.75 average noted in the conversion test.
            Assert.InRange(rightPeak, 5000, 7000);
        }

        [Fact]
        public void Mp3DataIsEditedThroughPcm()
        {
            IntPtr pcm = AudioCompressionManager.GetPcmFormat(1, 16, 22050), mp3 = AudioCompressionManager.GetMp3Format(1, 32, 22050);
            byte[] data = AudioCompressionManager.Convert(pcm, mp3, Audio.Sine16(1, 22050, 22050), false);
            // Each MP3 result is judged by decoding it back to 16-bit PCM, and peak takes the
            // largest absolute sample.
            Func<byte[], short[]> decode = d => Audio.Samples(AudioCompressionManager.Convert(mp3, pcm, d, false));
            Func<byte[], short> peak = d => decode(d).Max(s => (short)Math.Abs((int)s));
            Assert.InRange(peak(data), 10000, 14000);
            // Volume 50 must halve the peak, from 10000–14000 down to 5000–7000.
            Assert.InRange(peak(AudioCompressionManager.ChangeVolume(mp3, data, 50)), 5000, 7000);
            // Speed 200 must leave 40 to 60 percent of the decoded samples, a margin for the MP3
            // round trip.
            Assert.InRange(decode(AudioCompressionManager.ChangeSpeed(mp3, data, 200)).Length, decode(data).Length * 4 / 10, decode(data).Length * 6 / 10);

            // 22050 zero bytes are half a second of silent 16-bit samples, followed by half a
            // second of tone.
            byte[] silenceThenTone = AudioCompressionManager.Convert(pcm, mp3, new byte[22050].Concat(Audio.Sine16(1, 22050, 11025)).ToArray(), false);
            short[] reversed = decode(AudioCompressionManager.Reverse(mp3, silenceThenTone));
            // After reversal the tone comes first, and the last 5000 samples must stay within ±500
            // of silence.
            Assert.InRange(reversed.Take(5000).Max(), (short)10000, (short)14000);
            Assert.InRange(reversed.Skip(reversed.Length - 5000).Max(), (short)-500, (short)500);
        }

        [Fact]
        public void RecalculateDataSumsSamplesForTheSoundLevelMeter()
        {
            // 800 samples are reduced to 100 values of eight samples each, whose peak must stay
            // between 11000 and 12000.
            short[] pcm16 = AudioCompressionManager.RecalculateData(AudioCompressionManager.GetPcmFormat(1, 16, 8000), Audio.Sine16(1, 8000, 800, 10), 100);
            Assert.Equal(100, pcm16.Length);
            Assert.InRange(pcm16.Max(), 11000, 12000);

            byte[] bytes8 = Enumerable.Range(0, 400).Select(i => (byte)(i < 200 ? 200 : 128)).ToArray();
            short[] pcm8 = AudioCompressionManager.RecalculateData(AudioCompressionManager.GetPcmFormat(1, 8, 8000), bytes8, 4);
            // Unsigned 8-bit centres on 128: bytes of 200 give 200 − 128 = 72, scaled by 256 to
            // 18432, for each of the first two 100-byte groups, while bytes of 128 give 0.
            Assert.Equal(new short[] { 72 * 256, 72 * 256, 0, 0 }, pcm8);

            IntPtr mp3 = AudioCompressionManager.GetMp3Format(1, 32, 22050);
            byte[] mp3Data = AudioCompressionManager.Convert(AudioCompressionManager.GetPcmFormat(1, 16, 22050), mp3, Audio.Sine16(1, 22050, 22050, 5), false);
            // MP3 data is measured after decoding, with a wider range for the lossy round trip.
            Assert.InRange(AudioCompressionManager.RecalculateData(mp3, mp3Data, 50).Max(), 8000, 13000);

            IntPtr float32 = AudioCompressionManager.GetFloat32Format(1, 8000);
            byte[] floats = AudioCompressionManager.Convert(AudioCompressionManager.GetPcmFormat(1, 16, 8000), float32, Audio.Sine16(1, 8000, 800, 10), false);
            short[] fromFloat = AudioCompressionManager.RecalculateData(float32, floats, 100);
            // Float data must give the same range as the 16-bit source it was converted from.
            Assert.InRange(fromFloat.Max(), 11000, 12000);

            // Nine bytes of 24-bit mono are three samples, and with a count of -1 the result has
            // three values.
            Assert.Equal(3, AudioCompressionManager.RecalculateData(AudioCompressionManager.GetPcmFormat(1, 24, 8000), new byte[9], -1).Length);
        }

        [Fact]
        public void ARefusedConversionRaisesAudioException()
        {
            // Converting 44.1 kHz stereo PCM straight to 64 kBit/s 22050 Hz MP3 is expected to be
            // refused with AudioException.
            Assert.Throws<AudioException>(() => AudioCompressionManager.Convert(AudioCompressionManager.GetPcmFormat(2, 16, 44100),
                AudioCompressionManager.GetMp3Format(2, 64, 22050), new byte[400], false));
        }
    }
}
