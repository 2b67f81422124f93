using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using Conversion;
using WaveOutMessages;


namespace Dalretro.Audio
{
    /// <summary>
    /// PlayerEx is a class for playing sound in PCM, IMA ADPCM, Microsoft ADPCM, CCITT A-Law, CCITT u-Law,
    /// GSM 6.10, Windows Media Audio V2, MPEG Layer-3 (mp3) and other wave file format.
    /// </summary>
    [ToolboxBitmap(typeof(PlayerEx), "Bitmap.PlayerEx.ico"), Description("PlayerEx is a component for playing sound in PCM, IMA ADPCM, Microsoft ADPCM, CCITT A-Law, CCITT u-Law, GSM 6.10, Windows Media Audio V2, MPEG Layer-3 (mp3) and other wave file format."), CLSCompliant(true)]
    public class PlayerEx : Component
    {
        /// <summary>
        /// Represents the method that will handle the DoneEvent.
        /// </summary>
        public delegate void DoneEventHandler(object sender, DoneEventArgs e);

        private bool noWindow = false;
        private DeviceState state;
        private int playerID = -1;
        private bool autoSizeBuffer = true;
        private int bufferSize = ConversionConstants.DefaultBufferSize;

        private AcmInterop.waveOutProc waveCallBack;

        private WaveOutWindow window;

        private int handle = 0;

        private IntPtr format = new IntPtr();
        private IntPtr sourceFormat;
        private bool useAcm = false;

        private AcmConverter converter = null;

        private EventHandler openEventList;
        private EventHandler closeEventList;
        private DoneEventHandler doneEventList;

        private byte[] bufferData = new byte[0];
        private Queue que = new Queue();

        private AcmInterop.WaveHdr[] hdr = new AcmInterop.WaveHdr[3]; // Header for audio blocks
        private GCHandle[] gch = new GCHandle[3];   // Handles for audio blocks headers
        private GCHandle hdrHandle;   // Keeps the headers at one address while the device holds them

        /// <summary>
        /// Constructs the PlayerEx object.
        /// </summary>
        public PlayerEx()
            : this(false)
        { }

        /// <summary>
        /// Constructs the PlayerEx object and indicates that PlayerEx does not use a window.
        /// </summary>
        /// <param name="noWindow">true if PlayerEx to not use a window; otherwise false.</param>
        public PlayerEx(bool noWindow)
            : base()
        {
            for (int i = 0; i < hdr.Length; i++)
                hdr[i] = new AcmInterop.WaveHdr();

            state = DeviceState.Closed;
            this.noWindow = noWindow;
        }

        /// <summary>
        /// Gets the player name by index.
        /// </summary>
        /// <param name="index">The player index.</param>
        /// <returns>Player index.</returns>
        public static string GetPlayerName(int index)
        {
            AcmInterop.WaveOutCaps pwoc = new AcmInterop.WaveOutCaps();

            AcmInterop.waveOutGetDevCaps(index, ref pwoc, ConversionConstants.WaveOutCapsSize);

            return pwoc.szPname;
        }

        /// <summary>
        /// Gets the number of audio players installed in system.
        /// </summary>
        [Description("Gets the number of audio players installed in system.")]
        public static int PlayerCount
        {
            get
            {
                return AcmInterop.waveOutGetNumDevs();
            }
        }

        /// <summary>
        /// Gets device state.
        /// </summary>
        public DeviceState State
        {
            get
            {
                return state;
            }
        }

