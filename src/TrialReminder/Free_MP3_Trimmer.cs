/*
 * Gathers several internal helpers of an audio program: an about dialog titled as a trial
 * reminder, messages, struct sizes and buffer sizing for ACM conversion, two hidden windows that
 * turn wave-in and wave-out callback messages into .NET events, winmm multimedia-file
 * declarations, a character-shifting string decoder, and AcmConverter. AcmConverter opens an ACM
 * stream in its constructor. On the first Convert call it allocates and prepares one source buffer
 * and one destination buffer, and it reuses them while later inputs fit. Close unprepares the
 * header, frees both buffers and closes the stream, so no conversion should follow it. Native
 * failures are reported through ConversionConstants.ThrowIfError.
 */
using System;
namespace TrialReminder
{
	internal partial class AboutForm : System.Windows.Forms.Form
	{
		private const string HomePageUrl = "http://www.vendor.example/product.aspx?about";
		private const string OrdersPageUrl = "http://www.vendor.example/product,orders.aspx?about";
		private const string TipsPageUrl = "http://www.vendor.example/product,tips.aspx?about";
		private const string SupportPageUrl = "http://www.vendor.example/product,support.aspx?about";
		private System.Windows.Forms.PictureBox logoPictureBox;
		private System.Windows.Forms.Button okButton;
		private System.Windows.Forms.Label titleLabel;
		private System.Windows.Forms.Label versionLabel;
		private System.Windows.Forms.Label productLabel;
		private System.Windows.Forms.Label copyrightLabel;
		private System.Windows.Forms.Label descriptionLabel;
		private System.Windows.Forms.LinkLabel supportLinkLabel;
		private System.Windows.Forms.LinkLabel tipsLinkLabel;
		private System.Windows.Forms.LinkLabel ordersLinkLabel;
		private System.Windows.Forms.LinkLabel homeLinkLabel;
		private System.Windows.Forms.ToolTip toolTip;
		private System.Windows.Forms.Label infoLabel;

		/// <summary>
		/// Stays null unless the designer code creates it; Dispose checks for null before disposing
		/// it.
		/// </summary>
		private System.ComponentModel.IContainer components  = null;

		public AboutForm()
		{
			// Must run first, because the labels and the tooltip used below are created inside
			// InitializeComponent.
			InitializeComponent();

			// The window caption and both title labels all come from the same AssemblyTitle value,
			// so changing the assembly title updates all three.
			this.Text = string.Format("Trial version reminder - {0}", AssemblyTitle);

			titleLabel.Text = AssemblyTitle;
			productLabel.Text = AssemblyTitle;
			versionLabel.Text = string.Format("Version {0}", AssemblyVersion);
			copyrightLabel.Text = AssemblyCopyright;
			descriptionLabel.Text = AssemblyDescription;

			// Each link shows its page address as a tooltip, but the address is not what the click
			// handler passes to Process.Start.
			toolTip.SetToolTip(homeLinkLabel, HomePageUrl);
			toolTip.SetToolTip(ordersLinkLabel, OrdersPageUrl);
			toolTip.SetToolTip(tipsLinkLabel, TipsPageUrl);
			toolTip.SetToolTip(supportLinkLabel, SupportPageUrl);
		}

		protected override void Dispose(bool disposing)
		{
			// Only managed disposal releases the component container; a finalizer-path call
			// (disposing false) just goes to the base form.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The clicked link and the event data are not read, so every LinkLabel wired to this
		/// handler starts the same Process.Start target.
		/// </summary>
		private void OnLinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			System.Diagnostics.Process.Start(StringDecoder.Decode(string.Empty));
		}


	}//class AboutForm
}//namespace TrialReminder

