/*
 * Volume-type control that exposes its range and step count from the stored control description,
 * plus one value per channel read or written directly through the driver.
 */
using System;
using System.Runtime.InteropServices;

namespace Dalretro.Audio
{
    public class MixerIntControl : MixerControl
    {

        internal MixerIntControl(MixerLine mixerLine, AcmInterop.MIXERCONTROL mc)
            : base(mixerLine, mc)
        {
        }

        public int Minimum
        {
            get { return this.mixerControl.Bounds.dwMinimum; }
        }

        public int Maximum
        {
            get { return this.mixerControl.Bounds.dwMaximum; }
        }

        public int Steps
        {
            get { return this.mixerControl.Metrics.cSteps; }
        }

        public int[] Values
        {
            get
            {
                // A stereo line gets two values, and any other channel count is handled as a
                // single value. Value i is read at byte offset i * 4 of the details buffer.
                int channels = (this.MixerLine.Channels == 2) ? 2 : 1;
                AcmInterop.MIXERCONTROLDETAILS d = GetMixerControlDetails(channels);
                int err = AcmInterop.mixerGetControlDetails(MixerID, ref d, MIXER_GETCONTROLDETAILSF_VALUE);
                int[] res = new int[channels];
                for (int i = 0; i < channels; i++)
                {
                    res[i] = Marshal.ReadInt32(d.paDetails, i * 4);
                }
                Marshal.FreeHGlobal(d.paDetails);
                Mixer.ThrowIfError(err);
                return res;
            }
            set
            {
                // A null array is ignored. Only the first min(length, channels) entries are
                // written and the rest are ignored; for example, one value on a stereo line writes
                // only channel 0.
                if (value != null)
                {
                    int channels = (this.MixerLine.Channels == 2) ? 2 : 1;
                    AcmInterop.MIXERCONTROLDETAILS d = GetMixerControlDetails(channels);
                    int len = value.Length;
                    for (int i = 0; i < channels; i++)
                    {
                        if (i < len)
                        {
                            Marshal.WriteInt32(d.paDetails, i * 4, value[i]);
                        }
                    }
                    int err = AcmInterop.mixerSetControlDetails(MixerID, ref d, MIXER_SETCONTROLDETAILSF_VALUE);
                    // Freed before the error check, so the buffer is released even when the set
                    // fails.
                    Marshal.FreeHGlobal(d.paDetails);
                    Mixer.ThrowIfError(err);
                }
            }
        }


    }
}
