using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace Dalretro.Audio
{
	/// <summary>
	/// A RecorderEx component provides functionality to record sounds from audio-input device.
	/// </summary>
	[ToolboxBitmap(typeof(RecorderEx), "Bitmap.RecorderEx.ico")]
	[CLSCompliant(true)]
	[Description("RecorderEx is a component for sound recording in PCM, IMA ADPCM, Microsoft ADPCM, CCITT A-Law, CCITT u-Law, GSM 6.10, Windows Media Audio V2, MPEG Layer-3 (mp3) and other wave file format.")]
	public class RecorderEx : Component
	{
		/// <summary>
		/// Represents data event handler.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">A <see cref="DataEventArgs"/> that contains the event data.</param>
		public delegate void DataEventHandler(object sender, DataEventArgs e);

		private const int DEFAULT_BUFFER_SIZE = 4000;

		private const int WAVE_MAPPER = -1;
		private const int WAVE_MAPPED = 0x4;
		private const int CALLBACK_WINDOW = 0x10000;
		private const int CALLBACK_FUNCTION = 0x30000;
		private const int MM_WIM_CLOSE = 0x3BF;
		private const int MM_WIM_DATA = 0x3C0;

		private bool noWindow;

		// The headers stay at one address while the device holds them, until it is closed.
		private AcmInterop.WaveHdr[] headers = new AcmInterop.WaveHdr[3];
		private GCHandle hHeaders;
		private ref AcmInterop.WaveHdr pHdr1 { get { return ref headers[0]; } }

		private ref AcmInterop.WaveHdr pHdr2 { get { return ref headers[1]; } }

		private ref AcmInterop.WaveHdr pHdr3 { get { return ref headers[2]; } }

		private int buffersize;

		private GCHandle hBuffer1, hBuffer2, hBuffer3;
		private GCHandle dwUser;
		private int deviceHandle;

		private int bufferSize = DEFAULT_BUFFER_SIZE;
		private bool autoSizeBuffer = true;

		private bool isClosed = false;
		private IntPtr pFormat = IntPtr.Zero;
		private AcmConverter acmInput = null;
		private bool needConvert = false;
		private IntPtr compatibleFormat;

		private WaveInMessages.WaveInWindow waveInEvent = null;

		private DeviceState state;

		//Event
		private EventHandler openHandler;
		private EventHandler closeHandler;
		private DataEventHandler dataHandler;

		private AcmInterop.waveInProc waveInProcDelegate = null;

		private int recorderId = WAVE_MAPPER;

		/// <summary>
		/// Initializes a new instance of the <see cref="RecorderEx"/> class.
		/// </summary>
		public RecorderEx() : this(false)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="RecorderEx"/> class.
		/// </summary>
		/// <param name="noWindow">true to receive device notifications through a callback function instead of a window.</param>
		public RecorderEx(bool noWindow)
		{
			isClosed = false; 
			state = DeviceState.Closed;

			this.noWindow = noWindow;

		}

		/// <summary>
		/// Retrieves an audio recording device.
		/// </summary>
		/// <returns></returns>
		public int GetMixerNo()
		{
			if (state == DeviceState.Closed)
			{
				return Mixer.OpenRecorderMixer(this);
			}
			else
			{
				return Mixer.OpenMixer(deviceHandle, true);
			}
		}

		/// <summary>
		/// Converts time format of value to milliseconds.
		/// </summary>
		/// <param name="time"></param>
		/// <returns></returns>
		public long GetPosition (TimeFormat time)
		{
			if (deviceHandle == 0)
				return 0;

			AcmInterop.MmTime pTime = new AcmInterop.MmTime ();
			pTime.wType = time;

			RecorderEx.CheckResult(AcmInterop.waveInGetPosition(deviceHandle, ref pTime, Conversion.ConversionConstants.MmTimeSize));
			if (pTime.wType == time)
			{
				return pTime.ms;
			}
			else
			{
				WaveFormat format = AudioCompressionManager.GetWaveFormat (needConvert ?
					this.compatibleFormat : pFormat);
				return pTime.ms * 1000L / format.nAvgBytesPerSec;
			}
		}

		/// <summary>
		/// Gets the number of audio recorders installed in system.
		/// </summary>
		[Description("Gets the number of audio recorders installed in system.")]
		public static int RecorderCount
		{
			get 
			{ 
				return AcmInterop.waveInGetNumDevs();
			}
		}

		/// <summary>
		/// Gets a recorder device name.
		/// </summary>
		/// <param name="index">Index in list recorder devices.</param>
		/// <returns>The audio device name.</returns>
		public static string GetRecorderName(int index)
		{
			AcmInterop.WaveInCaps lpCaps = new AcmInterop.WaveInCaps();
			AcmInterop.waveInGetDevCaps(index, ref lpCaps, Conversion.ConversionConstants.WaveInCapsSize);
			return lpCaps.szPname;
		}

		/// <summary>
		/// Gets a format header for specified audio device.
		/// </summary>
		/// <returns>An array of bytes.</returns>
		public byte[] FormatBytes()
		{
			return AudioCompressionManager.FormatBytes(pFormat);
		}

		/// <summary>
		/// Called when <see cref="RecorderEx"/> is opening.
		/// </summary>
		protected virtual void OnOpen()
		{
			this.state = DeviceState.Opened;

			if (this.openHandler != null) 
				openHandler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Called when <see cref="RecorderEx"/> is closing.
		/// </summary>
		protected virtual void OnClose()
		{
			this.state = DeviceState.Closed;

			// The device that StopRecord closed has handed back its buffers: their data has been received.
			if (isClosed && hHeaders.IsAllocated)
			{
				hHeaders.Free();
				hBuffer1.Free();
				hBuffer2.Free();
				hBuffer3.Free();
				if (acmInput != null)
					acmInput.Close();
				acmInput = null;
			}

			if (this.closeHandler != null) 
				closeHandler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Called when receiving buffer from recorder device driver.
		/// </summary>
		/// <param name="data">Buffer data.</param>
		protected virtual void OnData(byte[] data)
		{
			if (this.dataHandler != null) 
			{
				byte [] _buffer = needConvert ? acmInput.Convert (data) : data;
				dataHandler (this, new DataEventArgs(_buffer));
			}
		}

		private void addBuffer(ref AcmInterop.WaveHdr aHeader)
		{			
			if (! isClosed)
			{
				CheckResult (AcmInterop.waveInAddBuffer(deviceHandle, ref aHeader, 
					Conversion.ConversionConstants.WaveHdrSize));
			}
		}

		internal static void CheckResult(int err)
		{
			if (err == 0)
				return;
			throw new WaveInException(err);
		}

		/// <summary>
		/// Gets or sets a pointer to the format header.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Description("Gets and sets pointer to audio format.")]
		public IntPtr Format
		{
			get { return this.pFormat; }
			set
			{
				pFormat = value;

				WaveFormat waveFormat = AudioCompressionManager.GetWaveFormat (pFormat);

				this.needConvert = waveFormat.wFormatTag != AudioCompressionManager.PcmFormatTag && waveFormat.wFormatTag != AudioCompressionManager.WaveFormatExtensibleTag;
				if (this.needConvert)
					this.compatibleFormat = AudioCompressionManager.GetCompatibleFormat(pFormat, AudioCompressionManager.PcmFormatTag);
			}
		}

		/// <summary>
		/// Releases the format converter.
		/// </summary>
		~RecorderEx ()
		{
			if (this.needConvert && acmInput != null)
			{			
				acmInput.Close ();
			}
		}

		/// <summary>
		/// Stops a recording that is still in progress.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && deviceHandle != 0)
				StopRecord();
			base.Dispose(disposing);
		}

		/// <summary>
		/// Stops recording.
		/// </summary>
		public void StopRecord()
		{
			// stop 
			isClosed = true; 
			CheckResult (AcmInterop.waveInReset(deviceHandle));

			state = DeviceState.Stopped;

			// clean 
			CheckResult (AcmInterop.waveInUnprepareHeader(deviceHandle, ref pHdr1, 
				Conversion.ConversionConstants.WaveHdrSize));

			CheckResult (AcmInterop.waveInUnprepareHeader(deviceHandle, ref pHdr2, 
				Conversion.ConversionConstants.WaveHdrSize));

			CheckResult (AcmInterop.waveInUnprepareHeader(deviceHandle, ref pHdr3, 
				Conversion.ConversionConstants.WaveHdrSize));

			CheckResult (AcmInterop.waveInClose(deviceHandle));
			if (dwUser.IsAllocated)
				dwUser.Free();

			this.deviceHandle = 0;

			GC.SuppressFinalize (this);
		}

		/// <summary>
		/// Gets or sets the buffer size.
		/// </summary>
		[DefaultValue(DEFAULT_BUFFER_SIZE)]
		[Description("Gets or sets the recorder buffer size.")]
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
		/// Gets or sets a value that indicates whether the buffer size is selected automatically.
		/// </summary>
		[Description("Gets or sets a value that indicates whether the RecorderEx automatically selects the buffer size.")]
		[DefaultValue(true)]
		public bool AutoSizeBuffer
		{
			get { return this.autoSizeBuffer; }
			set { this.autoSizeBuffer = value; }
		}

		/// <summary>
		/// Pauses recording.
		/// </summary>
		public void PauseRecord()
		{
			CheckResult (AcmInterop.waveInStop(deviceHandle));
			state = DeviceState.Paused;
		}

		private void WaveInCallback(IntPtr hdrvr, int uMsg, GCHandle dwUser, ref AcmInterop.WaveHdr wavhdr, int dwParam2)
		{
			switch (uMsg)
			{
				case MM_WIM_CLOSE:
					OnClose(); break;
				case MM_WIM_DATA:
					processWaveHeader(ref wavhdr); break;
			}
		}

		// 
		// Process the buffer received from the sound card
		// 
		private void processWaveHeader(ref AcmInterop.WaveHdr header)
		{
			// write data 
			ReceiveHeader (ref header);		

			// if we have stopped recording, we are done 
			if (isClosed) return;

			// keep recording 
			if( ( ( pHdr1.dwFlags & 1 ) ) == 1 ) 
			{ 
				addBuffer( ref pHdr1 ); 
			} 
			if( ( ( pHdr2.dwFlags & 1 ) ) == 1 ) 
			{ 
				addBuffer( ref pHdr2 ); 
			} 
			if( ( ( pHdr3.dwFlags & 1 ) ) == 1 ) 
			{ 
				addBuffer( ref pHdr3 ); 
			} 
		}

		#region Event

		/// <summary>
		/// To start recording.
		/// </summary>
		public void StartRecord()
		{
			if (deviceHandle == 0)
			{
				IntPtr format = this.needConvert ? this.compatibleFormat : this.pFormat;
				if (needConvert && acmInput == null)
					acmInput = new AcmConverter (compatibleFormat, pFormat, false);

				buffersize = Conversion.ConversionConstants.ComputeBufferSize (format, autoSizeBuffer, bufferSize);

				isClosed = false;

				// Open WaveIn device 
				if (noWindow)
				{
					if (! dwUser.IsAllocated)
						dwUser = GCHandle.Alloc (this);

					waveInProcDelegate = new AcmInterop.waveInProc(WaveInCallback);

					int mode = (recorderId == WAVE_MAPPER) ? 
						CALLBACK_FUNCTION : 
						(CALLBACK_FUNCTION | WAVE_MAPPED);

					CheckResult (AcmInterop.waveInOpen(ref deviceHandle, (uint)recorderId, format, 
						waveInProcDelegate, dwUser, mode));
				}
				else
				{
					waveInEvent = new WaveInMessages.WaveInWindow();
					waveInEvent.Close += new EventHandler(waveInEvent_Close);
					waveInEvent.Open += new EventHandler(waveInEvent_Open);
					waveInEvent.Data += new AcmInterop.HeaderEventHandler (waveInEvent_Data);

					int mode = (this.recorderId == WAVE_MAPPER) ? CALLBACK_WINDOW : 
						(CALLBACK_WINDOW | WAVE_MAPPED);

					CheckResult (AcmInterop.waveInOpen(ref deviceHandle, (uint)recorderId, format, 
						waveInEvent.Handle, IntPtr.Zero, mode));

				}

				// 
				// Buffers configuration
				// 
				if (hHeaders.IsAllocated) // the close of the last recording is still on its way
				{
					hBuffer1.Free();
					hBuffer2.Free();
					hBuffer3.Free();
				}
				else
					hHeaders = GCHandle.Alloc(headers,GCHandleType.Pinned);
				hBuffer1 = GCHandle.Alloc(new byte[buffersize], GCHandleType.Pinned);
				hBuffer2 = GCHandle.Alloc(new byte[buffersize], GCHandleType.Pinned);
				hBuffer3 = GCHandle.Alloc(new byte[buffersize], GCHandleType.Pinned);

				this.OnOpen();

				pHdr1.lpData = hBuffer1.AddrOfPinnedObject();
				pHdr1.dwBufferLength = buffersize;
				pHdr1.dwUser = IntPtr.Zero;
				pHdr1.dwFlags = 0;

				pHdr2.lpData = hBuffer2.AddrOfPinnedObject();
				pHdr2.dwBufferLength = buffersize;
				pHdr2.dwUser = IntPtr.Zero;
				pHdr2.dwFlags = 0;

				pHdr3.lpData = hBuffer3.AddrOfPinnedObject();
				pHdr3.dwBufferLength = buffersize;
				pHdr3.dwUser = IntPtr.Zero;
				pHdr3.dwFlags = 0;

				CheckResult (AcmInterop.waveInPrepareHeader(deviceHandle, ref pHdr1, 
					Conversion.ConversionConstants.WaveHdrSize));
				CheckResult (AcmInterop.waveInPrepareHeader(deviceHandle, ref pHdr2, 
					Conversion.ConversionConstants.WaveHdrSize));
				CheckResult (AcmInterop.waveInPrepareHeader(deviceHandle, ref pHdr3, 
					Conversion.ConversionConstants.WaveHdrSize));
				CheckResult (AcmInterop.waveInAddBuffer(deviceHandle, ref pHdr1, 
					Conversion.ConversionConstants.WaveHdrSize));
				CheckResult (AcmInterop.waveInAddBuffer(deviceHandle, ref pHdr2, 
					Conversion.ConversionConstants.WaveHdrSize));
				CheckResult (AcmInterop.waveInAddBuffer(deviceHandle, ref pHdr3, 
					Conversion.ConversionConstants.WaveHdrSize));
			}		

			// Start recording 
			CheckResult (AcmInterop.waveInStart(deviceHandle));

			state = DeviceState.InProgress;
		}

		private void waveInEvent_Data(object sender, IntPtr hdrPtr)
		{

			AcmInterop.WaveHdr header = (AcmInterop.WaveHdr) Marshal.PtrToStructure (hdrPtr, Conversion.ConversionConstants.WaveHdrType);

			// write data 
			ReceiveHeader (ref header);		

			// if we have stopped recording, we are done 
			if (isClosed) return;

			// keep recording 
			if( ( ( pHdr1.dwFlags & 1 ) ) == 1 ) 
			{ 
				addBuffer( ref pHdr1 ); 
			} 
			if( ( ( pHdr2.dwFlags & 1 ) ) == 1 ) 
			{ 
				addBuffer( ref pHdr2 ); 
			} 
			if( ( ( pHdr3.dwFlags & 1 ) ) == 1 ) 
			{ 
				addBuffer( ref pHdr3 ); 
			} 
		}

		// 
		// Copy the recorded data out of the buffer
		// 
		private void ReceiveHeader (ref AcmInterop.WaveHdr header)
		{
			int length = header.dwBytesRecorded;
			if (length > 0)
			{
				byte [] data = new byte [length];
				System.Runtime.InteropServices.Marshal.Copy(header.lpData, data, 0, length);

				// write data 
				OnData (data);
			}
		}

		private void waveInEvent_Open(object sender, EventArgs e)
		{
		}

		private void waveInEvent_Close(object sender, EventArgs e)
		{
			OnClose();
		}

		/// <summary>
		/// Gets a current recorder state.
		/// </summary>
		public DeviceState State
		{
			get
			{
				return state;
			}
		}

		/// <summary>
		/// Gets or sets the current recorder.
		/// </summary>
		[DefaultValue(WAVE_MAPPER)]
		[Description("Gets or sets the current recorder. If -1 the system uses suitable recorder.")]
		public int RecorderID
		{
			get { return recorderId; }
			set { recorderId = value; }
		}

		/// <summary>
		/// Occurs when audio-input device is opened.
		/// </summary>
		public event System.EventHandler Open
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.openHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.openHandler -= value; }
		}

		/// <summary>
		/// Occurs when audio-input device is closed.
		/// </summary>
		public event System.EventHandler Close
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.closeHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.closeHandler -= value; }
		}

		/// <summary>
		/// Occurs when audio-input device is receiving buffer data.
		/// </summary>
		public event DataEventHandler Data
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add { this.dataHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove { this.dataHandler -= value; }
		}
		#endregion

		internal short [] RecalculateSamples(byte[] data, int length)
		{
			IntPtr format = this.needConvert ? this.compatibleFormat : this.pFormat;
			return AudioCompressionManager.RecalculateData (format, data, length);
		}
	}
}