namespace Conversion
{
	internal partial class ConversionConstants
	{
		/// <summary>
		/// The messages are passed as the errStr argument of ThrowIfError and become the
		/// AudioException text.
		/// </summary>
		internal const string FormatNotMp3Message = "Data format is not 'MPEG Layer-3'";
		internal const string TransformFailedMessage = "It is not succeeded to transform this data format";
		internal const string NoDataMessage = "Can not find data";
		internal const string InvalidHeaderMessage = "Invalid header";
		internal const string InvalidFormatMessage = "Invalid format";
		internal const string FormatConversionFailedMessage = "It is not succeeded to format conversion";
		internal const string StreamHeaderFailedMessage = "It is not succeeded to prepare the header of the stream";
		internal const string ConvertErrorMessage = "Error convert";
		internal const string ConversionNotDoneMessage = "Conversion wasn't done";
		internal const string StreamOpenFailedMessage = "It is not succeeded to open the stream of conversion of data";

		public ConversionConstants()
		{
		}

		/// <summary>
		/// These static initializers run once, in textual order, when the type is first used; each
		/// Marshal.SizeOf value is the unmanaged byte size that the matching native cbStruct-style
		/// field expects.
		/// </summary>
		internal static System.Type MixerControlType = typeof(Dalretro.Audio.AcmInterop.MIXERCONTROL);

		internal static int MixerControlSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.MIXERCONTROL));

		internal static int MixerLineControlsSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.MIXERLINECONTROLS));

		internal static int MixerLineSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.MIXERLINE));

		internal static int MixerCapsSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.MIXERCAPS));

		internal static int MixerControlDetailsSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.MIXERCONTROLDETAILS));

		internal static int MixerControlDetailsSignedSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.MIXERCONTROLDETAILS_SIGNED));

		internal static System.Type MixerListTextType = typeof(Dalretro.Audio.AcmInterop.MIXERCONTROLDETAILS_LISTTEXT);

		internal static int MixerListTextSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.MIXERCONTROLDETAILS_LISTTEXT));

		internal static int AcmFormatChooseSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.AcmFormatChoose));

		internal static int AcmStreamHeaderSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.AcmStreamHeader));

		internal static int WaveInCapsSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.WaveInCaps));

		internal static int WaveOutCapsSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.WaveOutCaps));

		/// <summary>
		/// Smallest buffer, in bytes, that AcmConverter allocates and that ComputeBufferSize uses
		/// for small MPEG Layer-3 buffers.
		/// </summary>
		internal static int DefaultBufferSize = 4000;

		internal static System.Type WaveFormatExType = typeof(Dalretro.Audio.AcmInterop.WaveFormatEx);

		internal static System.Type WaveHdrType = typeof(Dalretro.Audio.AcmInterop.WaveHdr);

		internal static int WaveHdrSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.WaveHdr));

		internal static int MmTimeSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.MmTime));

		internal static System.Type FormatTagDetailsType = typeof(Dalretro.Audio.FormatTagDetails);

		internal static System.Type FormatDetailsType = typeof(Dalretro.Audio.FormatDetails);

		internal static System.Type DriverDetailsType = typeof(Dalretro.Audio.DriverDetails);

		internal static int AcmFormatTagDetailsSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.AcmFormatTagDetails));

		internal static int AcmFormatDetailsSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.AcmFormatDetails));

		internal static int AcmDriverDetailsSize = System.Runtime.InteropServices.Marshal.SizeOf(typeof(Dalretro.Audio.AcmInterop.AcmDriverDetails));

		internal static int InitialSize = CalculateInitialSize();

		/// <summary>
		/// A zero result counts as success and returns at once; any other value throws
		/// AudioException carrying only errStr, so the numeric error code is not kept.
		/// </summary>
		internal static void ThrowIfError(int err, string errStr)
		{
			if (err == 0) return;
			throw new Dalretro.Audio.AudioException(errStr);
		}

		/// <summary>
		/// With autoSizeBuffer false, bufferSize is returned unchanged and format is not read.
		/// </summary>
		internal static int ComputeBufferSize(System.IntPtr format, bool autoSizeBuffer, int bufferSize)
		{
			int size;
			if (!autoSizeBuffer)
			{
				size = bufferSize;
			}
			else
			{
				Dalretro.Audio.WaveFormat waveFormat = Dalretro.Audio.AudioCompressionManager.GetWaveFormat(format);
				// Half a second of audio, rounded down to a whole number of blocks. For 176400
				// bytes per second with a block align of 4: 88200 / 4 = 22050, then 22050 * 4 =
				// 88200 bytes. A block align of 0 makes the division throw DivideByZeroException.
				size = waveFormat.nAvgBytesPerSec / 2;
				size /= waveFormat.nBlockAlign;
				size *= waveFormat.nBlockAlign;
				// The MPEG Layer-3 minimum applies only when the half-second size is below
				// DefaultBufferSize. At 4000 bytes per second the size is 2000, so it is raised to
				// 4000. At 16000 bytes per second it stays 8000.
				if ((size < DefaultBufferSize) && (waveFormat.wFormatTag == Dalretro.Audio.AudioCompressionManager.MpegLayer3FormatTag))
				{
					size = DefaultBufferSize;
				}
				else if (waveFormat.wFormatTag == 353)
				{
					size *= 4;
				}
			}
			return size;
		}

	}//class ConversionConstants
}//namespace Conversion

