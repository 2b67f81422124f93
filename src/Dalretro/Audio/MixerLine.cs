/*
 * Wraps one line description returned by the mixer driver, together with the mixer ID used for
 * later queries. The first read of Controls fetches all of the line's controls in a single driver
 * call, maps each control type to a control class, and caches the array.
 */
using System;
using System.Runtime.InteropServices;
using Conversion;

namespace Dalretro.Audio
{
    public class MixerLine
    {
        /// <summary>
        /// Control type codes that CreateMixerControl matches exactly; any other type falls through
        /// to MixerBoolControl.
        /// </summary>
        private const uint MIXERCONTROL_CONTROLTYPE_VOLUME = 0x50030001;
        private const uint MIXERCONTROL_CONTROLTYPE_MUTE = 0x20010002;
        private const uint MIXERCONTROL_CONTROLTYPE_MUX = 0x70010001;
        private const uint MIXER_GETLINECONTROLSF_ALL = 0;

        private AcmInterop.MIXERLINE mxl;
        MixerControl[] mixerControls;
        int mixerID = 0;

        /// <summary>
        /// mixerID is the value the controls later pass to the driver; DestinationLine passes the
        /// opened mixer handle here.
        /// </summary>
        internal MixerLine(AcmInterop.MIXERLINE mxl, int mixerID)
        {
            this.mxl = mxl;
            this.mixerID = mixerID;
        }
        public int Channels
        {
            get
            {
                return mxl.cChannels;
            }
        }
        public int MixerLineID
        {
            get
            {
                return mxl.dwLineID;
            }
        }
        public string Name
        {
            get
            {
                return mxl.szName;
            }
        }

        public override string ToString()
        {
            return mxl.szName;
        }

        public string ShortName
        {
            get
            {
                return mxl.szShortName;
            }
        }
        public int MixerID
        {
            get { return mixerID; }
        }
        /// <summary>
        /// Volume becomes MixerIntControl, mute becomes MixerMuteControl, mux becomes
        /// MixerListControl, and every other type becomes MixerBoolControl. Only the volume type
        /// gets range and per-channel access.
        /// </summary>
        private MixerControl CreateMixerControl(AcmInterop.MIXERCONTROL mc)
        {
            if (mc.dwControlType == MIXERCONTROL_CONTROLTYPE_VOLUME)
            {
                return new MixerIntControl(this, mc);
            }
            else
            {
                if (mc.dwControlType == MIXERCONTROL_CONTROLTYPE_MUTE)
                {
                    return new MixerMuteControl(this, mc);
                }
                else
                {
                    if (mc.dwControlType == MIXERCONTROL_CONTROLTYPE_MUX)
                    {
                        return new MixerListControl(this, mc);
                    }
                    return new MixerBoolControl(this, mc);
                }
            }
        }
        public MixerControl[] Controls
        {
            get
            {
                if (mixerControls == null)
                {
                    // A line with zero controls yields a cached empty array without any driver
                    // call.
                    this.mixerControls = new MixerControl[mxl.cControls];
                    if (mxl.cControls > 0)
                    {
                        IntPtr pmxctrl = IntPtr.Zero;
                        try
                        {
                            AcmInterop.MIXERLINECONTROLS mlc = new AcmInterop.MIXERLINECONTROLS();
                            mlc.cbStruct = ConversionConstants.MixerLineControlsSize;
                            int cbmxctrl = ConversionConstants.MixerControlSize;
                            mlc.cbmxctrl = cbmxctrl;
                            mlc.dwLineID = mxl.dwLineID;
                            mlc.cControls = mxl.cControls;
                            // One contiguous buffer holds cControls records of MixerControlSize
                            // bytes each; record i starts at i times that size, so the third
                            // control sits at offset 2 * cbmxctrl.
                            pmxctrl = Marshal.AllocHGlobal(cbmxctrl * mxl.cControls);
                            mlc.pamxctrl = pmxctrl;
                            Mixer.ThrowIfError(AcmInterop.mixerGetLineControls(mixerID, ref mlc, MIXER_GETLINECONTROLSF_ALL));
                            for (int i = 0; i < mxl.cControls; i++)
                            {
                                // Each record is copied into a managed struct, so the unmanaged
                                // buffer can be freed in finally once the loop ends.
                                AcmInterop.MIXERCONTROL mc = (AcmInterop.MIXERCONTROL)Marshal.PtrToStructure(pmxctrl + (i * cbmxctrl), ConversionConstants.MixerControlType);
                                MixerControl mlctrl = this.CreateMixerControl(mc);
                                this.mixerControls[i] = mlctrl;

                            }
                        }
                        finally
                        {
                            // FreeHGlobal ignores IntPtr.Zero, so this line also runs when the
                            // allocation was never reached.
                            Marshal.FreeHGlobal(pmxctrl);
                        }
                    }
                }
                return mixerControls;
            }
        }
    }
} 