        /// <summary>
        /// Gets or sets the current player. If -1 the system uses suitable player.
        /// </summary>
        [DefaultValue(-1), Description("Gets or sets the current player. If -1 the system uses suitable player.")]
        public int PlayerID
        {
            get
            {
                return playerID;
            }
            set
            {
                playerID = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that indicates whether the PlayerEx automatically selects the buffer size.
        /// </summary>
        [Description("Gets or sets a value that indicates whether the PlayerEx automatically selects the buffer size."), DefaultValue(true)]
        public bool AutoSizeBuffer
        {
            get
            {
                return autoSizeBuffer;
            }
            set
            {
                autoSizeBuffer = value;
            }
        }

        /// <summary>
        /// Gets the current position in ms.
        /// </summary>
        /// <param name="time">The time format.</param>
        /// <returns></returns>
        public long GetPosition(TimeFormat time)
        {
            if (handle == 0)
                return 0;

            AcmInterop.MmTime mmt = new AcmInterop.MmTime();
            mmt.wType = time;

            ThrowOnError(AcmInterop.waveOutGetPosition(handle, ref mmt, ConversionConstants.MmTimeSize));

            if (mmt.wType == time)
                return mmt.ms;
            else
            {
                WaveFormat wf = AudioCompressionManager.GetWaveFormat(format);
                return (mmt.ms * 1000L / wf.nAvgBytesPerSec);
            }
        }

        /// <summary>
        /// Gets or sets the recorder buffer size.
        /// </summary>
        [Description("Gets or sets the recorder buffer size."), DefaultValue(4000)]
        public int BufferSize
        {
            get
            {
                return bufferSize;
            }
            set
            {
                bufferSize = value;
            }
        }

        /// <summary>
        /// Gets pointer to audio format.
        /// </summary>
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Description("Gets pointer to audio format.")]
        public IntPtr Format
        {
            get
            {
                return format;
            }
        }

        /// <summary>
        /// Opens the player for a specified waveform-audio output file.
        /// </summary>
        /// <param name="format">Waveform-audio format.</param>
        public void OpenPlayer(IntPtr format)
        {
            OpenPlayer(format, true);
        }

        private void OpenPlayer(IntPtr format, bool convertToPcm)
        {
            WaveFormat wf = AudioCompressionManager.GetWaveFormat(format);

            this.useAcm = convertToPcm && (wf.wFormatTag != AudioCompressionManager.PcmFormatTag &&
                wf.wFormatTag != AudioCompressionManager.WaveFormatExtensibleTag);

            this.sourceFormat = format;

            this.format = (!this.useAcm) ? format :
                AudioCompressionManager.GetCompatibleFormat(this.sourceFormat, AudioCompressionManager.PcmFormatTag);

            if (this.useAcm)
                converter = new AcmConverter(this.sourceFormat, this.format, false);

            if (noWindow)
            {
                waveCallBack = new AcmInterop.waveOutProc(waveOutProc);

                int flags = (playerID == -1) ? 0x00030000 : 0x00030004;
                ThrowOnError(AcmInterop.waveOutOpen(ref handle, (uint)playerID, this.format, 
                    waveCallBack, IntPtr.Zero, flags));
            }
            else
            {
                window = new WaveOutWindow();
                window.Closed += new EventHandler(waveWindow_Close);
                window.BufferDone += new AcmInterop.HeaderEventHandler(waveWindow_Done);
                window.Opened += new EventHandler(waveWindow_Open);

                int flags = (playerID == -1) ? 0x00010000 : 0x00010004;
                ThrowOnError(AcmInterop.waveOutOpen(ref handle, (uint)playerID, this.format, window.Handle,
                     IntPtr.Zero, flags));
            }

            state = DeviceState.Opened;

            bufferSize = ConversionConstants.
                ComputeBufferSize(this.format, autoSizeBuffer, bufferSize);

            hdrHandle = GCHandle.Alloc(hdr, GCHandleType.Pinned);
            for (int i = 0; i < hdr.Length; i++)
            {
                byte[] temp = new byte[bufferSize];
                gch[i] = GCHandle.Alloc(temp, GCHandleType.Pinned);
                hdr[i].lpData = gch[i].AddrOfPinnedObject();
                hdr[i].dwBufferLength = temp.Length;

                ThrowOnError(AcmInterop.waveOutPrepareHeader(handle, ref hdr[i],
                    ConversionConstants.WaveHdrSize));
            }
        }

        private void waveWindow_Open(object sender, EventArgs e)
        {
            OnOpen();
        }

        private void waveWindow_Done(object sender, IntPtr hdrPtr)
        {
            AcmInterop.WaveHdr waveHeader = (AcmInterop.WaveHdr)Marshal.PtrToStructure(hdrPtr,
                typeof(AcmInterop.WaveHdr));

            byte[] sndBytes = new byte[waveHeader.dwBufferLength];
            Marshal.Copy(waveHeader.lpData, sndBytes, 0, waveHeader.dwBufferLength);
            SendDataInQue();
            OnDone(sndBytes);
        }

        private void waveWindow_Close(object sender, EventArgs e)
        {
            GC.Collect();
            OnClose();
        }

        private void SendDataInQue()
        {
            if (State == DeviceState.Closed)
                return;

            lock (que)
                for (int i = 0; i < hdr.Length; i++)
                {
                    if (((hdr[i].dwFlags & 1) == 1) || (hdr[i].dwFlags == 2))
                    {
                        SendData(i);
                    }
                }
        }

        private void SendData(int i)
        {
            if (bufferData.Length == 0)
                if (que.Count > 0)
                {
                    bufferData = (byte[])que.Dequeue();

                    if (bufferData.Length == 0)
                        return;
                }
                else
                    return;

            if (bufferData.Length <= this.bufferSize)
            {
                Marshal.Copy(bufferData, 0,
                        hdr[i].lpData, bufferData.Length);

                hdr[i].dwBufferLength = bufferData.Length;
                bufferData = new byte[0];
            }
            else
            {
                ArrayList tempList = new ArrayList(bufferData);
                byte[] currBlock =
                    (byte[])tempList.GetRange(0, bufferSize).
                    ToArray(typeof(byte));

                tempList.RemoveRange(0, bufferSize);
                Marshal.Copy(currBlock, 0, hdr[i].lpData, // Copy data to block i
                    bufferSize);
                hdr[i].dwBufferLength = bufferSize;
                bufferData = (byte[])tempList.
                    ToArray(typeof(byte));
            }

            ThrowOnError(AcmInterop.waveOutWrite(handle, ref hdr[i],
                ConversionConstants.WaveHdrSize));    // Send buffer in wave player
        }

        /// <summary>
        /// Starts playing audio.
        /// </summary>
        public void StartPlay()
        {
            SendDataInQue();
        }

        /// <summary>
        /// Add mix sound data (byte[channel][data]) for play.
        /// </summary>
        /// <param name="data">The sound data in bytes.</param>
        public void AddMixData(params byte[][] data)
        {
            int n = data.Length;

            byte[][] temp = new byte[n][];
            for (int i = 0; i < n; i++)
                temp[i] = (!useAcm) ? data[i] : converter.Convert(data[i]);

            WaveFormat wf = AudioCompressionManager.GetWaveFormat(format);

            byte[] mixed =
                AudioCompressionManager.
                MixBuffers(wf.wBitsPerSample == 8, temp);

            lock (que)
                que.Enqueue(mixed);

            SendDataInQue();
        }

        /// <summary>
        /// Add sound data for play.
        /// </summary>
        /// <param name="data">The sound data in bytes.</param>
        public void AddData(byte[] data)
        {
            if (data == null || data.Length <= 0)
                return;

            byte[] convertedData = (!useAcm) ? data :
                converter.Convert(data);

            lock (que)
                que.Enqueue(convertedData);

            SendDataInQue();
        }

        /// <summary>
        /// Occurs when a open window has been sent.
        /// </summary>
        public event System.EventHandler Open
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                openEventList += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                openEventList -= value;
            }
        }