namespace WaveInMessages
{
	/// <summary>
	/// Creates a window whose handle can receive wave-in callback messages. Its window procedure
	/// raises Open, Close and Data on the thread that pumps its messages.
	/// </summary>
	internal class WaveInWindow : System.Windows.Forms.NativeWindow, System.IDisposable
	{
		private const int WIM_OPEN = 0x3BE;
		private const int WIM_CLOSE = 0x3BF;
		private const int WIM_DATA = 0x3C0;

		private System.EventHandler openHandler;
		private System.EventHandler closeHandler;
		private Dalretro.Audio.AcmInterop.HeaderEventHandler dataHandler;

		internal WaveInWindow()
		{
			// The CreateParams carries no visible style and has an empty caption, so the created
			// window is never shown.
			System.Windows.Forms.CreateParams cp = new System.Windows.Forms.CreateParams();
			cp.Caption = string.Empty;
			CreateHandle(cp);
		}

		public event System.EventHandler Open
		{
			// Synchronized accessors lock on this instance, so handlers can be added and removed
			// from different threads without losing updates.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.openHandler += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.openHandler -= value;
			}
		}

		public event System.EventHandler Close
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.closeHandler += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.closeHandler -= value;
			}
		}

		public event Dalretro.Audio.AcmInterop.HeaderEventHandler Data
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.dataHandler += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.dataHandler -= value;
			}
		}

		protected virtual void OnOpen()
		{
			if (openHandler != null) openHandler(this, System.EventArgs.Empty);
		}

		protected virtual void OnClose()
		{
			if (closeHandler != null) closeHandler(this, System.EventArgs.Empty);
		}

		/// <summary>
		/// For a data message, headerPtr is the message LParam, which points to the native wave
		/// header of the buffer the device has filled.
		/// </summary>
		protected virtual void OnData(System.IntPtr headerPtr)
		{
			if (dataHandler != null) dataHandler(this, headerPtr);
		}

		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			switch (m.Msg)
			{
			case WIM_OPEN:
				OnOpen();
				break;
			case WIM_CLOSE:
				OnClose();
				break;
			case WIM_DATA:
				OnData(m.LParam);
				break;
			}
			// Every message, handled or not, still gets default processing from the base window
			// procedure.
			base.WndProc(ref m);
		}

		/// <summary>
		/// Destroys the native handle only if one exists, so once it has been destroyed a second
		/// call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (Handle != System.IntPtr.Zero)
			{
				DestroyHandle();
			}
		}

	}//class WaveInWindow
}//namespace WaveInMessages

