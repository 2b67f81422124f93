/*
 * Wraps one system mixer device as a component. Setting MixerNo reads the device's name and opens
 * the mixer with a hidden NativeMixer window as the callback target, and control changes reported
 * to that window are re-raised as ControlChange. GetDestination looks up a destination line by
 * component type and hands it the opened handle kept in MixerID. The static helpers find the mixer
 * behind a player or recorder device: they briefly open the wave device with an 8 kHz mono 8-bit
 * PCM format, open a mixer on that wave handle, ask for its ID, then close both handles.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using Conversion;

namespace Dalretro.Audio
{
    [CLSCompliant(true)]
    [ToolboxBitmap(typeof(Mixer), "Bitmap.Mixer.bmp")]
    public class Mixer : System.ComponentModel.Component
    {
        private const int WAVE_MAPPED = 4;
        private const uint CALLBACK_WINDOW = 0x00010000;
        private const uint MIXER_OBJECTF_HANDLE = 0x80000000;
        private const uint MIXER_OBJECTF_HWAVEOUT = 0x90000000;
        private const uint MIXER_OBJECTF_HWAVEIN = 0xA0000000;
        private const uint MIXER_GETLINEINFOF_COMPONENTTYPE = 3;

        AcmInterop.MIXERCAPS mixerCaps;
        NativeMixer nativeMixer;
        /// <summary>
        /// mix_no is the device index. mix_id receives the handle from mixerOpen and is closed
        /// before reopening and on dispose.
        /// </summary>
        private int mix_no = 0;
        private int mix_id = 0;
        private string mix_name;
        public Mixer()
        {
            // The constructor opens device 0, so a new instance already holds an open mixer
            // handle; it throws MixerException if that open fails.
            MixerNo = 0;
        }


        /// <summary>
        /// Used as the lineType argument of GetDestination, where they are cast to the mixer line
        /// component type.
        /// </summary>
        public static readonly int Playback = 4;
        public static readonly int Recording = 7;
        internal static int OpenPlayerMixer(PlayerEx playerEx)
        {
            return OpenMixer(playerEx.PlayerID, false);
        }
        internal static int OpenRecorderMixer(RecorderEx recorderEx)
        {
            return OpenMixer(recorderEx.RecorderID, true);
        }

        /// <summary>
        /// Returns the mixer ID linked to a wave device, or -1 when no PCM format with 8 kHz, mono,
        /// 8-bit is found. A device ID of -1 opens with no flags, any other ID with WAVE_MAPPED.
        /// Open failures throw through the player, recorder or mixer error helpers. The finally
        /// block closes whichever handles were obtained, mixer first, on both the success and the
        /// failure path.
        /// </summary>
        internal static int OpenMixer(Int32 deviceId,bool isRecorder)
        {
            int waveHandle = 0, mixerHandle = 0;
            try
            {
                WaveFormat wf = new WaveFormat();
                wf.wFormatTag = AudioCompressionManager.PcmFormatTag;
                wf.nChannels = 1;
                wf.nSamplesPerSec = 8000;
                wf.wBitsPerSample = 8;
                FormatDetails[] formatList = AudioCompressionManager.GetFormatList(wf);
                if (formatList.Length == 0)
                {
                    return -1;
                }

                // Only the first matching format is used; the wave handle serves only to reach its
                // mixer and is closed before returning.
                IntPtr format = formatList[0].FormatHandle;

                int flags = (deviceId == -1) ? 0 : WAVE_MAPPED;

                if (isRecorder)
                    RecorderEx.CheckResult(AcmInterop.waveInOpen(ref waveHandle, (uint)deviceId, format, IntPtr.Zero, IntPtr.Zero, flags));
                else
                    PlayerEx.ThrowOnError(AcmInterop.waveOutOpen(ref waveHandle, (uint)deviceId, format, IntPtr.Zero, IntPtr.Zero, flags));

                if (isRecorder)
                    ThrowIfError(AcmInterop.mixerOpen(ref mixerHandle, waveHandle, IntPtr.Zero, IntPtr.Zero, MIXER_OBJECTF_HWAVEIN));
                else
                    ThrowIfError(AcmInterop.mixerOpen(ref mixerHandle, waveHandle, IntPtr.Zero, IntPtr.Zero, MIXER_OBJECTF_HWAVEOUT));

                // deviceId is reused as the output of mixerGetID, so the value returned is the
                // mixer ID, not the wave device ID passed in.
                ThrowIfError(AcmInterop.mixerGetID(mixerHandle, ref deviceId, AcmInterop.MIXER_OBJECTF.MIXER_OBJECTF_MIXER));

                return deviceId;
            }
            finally
            {
                if (mixerHandle != 0)
                    AcmInterop.mixerClose(mixerHandle);
                if (waveHandle != 0 && isRecorder)
                    AcmInterop.waveInClose(waveHandle);
                if (waveHandle != 0 && !isRecorder)
                    AcmInterop.waveOutClose(waveHandle);
            }
        }
        public static string GetMixerName(int index)
        {
            AcmInterop.MIXERCAPS caps = GetMixerCapabilities(index);
            return caps.szPname;
        }

        /// <summary>
        /// Queries capabilities by device index and throws MixerException on any nonzero result
        /// code.
        /// </summary>
        private static AcmInterop.MIXERCAPS GetMixerCapabilities(int index)
        {
            AcmInterop.MIXERCAPS caps = new AcmInterop.MIXERCAPS();
            int err = AcmInterop.mixerGetDevCaps(
                (uint)index,
                ref caps,
                ConversionConstants.MixerCapsSize);
            ThrowIfError(err);

            return caps;
        }

        public static int MixerCount
        {
            get
            {
                return AcmInterop.mixerGetNumDevs();
            }
        }

        [Browsable(false),
        DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int MixerID
        {
            get { return mix_id; }
        }

        [DefaultValue(0)]
        public int MixerNo
        {
            get
            {
                return mix_no;
            }
            // Closes any previously opened handle and reads the name for the new index. The
            // NativeMixer callback window is created once and reused. The new device is then
            // opened with CALLBACK_WINDOW so change notifications reach that window. Setting the
            // same index again still closes and reopens the mixer.
            set
            {
                if (this.mix_id != 0)
                    AcmInterop.mixerClose(this.mix_id);
                mix_no = value;
                mixerCaps = new AcmInterop.MIXERCAPS();
                AcmInterop.mixerGetDevCaps((uint)mix_no,
                    ref mixerCaps,
                    ConversionConstants.MixerCapsSize);
                mix_name = mixerCaps.szPname;

                if (this.nativeMixer == null)
                {
                    this.nativeMixer = new NativeMixer();
                    nativeMixer.ControlChange += new ControlChangeEventHandler(nativeMixer_ControlChange);
                }
                ThrowIfError(AcmInterop.mixerOpen(ref this.mix_id, this.mix_no, nativeMixer.Handle, IntPtr.Zero, CALLBACK_WINDOW | MIXER_OBJECTF_HANDLE));
            }
        }

        /// <summary>
        /// Closes the mixer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The mixer handle is closed only on an explicit dispose.
            if (disposing && this.mix_id != 0)
                AcmInterop.mixerClose(this.mix_id);
            base.Dispose(disposing);
        }

        public string MixerName
        {
            get { return mix_name; }
        }

        /// <summary>
        /// Shared by all mixer types: zero means success, and any other code becomes a
        /// MixerException carrying that code.
        /// </summary>
        internal static void ThrowIfError(int err)
        {
            if (err == 0) return;
            throw new MixerException(err);
        }

        /// <summary>
        /// The line is looked up by component type on device index mix_no, but the DestinationLine
        /// receives the opened handle mix_id and uses it for its source lookups. A nonzero driver
        /// result throws MixerException.
        /// </summary>
        public DestinationLine GetDestination(int lineType)
        {
            AcmInterop.MIXERLINE mxl = new AcmInterop.MIXERLINE();
            mxl.cbStruct = ConversionConstants.MixerLineSize;
            mxl.dwComponentType = (AcmInterop.MIXERLINE_COMPONENTTYPE)lineType;
            ThrowIfError(AcmInterop.mixerGetLineInfo((uint)this.mix_no,
                ref mxl,
                MIXER_GETLINEINFOF_COMPONENTTYPE));
            return new DestinationLine(mxl, this.mix_id, mxl.dwDestination, mxl.cConnections);
        }

        #region ControlChanged

        /// <summary>
        /// Represents the method that will handle the ControlChange event of a Mixer.
        /// </summary>
        public delegate void ControlChangeEventHandler(object sender, ControlChangeEventArgs e);

        public event ControlChangeEventHandler ControlChange;

        protected virtual void OnControlChange(int mixerID,int controlID)
        {
            // Make a temporary copy of the event to avoid possibility of 
            // a race condition if the last subscriber unsubscribes 
            // immediately after the null check and before the event is raised.
            ControlChangeEventHandler handler = ControlChange;
            // Event will be null if there are no subscribers
            if (handler != null)
            {
                // Use the () operator to raise the event.
                handler(this, new ControlChangeEventArgs(mixerID,controlID));
            }
        }
        /// <summary>
        /// Relays notifications from the native callback window, re-raising them with this Mixer as
        /// sender.
        /// </summary>
        private void nativeMixer_ControlChange(object sender, ControlChangeEventArgs e)
        {
            this.OnControlChange(e.MixerID, e.ControlID);
        }
        #endregion

    }
}
