/*
 * Drives PlayerEx and RecorderEx with audio routed through files named by environment variables.
 * Tests set DALRETRO_WAVE_OUT_FILE to a temporary path and afterwards read that path as WAVE,
 * expecting the played audio there. They set DALRETRO_WAVE_IN_FILE to a WAVE whose samples the
 * recorder should deliver. Players and recorders are built either with no argument or with true,
 * results that arrive later are awaited with Audio.Pump and a condition, and events are logged in
 * lists to check their order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Dalretro.Audio;
using Xunit;

namespace Dalretro.Audio.Tests
{
    public class DeviceTests
    {
        public DeviceTests()
        {
            Library.Start();
        }

        /// <summary>Held here, not on the stack (which would pin it), so that a collection may move it.</summary>
        RecorderEx recorder;

        /// <summary>
        /// Points the variable at a fresh temporary WAVE path and returns that path, so the test
        /// can read back what was played.
        /// </summary>
        static string PlayToFile()
        {
            string path = Audio.TempFile(".wav");
            Environment.SetEnvironmentVariable("DALRETRO_WAVE_OUT_FILE", path);
            return path;
        }

        [Fact]
        public void PlayerExPlaysPcmThroughItsWindowAndEndsOnTheLastDone()
        {
            string output = PlayToFile();
            PlayerEx player = new PlayerEx();
            List<string> events = new List<string>();
            List<bool> ends = new List<bool>();
            player.Open += (s, e) => events.Add("open");
            player.Close += (s, e) => events.Add("close");
            player.Done += (s, e) => ends.Add(e.IsEndPlaying);
            // 10000 samples are 20000 bytes, added as 16000 and 4000; three Done events are
            // expected, and only the last one marks the end.
            byte[] data = Audio.Sine16(1, 8000, 10000);
            player.OpenPlayer(AudioCompressionManager.GetPcmFormat(1, 16, 8000));
            player.AddData(data.Take(16000).ToArray());
            player.AddData(data.Skip(16000).ToArray());
            player.StartPlay();
            // Pumps for 200 ms before collecting, so the collection happens during playback and
            // playback must carry on.
            Audio.Pump(() => false, 200);
            GC.Collect();
            Assert.True(Audio.Pump(() => ends.Contains(true)));
            Assert.Equal(new[] { false, false, true }, ends.ToArray());
            // 20000 bytes at 8000 × 2 = 16000 bytes a second are 1250 ms.
            Assert.Equal(1250, player.GetPosition(TimeFormat.Milliseconds));
            Assert.Equal(20000, player.GetPosition(TimeFormat.Bytes));
            player.ClosePlayer();
            Assert.True(Audio.Pump(() => events.Contains("close")));
            Assert.Equal(new[] { "open", "close" }, events.ToArray());

            WaveFormat wf;
            byte[] played;
            Audio.ReadWav(output, out wf, out played);
            Assert.Equal(8000, wf.nSamplesPerSec);
            Assert.Equal(data, played);
        }

        [Fact]
        public void PlayerExPlaysMp3ThroughItsCallbackFunction()
        {
            string output = PlayToFile();
            IntPtr pcm = AudioCompressionManager.GetPcmFormat(1, 16, 22050), mp3 = AudioCompressionManager.GetMp3Format(1, 32, 22050);
            byte[] data = AudioCompressionManager.Convert(pcm, mp3, Audio.Sine16(1, 22050, 22050), false);
            PlayerEx player = new PlayerEx(true);
            int done = 0;
            bool end = false, opened = false, closed = false;
            player.Open += (s, e) => opened = true;
            player.Close += (s, e) => closed = true;
            player.Done += (s, e) => { done++; end |= e.IsEndPlaying; };
            player.OpenPlayer(mp3);
            // Opened with an MP3 format, the player reports a PCM format with tag 1, and the file
            // read back must hold PCM.
            Assert.Equal(1, AudioCompressionManager.GetWaveFormat(player.Format).wFormatTag);
            player.AddData(data);
            Assert.True(Audio.Pump(() => end));
            player.ClosePlayer();
            Assert.True(opened && closed);

            WaveFormat wf;
            byte[] played;
            Audio.ReadWav(output, out wf, out played);
            Assert.Equal(1, wf.wFormatTag);
            // One second of 22050 Hz 16-bit mono is 44100 bytes, and the range allows up to 48000.
            Assert.InRange(played.Length, 44100, 48000);
            Assert.InRange(Audio.Samples(played).Max(), (short)10000, (short)14000);
        }

        [Fact]
        public void PlayerExPausesResumesClampsItsVolumeAndClosesWhilePlaying()
        {
            string output = PlayToFile();
            PlayerEx player = new PlayerEx(true);
            player.OpenPlayer(AudioCompressionManager.GetPcmFormat(2, 16, 8000));
            // 100000 silent bytes at 8000 Hz stereo 16-bit, which is 32000 bytes a second, last
            // about 3.1 s, so the 200 ms sleeps stay well within playback.
            player.AddData(new byte[96000]);
            player.AddData(new byte[4000]);
            Thread.Sleep(200);
            player.PausePlay();
            long paused = player.GetPosition(TimeFormat.Milliseconds);
            Thread.Sleep(200);
            // The position must not move while paused, and it must move again after resuming.
            Assert.Equal(paused, player.GetPosition(TimeFormat.Milliseconds));
            player.ResumePlay();
            Thread.Sleep(200);
            Assert.True(player.GetPosition(TimeFormat.Milliseconds) > paused);

            player.SetVolume(0x1000, 0x20000);
            int left = 0, right = 0;
            player.GetVolume(ref left, ref right);
            // The right volume of 0x20000 exceeds 0xFFFF and must come back clamped to 0xFFFF,
            // while the left value is kept.
            Assert.Equal(new[] { 0x1000, 0xFFFF }, new[] { left, right });
            player.ClosePlayer();
            Thread.Sleep(200);

            WaveFormat wf;
            byte[] played;
            Audio.ReadWav(output, out wf, out played);
            // Closing during playback leaves only part of the 100000 bytes in the file, between
            // 4000 and 24000.
            Assert.InRange(played.Length, 4000, 24000);
        }

        [Fact]
        public void DeviceErrorsRaiseWaveOutAndWaveInExceptions()
        {
            PlayerEx player = new PlayerEx(true);
            player.PlayerID = 3;
            // Device ID 3 must make opening fail with error code 2, and below a 12-bit format must
            // make recording fail with code 32.
            WaveOutException e = Assert.Throws<WaveOutException>(() => player.OpenPlayer(AudioCompressionManager.GetPcmFormat(1, 16, 8000)));
            Assert.Equal(2, e.ErrorCode);

            RecorderEx recorder = new RecorderEx(true);
            recorder.Format = AudioCompressionManager.GetPcmFormat(1, 12, 8000);
            WaveInException f = Assert.Throws<WaveInException>(() => recorder.StartRecord());
            Assert.Equal(32, f.ErrorCode);
            // Pausing a recorder that never started must also raise WaveInException.
            Assert.Throws<WaveInException>(() => recorder.PauseRecord());
        }

        static byte[] Ramp(int samples)
        {
            // Samples rise by 3 each, so the order and offset of the recorded data can be checked
            // against the file.
            short[] s = Enumerable.Range(0, samples).Select(i => (short)(i * 3)).ToArray();
            byte[] b = new byte[samples * 2];
            Buffer.BlockCopy(s, 0, b, 0, b.Length);
            return b;
        }

        /// <summary>
        /// Not inlined, so the recorder is created in this method's frame, and once it returns only
        /// the field refers to it when the test collects.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        void StartRecorderHeldOnlyByThisTest(List<string> events, MemoryStream recorded)
        {
            recorder = new RecorderEx();
            recorder.Open += (s, e) => events.Add("open");
            recorder.Close += (s, e) => events.Add("close");
            recorder.Data += (s, e) => recorded.Write(e.Data, 0, e.Data.Length);
            recorder.Format = AudioCompressionManager.GetPcmFormat(1, 16, 8000);
            recorder.StartRecord();
        }

        [Fact]
        public void RecorderExHearsTheInputFileThroughItsWindow()
        {
            byte[] heard = Ramp(12000);
            Environment.SetEnvironmentVariable("DALRETRO_WAVE_IN_FILE", Audio.WriteWav(Audio.PcmFormat(1, 16, 8000), heard));
            MemoryStream recorded = new MemoryStream();
            List<string> events = new List<string>();
            StartRecorderHeldOnlyByThisTest(events, recorded);
            GC.Collect();
            // 8000 bytes are 4000 samples, the first part of the 24000-byte file.
            Assert.True(Audio.Pump(() => recorded.Length >= 8000));
            recorder.PauseRecord();
            Audio.Pump(() => false, 200);
            // Data must stop arriving while paused, and the byte position must equal the recorded
            // length within one.
            long atPause = recorded.Length;
            Audio.Pump(() => false, 200);
            Assert.Equal(atPause, recorded.Length);
            Assert.InRange(recorder.GetPosition(TimeFormat.Bytes), atPause, atPause + 1);
            recorder.StartRecord();
            // Recording resumes and must run past the end of the 24000-byte input.
            Assert.True(Audio.Pump(() => recorded.Length >= 30000));
            recorder.StopRecord();
            Assert.True(Audio.Pump(() => events.Contains("close")));
            Assert.Equal(new[] { "open", "close" }, events.ToArray());

            byte[] all = recorded.ToArray();
            Assert.Equal(heard, all.Take(heard.Length).ToArray());
            // The recorded stream must start with exactly the file's samples and continue with
            // zeros after them.
            Assert.True(all.Skip(heard.Length).All(b => b == 0));

            recorder.StartRecord();
            recorder.StopRecord();
            recorder.StartRecord(); // before the window hears of the close
            recorder.StopRecord();
            Assert.True(Audio.Pump(() => events.Count == 6));
            // The second start comes before the first close is handled, so both opens are logged
            // before both closes.
            Assert.Equal(new[] { "open", "close", "open", "open", "close", "close" }, events.ToArray());
        }

        [Fact]
        public void RecorderExHearsTheInputFileThroughItsCallbackFunction()
        {
            byte[] heard = Ramp(4000);
            Environment.SetEnvironmentVariable("DALRETRO_WAVE_IN_FILE", Audio.WriteWav(Audio.PcmFormat(1, 16, 8000), heard));
            RecorderEx recorder = new RecorderEx(true);
            MemoryStream recorded = new MemoryStream();
            bool closed = false;
            recorder.Close += (s, e) => closed = true;
            recorder.Data += (s, e) => { lock (recorded) recorded.Write(e.Data, 0, e.Data.Length); };
            recorder.Format = AudioCompressionManager.GetPcmFormat(2, 16, 16000);
            recorder.StartRecord();
            // Stereo 16-bit at 16000 Hz is 64000 bytes a second, so 32000 bytes are half a second
            // and the position must reach 500 ms.
            Assert.True(Audio.Pump(() => { lock (recorded) return recorded.Length >= 32000; }));
            Assert.True(recorder.GetPosition(TimeFormat.Milliseconds) >= 500);
            recorder.StopRecord();
            // No pumping is done here: Close must already have run by the time StopRecord returns.
            Assert.True(closed);

            MemoryStream mp3 = new MemoryStream();
            recorder = new RecorderEx(true);
            recorder.Data += (s, e) => { lock (mp3) mp3.Write(e.Data, 0, e.Data.Length); };
            recorder.Format = AudioCompressionManager.GetMp3Format(1, 32, 22050);
            recorder.StartRecord();
            Assert.True(Audio.Pump(() => { lock (mp3) return mp3.Length >= 2000; }));
            recorder.StopRecord();
            // The recorded bytes must parse as MP3 with tag 85 and a rate of 22050 Hz.
            WaveFormat wf = AudioCompressionManager.GetWaveFormat(new Mp3Reader(new MemoryStream(mp3.ToArray())).ReadFormat());
            Assert.Equal(AudioCompressionManager.MpegLayer3FormatTag, wf.wFormatTag);
            Assert.Equal(22050, wf.nSamplesPerSec);
        }
    }
}