namespace MmioNative
{
	/// <summary>
	/// P/Invoke declarations and flag values for the winmm multimedia-file (mmio) functions; file
	/// handles are carried as int.
	/// </summary>
	internal class MmioApi
	{
		/// <summary>
		/// Origins for seeking, relative to the file start, the current position or the file end.
		/// </summary>
		public const int SeekSet = 0;
		public const int SeekCurrent = 1;
		public const int SeekEnd = 2;
		/// <summary>
		/// Message numbers an MMIOProc receives in its uMsg parameter.
		/// </summary>
		public const int ProcRead = 0;
		public const int ProcWrite = 1;
		public const int ProcSeek = 2;
		public const int ProcOpen = 3;
		public const int ProcClose = 4;
		public const int ProcWriteFlush = 5;
		public const string WinmmLibrary = "Winmm.dll";
		public const int MmioReadWrite = 3;
		public const int MmioShareMode = 0x70;
		public const int MmioCreate = 0x1000;
		public const int MmioParse = 0x100;
		public const int MmioDelete = 0x200;
		public const int MmioExist = 0x4000;
		public const int MmioAllocBuffer = 0x10000;
		public const int MmioDirtyFlag = 0x20000;
		public const int MmioUnicodeFlag = 0x10000000;
		public const int MmioRead = 0;
		public const int MmioWrite = 1;
		public const int MmioExclusiveMode = 2;
		public const int MmioDefaultMode = 0;
		public const int MmioDenyRead = 0x10;
		public const int MmioDenyWrite = 0x20;
		/// <summary>
		/// Combines the deny-read and deny-write sharing bits into 0x30.
		/// </summary>
		public const int MmioDenyReadWrite = MmioDenyRead | MmioDenyWrite;
		public const int MmioDenyNone = 0x40;
		/// <summary>
		/// Several of these flags share the value 0x10 (open, empty buffer, find chunk, raw), so
		/// which meaning applies depends on the function the flag is passed to.
		/// </summary>
		public const int MmioFhOpen = 0x10;
		public const int MmioEmptyBuffer = 0x10;
		public const int MmioFindChunk = 0x00000010;
		public const int MmioBufferedFlag = 0x0001 << 16;
		public const int MmioCompatFlag = 0x10 << 24;
		public const int MmioTempFile = 0x2 << 16;
		public const int MmioTruncateFlag = 0x1 << 24;
		public const int MmioWriteDataFlag = 0x4 << 16;
		public const int MmioRawFlag = 0x00000010;
		public const int MmioSearchFlag = 0x20;
		public const int MmioStreamFlag = 0x40;
		public const int MmioTypeFlag = 0x00000020;
		public const int MmioSeekFlag = 0x00000040;

		/// <summary>
		/// Native code keeps the installed callback pointer, so the delegate passed here has to
		/// stay referenced on the managed side for as long as it is installed.
		/// </summary>
		[System.Runtime.InteropServices.DllImport(WinmmLibrary, EntryPoint = "mmioInstallIOProc")]
		public static extern MMIOProc MmioInstallIOProc(uint fccIOProc, MMIOProc pIOProc, int dwFlags);

		/// <summary>
		/// Takes raw struct pointers, so callers need an unsafe context and a fixed or stack
		/// MMCKINFO.
		/// </summary>
		[System.Runtime.InteropServices.DllImport(WinmmLibrary, EntryPoint = "mmioAscend")]
		public static extern unsafe int MmioAscend(int hmmio, MMCKINFO* lpck, int wFlags);

		/// <summary>
		/// lpckParent may be a null pointer when no parent chunk is given.
		/// </summary>
		[System.Runtime.InteropServices.DllImport(WinmmLibrary, EntryPoint = "mmioDescend")]
		public static extern unsafe int MmioDescend(int hmmio, MMCKINFO* lpck, MMCKINFO* lpckParent, int wFlags);

		[System.Runtime.InteropServices.DllImport(WinmmLibrary, EntryPoint = "mmioOpen")]
		public static extern int MmioOpen(string szFilename, ref MMIOINFO lpmmioinfo, int dwOpenFlags);

