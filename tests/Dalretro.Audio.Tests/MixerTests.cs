using System;
using System.Linq;
using Dalretro.Audio;
using Xunit;

namespace Dalretro.Audio.Tests
{
    public class MixerTests
    {
        public MixerTests()
        {
            Library.Start();
        }

        [Fact]
        public void MixerShowsItsDestinationsSourcesAndTypedControls()
        {
            Assert.Equal(1, Mixer.MixerCount);
            Assert.Equal("Mixer (stand-in)", Mixer.GetMixerName(0));
            Mixer mixer = new Mixer();
            Assert.Equal(0, mixer.MixerNo);
            Assert.Equal("Mixer (stand-in)", mixer.MixerName);
            Assert.NotEqual(0, mixer.MixerID);

            DestinationLine speakers = mixer.GetDestination(Mixer.Playback);
            Assert.Equal("Speakers", speakers.Name);
            Assert.Equal(2, speakers.Channels);
            Assert.Equal(new[] { typeof(MixerIntControl), typeof(MixerMuteControl) }, speakers.Controls.Select(c => c.GetType()).ToArray());
            Assert.Equal(new[] { "Wave" }, speakers.Sources.Select(s => s.Name).ToArray());
            Assert.IsType<MixerIntControl>(speakers.Sources[0].Controls.Single());

            DestinationLine waveIn = mixer.GetDestination(Mixer.Recording);
            Assert.Equal(new[] { "Microphone", "Line In" }, waveIn.Sources.Select(s => s.Name).ToArray());
            Assert.Equal(1, waveIn.Sources[0].Channels);
            MixerListControl mux = Assert.IsType<MixerListControl>(waveIn.Controls.Single());
            Assert.Equal(new[] { "Microphone", "Line In" }, mux.ListTexts.Select(t => t.szName).ToArray());

            MixerException e = Assert.Throws<MixerException>(() => mixer.GetDestination(5));
            Assert.Equal(1024, e.ErrorCode);
        }

        [Fact]
        public void ControlValuesAreSetAndReadBack()
        {
            Mixer mixer = new Mixer();
            DestinationLine speakers = mixer.GetDestination(Mixer.Playback);
            MixerIntControl volume = (MixerIntControl)speakers.Controls[0];
            Assert.Equal(new[] { 0, 65535, 192 }, new[] { volume.Minimum, volume.Maximum, volume.Steps });
            volume.Values = new[] { 1000, 2000 };
            Assert.Equal(new[] { 1000, 2000 }, volume.Values);
            volume.Value = 3000;
            Assert.Equal(new[] { 3000, 3000 }, volume.Values);

            MixerMuteControl mute = (MixerMuteControl)speakers.Controls[1];
            mute.Value = 1;
            Assert.Equal(1, mute.Value);
            mute.Value = 0;
            Assert.Equal(0, mute.Value);

            MixerListControl mux = (MixerListControl)mixer.GetDestination(Mixer.Recording).Controls[0];
            mux.Value = 1;
            Assert.Equal(1, mux.Value);
            mux.Value = 0;
            Assert.Equal(0, mux.Value);
        }

        [Fact]
        public void AChangeRaisesControlChange()
        {
            Mixer mixer = new Mixer();
            ControlChangeEventArgs change = null;
            mixer.ControlChange += (s, e) => change = e;
            MixerControl volume = mixer.GetDestination(Mixer.Playback).Sources[0].Controls[0];
            volume.Value = 12345;
            Assert.True(Audio.Pump(() => change != null));
            Assert.Equal(mixer.MixerID, change.MixerID);
            Assert.Equal(volume.ControlID, change.ControlID);
        }

        [Fact]
        public void PlayersAndRecordersFindTheirMixer()
        {
            PlayerEx player = new PlayerEx(true);
            Assert.Equal(0, player.GetMixerNo());
            player.OpenPlayer(AudioCompressionManager.GetPcmFormat(1, 16, 8000));
            Assert.Equal(0, player.GetMixerNo());
            player.ClosePlayer();

            RecorderEx recorder = new RecorderEx(true);
            recorder.Format = AudioCompressionManager.GetPcmFormat(1, 16, 8000);
            Assert.Equal(0, recorder.GetMixerNo());
            recorder.StartRecord();
            Assert.Equal(0, recorder.GetMixerNo());
            recorder.StopRecord();
        }
    }
}
