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
            Mixer mixer = new Mixer();

            DestinationLine speakers = mixer.GetDestination(Mixer.Playback);
            Assert.Equal("Speakers", speakers.Name);
            Assert.Equal(2, speakers.Channels);
            // The order of the controls is checked, as well as their types.
            Assert.Equal(new[] { typeof(MixerIntControl), typeof(MixerMuteControl) }, speakers.Controls.Select(c => c.GetType()).ToArray());
            Assert.Equal(new[] { "Wave" }, speakers.Sources.Select(s => s.Name).ToArray());
            Assert.IsType<MixerIntControl>(speakers.Sources[0].Controls.Single());

            DestinationLine waveIn = mixer.GetDestination(Mixer.Recording);
            Assert.Equal(new[] { "Microphone", "Line In" }, waveIn.Sources.Select(s => s.Name).ToArray());
            Assert.Equal(1, waveIn.Sources[0].Channels);
            MixerListControl mux = Assert.IsType<MixerListControl>(waveIn.Controls.Single());
            Assert.Equal(new[] { "Microphone", "Line In" }, mux.ListTexts.Select(t => t.szName).ToArray());
            // The list control's value is an index into ListTexts.
            mux.Value = 1;
            Assert.Equal(1, mux.Value);

            MixerException e = Assert.Throws<MixerException>(() => mixer.GetDestination(5));
            Assert.Equal(1024, e.ErrorCode);
        }

        [Fact]
        public void ValueSetsEveryChannel()
        {
            MixerIntControl volume = (MixerIntControl)new Mixer().GetDestination(Mixer.Playback).Controls[0];
            volume.Values = new[] { 1000, 2000 };
            volume.Value = 3000;
            // Setting Value overwrites every channel's value in Values.
            Assert.Equal(new[] { 3000, 3000 }, volume.Values);
        }

        [Fact]
        public void AChangeRaisesControlChange()
        {
            Mixer mixer = new Mixer();
            ControlChangeEventArgs change = null;
            mixer.ControlChange += (s, e) => change = e;
            MixerControl volume = mixer.GetDestination(Mixer.Playback).Sources[0].Controls[0];
            volume.Value = 12345;
            // The change is delivered as a message, so it arrives only while messages are pumped.
            Assert.True(Audio.Pump(() => change != null));
            Assert.Equal(mixer.MixerID, change.MixerID);
            Assert.Equal(volume.ControlID, change.ControlID);
        }
    }
}
