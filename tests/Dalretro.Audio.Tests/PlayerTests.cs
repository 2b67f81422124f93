using System;
using System.IO;
using System.Linq;
using System.Threading;
using Dalretro.Audio;
using Xunit;

namespace Dalretro.Audio.Tests
{
    public class PlayerTests
    {
        public PlayerTests()
        {
            Library.Start();
        }

        /// <summary>A program of its own (an application domain) that uses only Player.</summary>
        static void PlayPauseAndResumeAlone()
        {
            AppDomain program = AppDomain.CurrentDomain;
            Library.StartClicker();
            Player player = new Player();
            // Values cross into and out of this application domain only through its named data
            // slots.
            player.FileName = (string)program.GetData("file");
            program.SetData("play", player.Play());
            program.SetData("reminder", Library.ReminderTitle);
            Thread.Sleep(200);
            player.Pause();
            Thread.Sleep(100);
            player.Resume();
            while (player.IsPlaying)
                Thread.Sleep(20);
            // A finished play leaves the position at the duration.
            program.SetData("end", new[] { player.PositionInMS, player.DurationInMS });
            player.Close();
        }

        [Fact]
        public void PlayerAloneShowsTheReminderFirstAndResumesToTheLastByte()
        {
            string output = Audio.TempFile(".wav");
            Environment.SetEnvironmentVariable("DALRETRO_WAVE_OUT_FILE", output);
            byte[] samples = Audio.Sine16(1, 22050, 27222);
            // The application base is the test assembly's folder, so the library loads in the new
            // domain.
            AppDomain program = AppDomain.CreateDomain("Player alone", null,
                new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(PlayerTests).Assembly.Location) });
            program.SetData("file", Audio.WriteWav(Audio.PcmFormat(1, 16, 22050), samples));
            program.DoCallBack(PlayPauseAndResumeAlone);
            Assert.Equal(0, program.GetData("play"));
            Assert.Equal("Trial version reminder - Dalretro.Audio", program.GetData("reminder"));
            // 27222 samples at 22050 a second are 1.2345 s, reported as 1234 ms.
            Assert.Equal(new[] { 1234, 1234 }, program.GetData("end"));

            WaveFormat wf;
            byte[] played;
            Audio.ReadWav(output, out wf, out played);
            // Pausing and resuming must lose no sample.
            Assert.Equal(samples, played);
        }

        [Fact]
        public void PlayerPlaysSeeksStopsAndClosesAWavFile()
        {
            string output = Audio.TempFile(".wav");
            Environment.SetEnvironmentVariable("DALRETRO_WAVE_OUT_FILE", output);
            byte[] samples = Audio.Sine16(1, 8000, 24000);
            Player player = new Player();
            player.FileName = Audio.WriteWav(Audio.PcmFormat(1, 16, 8000), samples);

            Assert.Equal(0, player.Play());
            Assert.True(player.IsPlaying);
            // 24000 samples at 8000 a second are 3000 ms.
            Assert.Equal(3000, player.DurationInMS);
            Assert.Equal(player.FileName, player.DeviceName);
            Thread.Sleep(300);
            // The range allows for timer slack around the 300 ms sleep.
            Assert.InRange(player.PositionInMS, 150, 600);

            Assert.Equal(0, player.ChangePosition(2000));
            Assert.InRange(player.PositionInMS, 2000, 2500);
            Assert.Equal(0, player.Stop());
            Assert.False(player.IsPlaying);
            Assert.Equal("stopped", player.Status);
            Assert.Equal(0, player.ChangePosition(500));
            // A seek while stopped lands exactly, since nothing advances the position.
            Assert.Equal(500, player.PositionInMS);

            Assert.Equal(0, player.Close());
            Assert.Equal("", player.Status);
            Assert.Equal(0, player.CloseAudioDevices());

            WaveFormat wf;
            byte[] played;
            Audio.ReadWav(output, out wf, out played);
            Assert.Equal(8000, wf.nSamplesPerSec);
            // Only the start is compared, because the seek skips part of the file.
            Assert.Equal(samples.Take(1000).ToArray(), played.Take(1000).ToArray());
        }

        [Fact]
        public void MissingFilesAndUnopenedDevicesGiveMciErrors()
        {
            Player player = new Player();
            player.FileName = Audio.TempFile(".wav");
            // A file that was never written fails at Play, not when FileName is set.
            Assert.Equal(275, player.Play());
            Assert.Equal(263, new Recorder().Record());
        }
    }
}