        /// <summary>
        /// Occurs when a close window has been sent.
        /// </summary>
        public event System.EventHandler Close
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                closeEventList += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                closeEventList -= value;
            }
        }

        /// <summary>
        /// Occurs when a done window has been sent.
        /// </summary>
        public event DoneEventHandler Done
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                doneEventList += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                doneEventList -= value;
            }

        }

        /// <summary>
        /// Occurs when the WaveAudio device is opened.
        /// </summary>
        protected virtual void OnOpen()
        {
            if (openEventList != null)
                openEventList(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when the WaveAudio device is closed.
        /// </summary>
        protected virtual void OnClose()
        {
            if (closeEventList != null)
                closeEventList(this, EventArgs.Empty);
        }

        /// <summary>
        /// Occurs when the Player has finished playing a buffer that was sent to 
        /// it from the Player.AddDate method.
        /// </summary>
        /// <param name="data">The played sound data.</param>
        protected virtual void OnDone(byte[] data)
        {
            if (doneEventList != null)
                doneEventList(this, new DoneEventArgs(data, CheckForDone()));
        }

        private bool CheckForDone()
        {
            if (que.Count > 0)
                return false;
            else
                foreach (AcmInterop.WaveHdr h in hdr)
                {
                    if ((h.dwFlags & 0x10) == 0x10)
                        return false;
                }

            return true;
        }

        private void waveOutProc(int hwo, int uMsg, int dwInstance, IntPtr hdr, int dwParam2)
        {
            switch (uMsg)
            {
                case 0x3BB:
                    OnOpen();
                    break;
                case 0x3BC:
                    OnClose();
                    break;
                case 0x3BD:
                    waveWindow_Done(this, hdr);
                    break;
            }
        }

        /// <summary>
        /// Closes player.
        /// </summary>
        public void ClosePlayer()
        {
            if (useAcm)
                converter.Close();

            StopAndReset();

            for (int i = 0; i < hdr.Length; i++)
            {
                ThrowOnError(
                    AcmInterop.waveOutUnprepareHeader(handle, ref hdr[i], ConversionConstants.WaveHdrSize));

                gch[i].Free();
            }

            ThrowOnError(AcmInterop.waveOutClose(handle));
            hdrHandle.Free();

            state = DeviceState.Closed;
            handle = 0;

            que.Clear();
        }

        internal void StopAndReset()
        {
            lock (que)
            {
                que.Clear();
                bufferData = new byte[0];
            }
            ThrowOnError(AcmInterop.waveOutReset(handle));

            state = DeviceState.Stopped;
        }

        /// <summary>
        /// Pauses playing sound.
        /// </summary>
        public void PausePlay()
        {
            ThrowOnError(AcmInterop.waveOutPause(handle));
            state = DeviceState.Paused;
        }

        /// <summary>
        /// Restarts the paused playback.
        /// </summary>
        public void ResumePlay()
        {
            ThrowOnError(AcmInterop.waveOutRestart(handle));
            state = DeviceState.InProgress;
        }

        /// <summary>
        /// Sets the volume control for current player. 
        /// If a device does not support volume, the state of the control is undefined.
        /// </summary>
        /// <param name="leftVolume">The left-channel volume. This value must be in the range 0 to 65535. 0 is silence.</param>
        /// <param name="rightVolume">The right-channel volume. This parameter is ignored if the device does not support volume on a per-channel.</param>
        /// <remarks>If stereo volume is not supported, use only lpdwVolume.</remarks>
        public void SetVolume(int leftVolume, int rightVolume)
        {
            ushort nLeft = (ushort)((leftVolume < 0) ? 0 :
                (leftVolume > 0xFFFF) ? 0xFFFF : leftVolume);

            ushort nRight = (ushort)((rightVolume < 0) ? 0 :
                (rightVolume > 0xFFFF) ? 0xFFFF : rightVolume);

            uint volume = (uint)nRight << 16 | nLeft;

            ThrowOnError(AcmInterop.waveOutSetVolume(playerID, volume));
        }

        /// <summary>
        /// Gets the volume control for current player.
        /// </summary>
        /// <param name="leftVolume">The left-channel volume. This value is returned in the lower word.</param>
        /// <param name="rightVolume">The right-channel volume. This value is returned.</param>
        /// <remarks>
        /// <para>If the device supports stereo volume, the high word of the variable pointed to by the parameter contains the right-channel volume setting, and the low 
        /// word contains the left-channel volume setting. both values are a hexadecimal 
        /// value (0x0000 through 0xFFFF); full volume for a channel is 0xFFFF.</para>
        /// <para>To determine whether the device supports volume control on both the left and right channels, use the WAVECAPS_LRVOLUME flag with the dwSupport member of the WAVEOUTCAPS structure.</para>
        /// </remarks>
        public void GetVolume(ref int leftVolume, ref int rightVolume)
        {
            uint temp = 0;

            ThrowOnError(AcmInterop.waveOutGetVolume(playerID, ref temp));

            byte[] tempBytes = BitConverter.GetBytes(temp);

            leftVolume = BitConverter.ToUInt16(tempBytes, 0);
            rightVolume = BitConverter.ToUInt16(tempBytes, 2);
        }

        internal static void ThrowOnError(int err)
        {
            if (err != 0)
                throw new WaveOutException(err);
        }

        /// <summary>
        /// Gets the index of the mixer device. This index may be passed to the mixer API.
        /// </summary>
        /// <returns>Mixer index.</returns>
        /// <remarks>Return -1 if error occurs.</remarks>
        public int GetMixerNo()
        {
            return (state == DeviceState.Closed) ? Mixer.OpenPlayerMixer(this) : Mixer.OpenMixer(handle, false);
        }
    }
}
