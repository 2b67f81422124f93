/*
 * Base for the controls of a mixer line, holding the driver's control description and the owning
 * line. Value reads or writes a single 32-bit value through GetValue and SetValue. Each of these
 * builds a details block with an unmanaged buffer from GetMixerControlDetails, calls the driver on
 * the line's mixer ID, frees the buffer, and only then throws on error. Subclasses override the
 * pair for controls that hold per-item values.
 */
using System;
using System.Runtime.InteropServices;
using Conversion;

namespace Dalretro.Audio
{
    public abstract class  MixerControl
    {
        internal const uint MIXER_GETCONTROLDETAILSF_VALUE = 0;
        internal const uint MIXER_SETCONTROLDETAILSF_VALUE = 0;

        internal AcmInterop.MIXERCONTROL mixerControl;
        private MixerLine _mixerLine;
        internal MixerControl(MixerLine mixerLine, AcmInterop.MIXERCONTROL mc)
        {
            _mixerLine = mixerLine;
            mixerControl = mc;
        }
        public MixerLine MixerLine
        {
            get
            {
                return _mixerLine;
            }
        }
        public int MixerID
        {
            get
            {
                return _mixerLine.MixerID;
            }
        }
        public int ControlID
        {
            get
            {
                return mixerControl.dwControlID;
            }
        }
        public string ShortName
        {
            get
            {
                return mixerControl.szShortName;
            }
        }
        public string Name
        {
            get
            {
                return mixerControl.szName;
            }
        }
        protected virtual void SetValue(int value)
        {
            // Only one channel is requested, so one value is sent for the whole control.
            AcmInterop.MIXERCONTROLDETAILS details = GetMixerControlDetails(1);
            Marshal.WriteInt32(details.paDetails, value);
            int err = AcmInterop.mixerSetControlDetails(MixerID,
                ref details,
                MIXER_SETCONTROLDETAILSF_VALUE);
            // The buffer is freed before the error check, so a failing call does not keep it
            // allocated.
            Marshal.FreeHGlobal(details.paDetails);
            Mixer.ThrowIfError(err);
        }

        protected virtual int GetValue()
        {
            AcmInterop.MIXERCONTROLDETAILS details = GetMixerControlDetails(1);
            int err = AcmInterop.mixerGetControlDetails(MixerID,
                ref details,
                MIXER_GETCONTROLDETAILSF_VALUE);
            int value = Marshal.ReadInt32(details.paDetails);
            Marshal.FreeHGlobal(details.paDetails);
            Mixer.ThrowIfError(err);
            return value;
        }

        /// <summary>
        /// The caller owns the returned paDetails buffer and must free it with FreeHGlobal. Its
        /// size is channels times MixerControlDetailsSignedSize, so two channels get room for two
        /// values.
        /// </summary>
        internal AcmInterop.MIXERCONTROLDETAILS GetMixerControlDetails(int channels)
        {
            AcmInterop.MIXERCONTROLDETAILS details = new AcmInterop.MIXERCONTROLDETAILS();
            details.cbStruct = (UInt32)ConversionConstants.MixerControlDetailsSize;
            details.dwControlID = mixerControl.dwControlID;
            details.cMultipleItems = mixerControl.cMultipleItems;
            details.cChannels = (uint)channels;
            details.cbDetails = (uint)ConversionConstants.MixerControlDetailsSignedSize;
            IntPtr pData = Marshal.AllocHGlobal((int)(details.cChannels * details.cbDetails));
            details.paDetails = pData;
            return details;
        }
        public int Value
        { 
            get{return  GetValue(); }
            set
            {
                SetValue(value);
            }
        }
    }
}
