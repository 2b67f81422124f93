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

        [Fact]
        public void PlayerPlaysPausesSeeksAndClosesAWavFile()
        {
            string output = Audio.TempFile(".wav");
            Environment.SetEnvironmentVariable("DALRETRO_WAVE_OUT_FILE", output);
            byte[] samples = Audio.Sine16(1, 8000, 24000);
            Player player = new Player();
            player.FileName = Audio.WriteWav(Audio.PcmFormat(1, 16, 8000), samples);

            Assert.Equal(0, player.Play());
            Assert.True(player.IsPlaying);
            Assert.Equal(3000, player.DurationInMS);
            Assert.Equal(player.FileName, player.DeviceName);
            Thread.Sleep(300);
            Assert.InRange(player.PositionInMS, 150, 600);

            Assert.Equal(0, player.Pause());
            Assert.Equal("paused", player.Status);
            int paused = player.PositionInMS;
            Thread.Sleep(100);
            Assert.Equal(paused, player.PositionInMS);
            Assert.Equal(0, player.Resume());
            Assert.Equal("playing", player.Status);

            Assert.Equal(0, player.ChangePosition(2000));
            Assert.InRange(player.PositionInMS, 2000, 2500);
            Assert.Equal(0, player.Stop());
            Assert.False(player.IsPlaying);
            Assert.Equal("stopped", player.Status);
            Assert.Equal(0, player.ChangePosition(500));
            Assert.Equal(500, player.PositionInMS);

            player.Volume = 500;
            player.LeftVolume = 400;
            player.RightVolume = 300;
            player.Speed = 2000;
            Assert.Equal(new[] { 500, 400, 300, 2000 }, new[] { player.Volume, player.LeftVolume, player.RightVolume, player.Speed });

            Assert.Equal(0, player.Close());
            Assert.Equal("", player.Status);
            Assert.Equal(-1, player.DurationInMS);

            WaveFormat wf;
            byte[] played;
            Audio.ReadWav(output, out wf, out played);
            Assert.Equal(8000, wf.nSamplesPerSec);
            Assert.Equal(samples.Take(1000).ToArray(), played.Take(1000).ToArray());
        }

        [Fact]
        public void PlayerPlaysAnMp3FileToItsEnd()
        {
            string wav = Audio.WriteWav(Audio.PcmFormat(1, 16, 22050), Audio.Sine16(1, 22050, 11025)), mp3 = Audio.TempFile(".mp3");
            AudioCompressionManager.Wave2Mp3(wav, mp3);
            Player player = new Player();
            player.FileName = mp3;
            Assert.Equal(0, player.Play());
            Assert.InRange(player.DurationInMS, 500, 600);
            Assert.True(Audio.Pump(() => !player.IsPlaying, 3000));
            Assert.Equal("stopped", player.Status);
            Assert.Equal(0, player.CloseAudioDevices());
            Assert.Equal("", player.Status);
        }

        [Fact]
        public void MissingFilesAndUnopenedDevicesGiveMciErrors()
        {
            Player player = new Player();
            player.FileName = Audio.TempFile(".wav");
            Assert.Equal(275, player.Play());
            Assert.Equal("Cannot find the specified file. Make sure the path and filename are correct.", Player.GetErrorString(275));

            Recorder recorder = new Recorder();
            Assert.Equal(263, recorder.Record());
            Assert.Equal(263, recorder.Stop());
            Assert.Equal(263, recorder.Close());
            Assert.Equal("", recorder.Status);
            Assert.Equal("The specified device is not open or is not recognized by MCI.", Recorder.GetErrorString(263));
            Assert.Equal("No command was specified.", Recorder.GetErrorString(recorder.Open()));
        }
    }
}
