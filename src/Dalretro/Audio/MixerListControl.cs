/*
 * Mux-type control in which one of several items is selected. Reading Value fetches one 32-bit
 * flag per item and returns the index of the first nonzero flag, or -1 if none is set. Setting
 * Value writes 1 at the chosen index and 0 for every other item. ListTexts fetches the item names
 * into a separate buffer sized per list-text record.
 */
using System;
using System.Runtime.InteropServices;
using Conversion;

namespace Dalretro.Audio
{
    public class MixerListControl : MixerControl
    {
        private const uint MIXER_GETCONTROLDETAILSF_LISTTEXT = 1;
        private const uint MIXER_OBJECTF_HANDLE = 0x80000000;

        private MixerLine[] listLines = null;
        internal MixerListControl(MixerLine mixerLine, AcmInterop.MIXERCONTROL mc)
            : base(mixerLine, mc)
        {
        }
        /// <summary>
        /// For example, with three items whose flags are 0, 1, 0 the result is 1. The buffer is
        /// freed in finally even when ThrowIfError throws.
        /// </summary>
        protected override int GetValue()
        {
            AcmInterop.MIXERCONTROLDETAILS details = GetMixerControlDetailsItems();
            try
            {
                int err = AcmInterop.mixerGetControlDetails(MixerID,
                    ref details,
                    MIXER_GETCONTROLDETAILSF_VALUE);
                Mixer.ThrowIfError(err);
                for (int i = 0; i < details.cMultipleItems; i++)
                {
                    int value = Marshal.ReadInt32(details.paDetails, i * 4);
                    if (value != 0)
                    {
                        return i;
                    }
                }
                return -1;
            }
            finally
            {
                Marshal.FreeHGlobal(details.paDetails);
            }
        }

        /// <summary>
        /// Sized for cMultipleItems list-text records in one channel; the caller frees paDetails.
        /// </summary>
        private AcmInterop.MIXERCONTROLDETAILS GetMixerControlDetailsList()
        {
            AcmInterop.MIXERCONTROLDETAILS details = new AcmInterop.MIXERCONTROLDETAILS();
            details.cbStruct = (UInt32)ConversionConstants.MixerControlDetailsSize;
            details.dwControlID = mixerControl.dwControlID;
            details.cMultipleItems = mixerControl.cMultipleItems;
            details.cChannels = 1;
            details.cbDetails = (uint)ConversionConstants.MixerListTextSize;
            IntPtr pData = Marshal.AllocHGlobal((int)(details.cChannels * details.cbDetails * mixerControl.cMultipleItems));
            details.paDetails = pData;
            return details;
        }

        private AcmInterop.MIXERCONTROLDETAILS GetListTextDetails()
        {
            AcmInterop.MIXERCONTROLDETAILS details = GetMixerControlDetailsList();
            AcmInterop.mixerGetControlDetails(MixerID,
                ref details,
                MIXER_GETCONTROLDETAILSF_LISTTEXT);
            return details;
        }

        /// <summary>
        /// Each read queries the driver again and returns a new array; nothing is cached.
        /// </summary>
        public AcmInterop.MIXERCONTROLDETAILS_LISTTEXT[] ListTexts
        {
            get
            {
                AcmInterop.MIXERCONTROLDETAILS details = GetListTextDetails();
                AcmInterop.MIXERCONTROLDETAILS_LISTTEXT[] listTxts = new AcmInterop.MIXERCONTROLDETAILS_LISTTEXT[details.cMultipleItems];
                for (int i = 0; i < details.cMultipleItems; i++)
                {

                    // Record i starts at i times cbDetails. Each item's text is copied into a
                    // managed struct before the buffer is freed.
                    AcmInterop.MIXERCONTROLDETAILS_LISTTEXT listTxt = (AcmInterop.MIXERCONTROLDETAILS_LISTTEXT)
                        Marshal.PtrToStructure(details.paDetails + (i * (int)details.cbDetails), typeof(AcmInterop.MIXERCONTROLDETAILS_LISTTEXT));
                    listTxts[i] = listTxt;
                }
                Marshal.FreeHGlobal(details.paDetails);
                return listTxts;
            }
        }

        /// <summary>
        /// An index outside 0 to cMultipleItems - 1, such as the -1 that GetValue returns when
        /// nothing is selected, writes all zeros.
        /// </summary>
        protected override void SetValue(int value)
        {
            AcmInterop.MIXERCONTROLDETAILS details = GetMixerControlDetailsItems();
            for (int i = 0; i < details.cMultipleItems; i++)
            {
                Marshal.WriteInt32(details.paDetails, i * 4, (i == value) ? 1 : 0);
            }
            int err = AcmInterop.mixerSetControlDetails(MixerID,
                ref details,
                MIXER_OBJECTF_HANDLE);
            // Freed before the error check, so the buffer is released even when the set fails.
            Marshal.FreeHGlobal(details.paDetails);
            Mixer.ThrowIfError(err);
        }


        /// <summary>
        /// Like the base helper, but sized for one 32-bit flag per item instead of per channel, so
        /// four items need four flags. The caller frees paDetails.
        /// </summary>
        private AcmInterop.MIXERCONTROLDETAILS GetMixerControlDetailsItems()
        {
            AcmInterop.MIXERCONTROLDETAILS details = new AcmInterop.MIXERCONTROLDETAILS();
            details.cbStruct = (UInt32)ConversionConstants.MixerControlDetailsSize;
            details.dwControlID = mixerControl.dwControlID;
            details.cMultipleItems = mixerControl.cMultipleItems;
            details.cChannels = 1;
            details.cbDetails = (uint)ConversionConstants.MixerControlDetailsSignedSize;
            IntPtr pData = Marshal.AllocHGlobal((int)(details.cChannels * details.cbDetails * mixerControl.cMultipleItems));
            details.paDetails = pData;
            return details;
        }
    }
}