		/// <summary>
		/// Reads up to cch bytes into unmanaged memory at pch and returns the number of bytes read,
		/// 0 at end of file or -1 on error.
		/// </summary>
		[System.Runtime.InteropServices.DllImport(WinmmLibrary, EntryPoint = "mmioRead")]
		public static extern int MmioRead2(int hmmio, System.IntPtr pch, int cch);

		[System.Runtime.InteropServices.DllImport(WinmmLibrary, EntryPoint = "mmioClose")]
		public static extern int MmioClose(int hmmio, uint wFlags);

		/// <summary>
		/// Packs a short string into a four-character code; with flags of 0 the case of the
		/// characters is left as given.
		/// </summary>
		[System.Runtime.InteropServices.DllImport(WinmmLibrary, EntryPoint = "mmioStringToFOURCC")]
		public static extern uint MmioStringToFourcc(string sz, uint wFlags);

		public delegate int MMIOProc(ref MMIOINFO lpmmioinfo, int uMsg, int lParam1, int lParam2);

		/// <summary>
		/// Chunk description filled by descend and read by ascend: ckid and fccType are
		/// four-character codes, cksize is the data size and dwDataOffset is the file offset of the
		/// chunk data.
		/// </summary>
		public struct MMCKINFO
		{
			public uint ckid;
			public int cksize;
			public uint fccType;
			public uint dwDataOffset;
			public uint dwFlags;
		}

		public struct MMIOINFO
		{
			public int dwFlags;
			public uint fccIOProc;
			public MMIOProc pIOProc;
			public uint wErrorRet;
			public int hTask;
			public int cchBuffer;
			public System.IntPtr pchBuffer;
			public System.IntPtr pchNext;
			public System.IntPtr pchEndRead;
			public System.IntPtr pchEndWrite;
			public int lBufOffset;
			public int lDiskOffset;
			/// <summary>
			/// The native struct holds exactly three info words, so this array must have three
			/// elements when the struct is marshaled.
			/// </summary>
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 3)]
			public uint[] adwInfo;
			public uint dwReserved1;
			public uint dwReserved2;
			public int hmmio;
		}

	}//class MmioApi
}//namespace MmioNative

namespace WaveOutMessages
{
	/// <summary>
	/// Creates a window whose handle can receive wave-out callback messages. Its window procedure
	/// raises Opened, Closed and BufferDone on the thread that pumps its messages.
	/// </summary>
	internal class WaveOutWindow : System.Windows.Forms.NativeWindow, System.IDisposable
	{
		private const int WOM_OPEN = 0x3BB;
		private const int WOM_CLOSE = 0x3BC;
		private const int WOM_DONE = 0x3BD;

		private System.EventHandler openedHandler;
		private System.EventHandler closedHandler;
		private Dalretro.Audio.AcmInterop.HeaderEventHandler bufferDoneHandler;

		internal WaveOutWindow()
		{
			System.Windows.Forms.CreateParams cp = new System.Windows.Forms.CreateParams();
			cp.Caption = string.Empty;
			CreateHandle(cp);
		}

		public event System.EventHandler Opened
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.openedHandler += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.openedHandler -= value;
			}
		}

		public event System.EventHandler Closed
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.closedHandler += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.closedHandler -= value;
			}
		}

		public event Dalretro.Audio.AcmInterop.HeaderEventHandler BufferDone
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				this.bufferDoneHandler += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				this.bufferDoneHandler -= value;
			}
		}

		protected virtual void OnOpen()
		{
			if (openedHandler != null) openedHandler(this, System.EventArgs.Empty);
		}

		protected virtual void OnClose()
		{
			if (closedHandler != null) closedHandler(this, System.EventArgs.Empty);
		}

		/// <summary>
		/// The header pointer identifies the buffer the device has finished playing, so a handler
		/// can release or refill it.
		/// </summary>
		protected virtual void OnDone(System.IntPtr header)
		{
			if (bufferDoneHandler != null) bufferDoneHandler(this, header);
		}

		protected override void WndProc(ref System.Windows.Forms.Message m)
		{
			switch (m.Msg)
			{
			case WOM_OPEN:
				OnOpen();
				break;
			case WOM_CLOSE:
				OnClose();
				break;
			case WOM_DONE:
				OnDone(m.LParam);
				break;
			}
			base.WndProc(ref m);
		}

		/// <summary>
		/// Destroys the native handle only if one exists, so once it has been destroyed a second
		/// call does nothing.
		/// </summary>
		public void Dispose()
		{
			if (Handle != System.IntPtr.Zero)
			{
				DestroyHandle();
			}
		}

	}//class WaveOutWindow
}//namespace WaveOutMessages
internal class StringDecoder
{
	public StringDecoder()
	{
	}

	/// <summary>
	/// Null and empty input are returned unchanged.
	/// </summary>
	internal static string Decode(string str)
	{
		if (str == null || str.Length == 0)
		{
			return str;
		}
		char[] chars = str.ToCharArray();
		for (int i = 0; i < chars.Length; i++)
		{
			// Each character is lowered by 5725 plus its index, so the shift grows along the
			// string: index 0 by 5725, index 2 by 5727. The char cast wraps the result modulo
			// 65536.
			chars[i] = (char)(chars[i] - (5725 + i));
		}
		return new string(chars);
	}
}

namespace Dalretro.Audio
{
	/// <summary>
	/// Wraps one ACM conversion stream with a single reusable source/destination buffer pair,
	/// described by streamHeader.
	/// </summary>
	[System.CLSCompliant(true)]
	public class AcmConverter
	{
		private System.IntPtr streamHandle = System.IntPtr.Zero;
		private Dalretro.Audio.AcmInterop.AcmStreamHeader streamHeader;
		/// <summary>
		/// -1 means no buffers yet, so the first ConvertData call always allocates, even for an
		/// empty array.
		/// </summary>
		private int bufferSize = -1;

		public AcmConverter(System.IntPtr oldFormat, System.IntPtr newFormat, bool fastConversion)
		{
			// Without fastConversion the stream is opened with the non-real-time flag.
			int flags = fastConversion ? 0 : AudioCompressionManager.ACM_STREAMOPENF_NONREALTIME;
			// acmStreamOpen writes the new handle into streamHandle through the ref argument; a
			// nonzero result throws with the open-failure message.
			Conversion.ConversionConstants.ThrowIfError(Dalretro.Audio.AcmInterop.acmStreamOpen(ref this.streamHandle, 0, oldFormat, newFormat, System.IntPtr.Zero, null, System.IntPtr.Zero, flags), Conversion.ConversionConstants.StreamOpenFailedMessage);
		}

		private void AllocateBuffers(int maxSourceSize)
		{
			int destSize = 0;
			// Flags of 0 ask for the destination size needed for maxSourceSize source bytes; the
			// return code is ignored, so destSize stays 0 if the query fails.
			Dalretro.Audio.AcmInterop.acmStreamSize(this.streamHandle, maxSourceSize, ref destSize, 0);
			System.IntPtr src = System.Runtime.InteropServices.Marshal.AllocHGlobal(maxSourceSize);
			// The new source block is allocated before the old pair is freed, and PrepareHeader
			// then installs it. Its own FreeBuffers call finds pbDst already zero and does
			// nothing.
			this.FreeBuffers();
			this.PrepareHeader(maxSourceSize, destSize, src);
		}

		private void FreeBuffers()
		{
			// Only pbDst is tested, but both blocks are freed together. Zeroing both pointers
			// keeps a later call from freeing them again.
			if (this.streamHeader.pbDst != System.IntPtr.Zero)
			{
				System.Runtime.InteropServices.Marshal.FreeHGlobal(this.streamHeader.pbSrc);
				this.streamHeader.pbSrc = System.IntPtr.Zero;
				System.Runtime.InteropServices.Marshal.FreeHGlobal(this.streamHeader.pbDst);
				this.streamHeader.pbDst = System.IntPtr.Zero;
			}
		}

		/// <summary>
		/// Converts one block with no stream-convert flags and returns the converted bytes as a new
		/// array; data must not be null.
		/// </summary>
		public byte[] Convert(byte[] data)
		{
			return this.ConvertData(data, 0);
		}

		private byte[] ConvertData(byte[] data, Dalretro.Audio.AcmInterop.AcmStreamConvertFlag flags)
		{
			// The buffers only grow. With inputs of 1500, 6000 and 3000 bytes: the first allocates
			// 4000, the second reallocates to 6000 and the third reuses the 6000-byte pair.
			if (data.Length > this.bufferSize)
			{
				this.bufferSize = ((data.Length < Conversion.ConversionConstants.DefaultBufferSize) ? Conversion.ConversionConstants.DefaultBufferSize : data.Length);
				this.AllocateBuffers(this.bufferSize);
			}
			System.Runtime.InteropServices.Marshal.Copy(data, 0, this.streamHeader.pbSrc, data.Length);
			// The header keeps the full prepared length until here; each call narrows it to the
			// bytes actually copied.
			this.streamHeader.cbSrcLength = data.Length;
			Conversion.ConversionConstants.ThrowIfError(Dalretro.Audio.AcmInterop.acmStreamConvert(this.streamHandle, ref this.streamHeader, (int)flags), StringDecoder.Decode(string.Empty));
			// A successful return code is not enough: the header must also carry the done status
			// bit, otherwise the conversion counts as failed.
			if ((this.streamHeader.fdwStatus & AudioCompressionManager.ACMSTREAMHEADER_STATUSF_DONE) != AudioCompressionManager.ACMSTREAMHEADER_STATUSF_DONE)
			{
				throw new AudioException(StringDecoder.Decode(string.Empty));
			}
			// Only the bytes the driver reports as used are copied out, so the result can be
			// shorter than the destination buffer.
			byte[] array = new byte[this.streamHeader.cbDstLengthUsed];
			System.Runtime.InteropServices.Marshal.Copy(this.streamHeader.pbDst, array, 0, this.streamHeader.cbDstLengthUsed);
			return array;
		}

		private void PrepareHeader(int SourceSize, int DestSize, System.IntPtr src)
		{
			this.FreeBuffers();
			// Resetting the header clears the status and used-length fields of the previous
			// preparation before the new one.
			this.streamHeader = default(Dalretro.Audio.AcmInterop.AcmStreamHeader);
			this.streamHeader.cbStruct = Conversion.ConversionConstants.AcmStreamHeaderSize;
			this.streamHeader.pbSrc = src;
			// The header is prepared with the full source capacity, and Close restores this value
			// before unpreparing.
			this.streamHeader.cbSrcLength = SourceSize;
			this.streamHeader.pbDst = System.Runtime.InteropServices.Marshal.AllocHGlobal(DestSize);
			this.streamHeader.cbDstLength = DestSize;
			// If preparing fails, the exception leaves both new blocks referenced by streamHeader,
			// so a later FreeBuffers or Close still frees them.
			Conversion.ConversionConstants.ThrowIfError(Dalretro.Audio.AcmInterop.acmStreamPrepareHeader(this.streamHandle, ref this.streamHeader, 0), StringDecoder.Decode(string.Empty));
		}

		public void Close()
		{
			// Unpreparing is tried only when buffers exist, and it happens before FreeBuffers
			// because the prepared header refers to that memory.
			if (this.streamHeader.pbDst != System.IntPtr.Zero)
			{
				this.streamHeader.cbSrcLength = this.bufferSize; // the length that was prepared
				Dalretro.Audio.AcmInterop.acmStreamUnprepareHeader(this.streamHandle, ref this.streamHeader, 0);
			}
			this.FreeBuffers();
			// The return codes of unprepare and close are ignored, so Close does not throw for
			// native failures.
			Dalretro.Audio.AcmInterop.acmStreamClose(this.streamHandle, 0);
		}

	}//class AcmConverter

}//namespace Dalretro.Audio
