namespace Dalretro.Audio
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Drawing;
	using System.IO;
	using System.Runtime.InteropServices;

	using Conversion;
	using TrialReminder;

	/// <summary>
	/// The audio compression manager component allows the use of installed 
	/// Audio Compression Manager (ACM) drivers on a computer.
	/// </summary>
	[ToolboxBitmap(typeof(AudioCompressionManager), "Bitmap.AudioCompressionManager.ico")]
	[Description("The audio compression manager adds system-level support for "
 + "the transparent run-time audio compression, decompression and waveform-audio "
 + "data format selection")]
	[CLSCompliant(true)]
	public class AudioCompressionManager : Component
	{
		#region Protected Members

		/// <summary>
		/// Called when an ACM driver has been enumerated.
		/// </summary>
		/// <param name="driverDetails">Properties of a given ACM driver.</param>
		///	<param name="proceed">Indicating whether to go on with enumerating drivers.</param>
		protected virtual void OnDriver(DriverDetails driverDetails, ref bool proceed)
		{
			if (Driver != null)
			{
				DriverEventArgs de = new DriverEventArgs(driverDetails, proceed);
				Driver(this, de);
				proceed = de.Proceed;
			}
		}

		/// <summary>
		/// Called when a format tag has been enumerated. 
		/// </summary>
		/// <param name="formatTagDetails">Details of an enumerated format tag.</param>
		/// <param name="proceed">Indicating whether to go on with enumerating.</param>
		protected virtual void OnFormatTag(FormatTagDetails formatTagDetails, 
			ref bool proceed)
		{
			if (FormatTag != null)
			{
				FormatTagEventArgs ftea = new FormatTagEventArgs(
					formatTagDetails, proceed);
				FormatTag(this, ftea);
				proceed = ftea.Proceed;
			}
		}

		/// <summary>
		/// Enumuration of formats has detected another format. 
		/// </summary>
		/// <param name="formatDetails">Details of an enumerated format.</param>
		/// <param name="proceed">Indicating whether to proceed with enumeration.</param>
		protected virtual void OnFormat(FormatDetails formatDetails, ref bool proceed)
		{
			if (Format != null)
			{
				FormatEventArgs fea = new FormatEventArgs(formatDetails, proceed);
				Format(this, fea);
				proceed = fea.Proceed;
			}
		}

		#endregion

		/// <summary>
		/// MP3 format. 
		/// </summary>
		public const short MpegLayer3FormatTag = 85;

		/// <summary>
		/// Pulse Code Modulation (PCM) format. 
		/// </summary>
		public const short PcmFormatTag = 1;

		/// <summary>
		/// A-Law format. 
		/// </summary>
		public const short ALawFormatTag = 6;

		/// <summary>
		/// Mu-Law format. 
		/// </summary>
		public const short MuLawFormatTag = 7;

		/// <summary>
		/// ADPCM format. 
		/// </summary>
		public const short AdpcmFormatTag = 2;

		/// <summary>
		/// GSM 06.10 format. 
		/// </summary>
		public const short Gsm610FormatTag = 49;

		/// <summary>
		/// IMA ADPCM format.
		/// </summary>
		public const short ImaAdpcmFormatTag = 17;

		internal const short WaveFormatExtensibleTag = -2;

		private const int ACM_FORMATENUMF_WFORMATTAG = 0x10000;
		private const int ACM_FORMATENUMF_NCHANNELS = 0x20000;
		private const int ACM_FORMATENUMF_NSAMPLESPERSEC = 0x40000;
		private const int ACM_FORMATENUMF_WBITSPERSAMPLE = 0x80000;
		private const int ACM_FORMATENUMF_CONVERT = 0x100000;
		private const int ACM_FORMATENUMF_INPUT = 0x800000;
		private const int ACM_FORMATSUGGESTF_WFORMATTAG = 0x10000;
		private const int ACM_FORMATSUGGESTF_NCHANNELS = 0x20000;
		internal const int ACM_STREAMOPENF_NONREALTIME = 4;
		private const int ACM_STREAMSIZEF_SOURCE = 0;
		private const int ACM_STREAMCONVERTF_BLOCKALIGN = 4;
		private const int ACM_STREAMCONVERTF_START = 0x10;
		private const int ACM_STREAMCONVERTF_END = 0x20;
		internal const int ACMSTREAMHEADER_STATUSF_DONE = 0x10000;
		private const int ACM_FORMATDETAILSF_FORMAT = 1;
		private const int ACM_FORMATTAGDETAILSF_FORMATTAG = 1;

		/// <summary>
		/// Command to start recording to file mywav.
		/// </summary>
		internal static string RecordCommand = "record mywav";

		/// <summary>
		/// Command to stop recording to file mywav.
		/// </summary>
		internal static string StopWavCommand = "stop mywav";

		/// <summary>
		/// Command to close mywav wave file.
		/// </summary>
		internal static string CloseWavCommand = "close mywav";
		internal static string WavStatusCommand = @"status mywav mode";

		internal static string PauseSongCommand = @"pause ";
		internal static string PlaySongCommand = @"play ";
		internal static string StopSongCommand = @"stop ";
		internal static string CloseSongCommand = @"close ";
		internal static string ResumeSongCommand = @"resume ";
		internal static string CloseAllCommand = @"close all";

		private AcmInterop.acmDriverEnumCallback acmDriverEnumCallbackProc;
		private AcmInterop.acmFormatEnumCallback acmFormatEnumCallbackProc;
		private AcmInterop.acmFormatTagEnumCallback acmFormatTagEnumCallbackProc;

		private static Hashtable mp3Formats = CreateHashtable();

		static AudioCompressionManager()
		{
			AboutForm.ShowReminder();
		}

		/// <summary> 
		/// enumerates the installed ACM drivers. 
		/// </summary>
		public void EnumDrivers()
		{
			acmDriverEnumCallbackProc = new AcmInterop.acmDriverEnumCallback(DriverFound);
			AcmInterop.acmDriverEnum(acmDriverEnumCallbackProc, IntPtr.Zero, 0);
		}

		/// <summary> 
		/// enumerates the available formats with the given format tag using a driver.
		/// </summary>
		/// <param name="formatTag">The format tag.</param>
		/// <param name="driver">A driver id or 0 for system wide enumeration.</param>
		/// <example>Shows how to use this method.
		/// <code>
		/// AudioCompressionManager acm = new AudioCompressionManager();
		/// // Start listening to events.
		/// acm.Format +=	new AudioCompressionManager.FormatEventHandler(OnFormat);
		/// acm.EnumFormats(AudioCompressionManager.PcmFormatTag, 0);
		/// </code>
		/// </example>
		public void EnumFormats(int formatTag, int driver)
		{
			acmFormatEnumCallbackProc = new AcmInterop.acmFormatEnumCallback(FormatFound);
			int sizeOfFormatEx = ConversionConstants.InitialSize;
			AcmInterop.AcmFormatDetails format = new AcmInterop.AcmFormatDetails();
			IntPtr ptrWaveFormatEx = Marshal.AllocHGlobal(sizeOfFormatEx);
			AcmInterop.WaveFormatEx wfex = new AcmInterop.WaveFormatEx();
			wfex.wFormatTag = (short)formatTag;
			format.cbStruct = ConversionConstants.AcmFormatDetailsSize;

			Marshal.StructureToPtr(wfex, ptrWaveFormatEx, true);
			format.pwfx = ptrWaveFormatEx;
			format.cbwfx = sizeOfFormatEx;
			format.dwFormatTag = formatTag;

			AcmInterop.acmFormatEnum(driver, ref format, acmFormatEnumCallbackProc, 
				IntPtr.Zero, ACM_FORMATENUMF_WFORMATTAG);
			Marshal.FreeHGlobal(ptrWaveFormatEx);
		}

		/// <summary> 
		/// enumerates the available formats with the given format tag.
		/// </summary>
		/// <param name="formatTag">The format tag.</param>
		public void EnumFormats(int formatTag)
		{
			EnumFormats(formatTag, 0);
		}
		
		/// <summary>
		/// Driver found by enumerating acm drivers.
		/// </summary>
		private bool DriverFound(int hadid, IntPtr dwInstance, int fdwSupport)
		{
			DriverDetails dd = GetDriverDetails(hadid);
			bool proceed = true;
			OnDriver(dd, ref proceed);
			return proceed;
		}
		
		/// <summary>
		/// When an ACM driver has been enumerated.
		/// </summary>
		public event DriverEventHandler Driver;

		/// <summary>
		/// When a format tag has been enumerated.
		/// </summary>
		public event FormatTagEventHandler FormatTag;

		/// <summary>
		/// A format was found when enumerating formats.
		/// </summary>
		/// <param name="hadid">The driver id.</param>
		/// <param name="format">Format details.</param>
		/// <param name="dwInstance">Not used. Zero.</param>
		/// <param name="fdwSupport">Not used. Zero.</param>
		private bool FormatFound(int hadid, ref AcmInterop.AcmFormatDetails format, 
			IntPtr dwInstance, int fdwSupport)
		{
			IntPtr wfx = Marshal.AllocHGlobal(ConversionConstants.InitialSize);
			AcmInterop.CopyMemory(wfx, format.pwfx, ConversionConstants.InitialSize);
			format.pwfx = wfx;

			bool proceed = true;
			OnFormat(format.GetFormatDetails(hadid), ref proceed);
			return proceed;
		}

		/// <summary> 
		/// A format has been found when enumerating formats. 
		/// </summary>
		public event FormatEventHandler Format;

		#region Enumeration of available formats

		/// <summary>
		/// A format tag was found when enumerating format tags.
		/// </summary>
		/// <param name="hadid">The driver id.</param>
		/// <param name="paftd">Format tag details.</param>
		/// <param name="dwInstance">Not used. Zero.</param>
		/// <param name="fdwSupport">Not used. Zero.</param>
		private bool FormatTagFound(int hadid, ref AcmInterop.AcmFormatTagDetails paftd, 
			IntPtr dwInstance, int fdwSupport)
		{
			bool proceed = true;

			int wFormatTag = paftd.dwFormatTag;

			if (paftd.cStandardFormats > 0)
			{
				switch (wFormatTag)
				{
					case 34:
					case 66:
					case 304:
					case 352:
					case 353:

					break;

					default:

					OnFormatTag(paftd.GetFormatTagDetails(hadid), ref proceed); 
					break;
				}
			}

			return proceed;
		}

		/// <summary> 
		/// Asks the component to enumerate the compressor and decompressor format tags supported
		/// by the driver.
		/// </summary>
		/// <param name="driver">A driver id or 0 for system wide enumeration.</param>
		public void EnumFormatTags(int driver)
		{
			acmFormatTagEnumCallbackProc = new AcmInterop.acmFormatTagEnumCallback(FormatTagFound);
			AcmInterop.AcmFormatTagDetails format = new AcmInterop.AcmFormatTagDetails();
			format.cbStruct = ConversionConstants.AcmFormatTagDetailsSize;
			AcmInterop.acmFormatTagEnum(driver, ref format, acmFormatTagEnumCallbackProc, 
				IntPtr.Zero, 0);
		}

		/// <summary> 
		/// Asks the component to enumerate the compressor and decompressor format tags supported
		/// by the driver.
		/// </summary>
		public void EnumFormatTags()
		{
			EnumFormatTags(0);
		}

		#endregion


		#region Choose ACM Formats

		/// <summary>
		/// Displays a dialog box from which the user can select an ACM format. 
		/// No buffer size conversion is performed.
		/// The new format may or may not be compatible with some old format.
		/// </summary>
		/// <param name="owner">The owner window of the dialog or System.IntPtr.Zero.</param>
		/// <param name="oldFormat">Native pointer to a WaveFormat (and subsequent) data structures.</param>
		/// <returns>Result indicating the user selection.</returns>
		public static FormatChooseResult ChooseCompatibleFormat(IntPtr owner, IntPtr oldFormat)
		{
			return ChooseCompatibleFormat(owner, oldFormat, null);
		}

		/// <summary>
		/// Displays a dialog box from which the user can select an ACM format.
		/// No buffer size conversion is performed. 
		/// The new format may or may not be compatible with some old format.
		/// </summary>
		/// <param name="owner">The owner window of the dialog or System.IntPtr.Zero.</param>
		/// <param name="oldFormat">Native pointer to a WaveFormat (and subsequent) data structures.</param>
		/// <param name="title">The title of the dialog box.</param>
		/// <returns>Result indicating the user selection.</returns>
		public static FormatChooseResult ChooseCompatibleFormat(IntPtr owner, IntPtr oldFormat, string title)
		{
			int sizeofFormat = ConversionConstants.InitialSize;

			AcmInterop.AcmFormatChoose fc = new AcmInterop.AcmFormatChoose();
			fc.cbStruct = ConversionConstants.AcmFormatChooseSize;
			fc.pwfx = Marshal.AllocHGlobal(sizeofFormat);
			fc.cbwfx = sizeofFormat;
			fc.hwndOwner = owner;
			fc.fdwEnum = oldFormat == IntPtr.Zero ? ACM_FORMATENUMF_INPUT : ACM_FORMATENUMF_CONVERT;
			fc.pwfxEnum = oldFormat;
			fc.pszTitle = title;
			int result = AcmInterop.acmFormatChoose(ref fc);
			if (result != 0)
				Marshal.FreeHGlobal(fc.pwfx);
			string name = result == 0 ? fc.szFormatTag : "";
			string details = result == 0 ? fc.szFormat : "";
			IntPtr format = result == 0 ? fc.pwfx : IntPtr.Zero; 
			return new FormatChooseResult(result, format, name, details);
		}

		#endregion

		private static byte [] ConvertSamplesToPcmData(ref IntPtr format, byte[] buffer, out WaveFormat fmt)
		{
			IntPtr pcmFormat = GetCompatibleFormat(format, PcmFormatTag);
			fmt = GetWaveFormat(pcmFormat);
			byte [] newBuffer = Convert(format, pcmFormat, buffer, true);
			format = pcmFormat;
			return newBuffer;
		}

		internal static short[] LoadWaveData(IntPtr format, byte[] data, int length)
		{
			if (data.Length == 0)
				return new short[0];

			WaveFormat wfx = GetWaveFormat(format);
			int newSamplesPerSec = wfx.nSamplesPerSec * (length * 2 * wfx.nChannels) / data.Length;

			IntPtr pcmFormat = GetPcmFormat(1, 16, newSamplesPerSec);
			byte [] pcmData = Convert(format, pcmFormat, data, true);
			return LoadWaveData(pcmData);
		}

		/// <summary>
		/// Returns an array of int values that is a summ of all channels.
		/// </summary>
		public static short[] RecalculateData(IntPtr format, byte[] data, int length)
		{
			if (data.Length == 0)
				return new short[0];

			WaveFormat wfx = GetWaveFormat(format);

			byte[] pcmData;
			if (wfx.wFormatTag == PcmFormatTag ||
				wfx.wFormatTag == WaveFormatExtensibleTag)
				pcmData = data;
			else
				pcmData = ConvertSamplesToPcmData(format, data, out wfx);

			if (length == -1)
				length = pcmData.Length / (wfx.nBlockAlign / wfx.nChannels);

			short[] pcmResult = new short[length];

			if (wfx.wFormatTag == WaveFormatExtensibleTag)
			{ 
				AcmInterop.WaveFormatExtensible extWaveFormatEx = (AcmInterop.WaveFormatExtensible)Marshal.PtrToStructure(
						format, typeof(AcmInterop.WaveFormatExtensible));

				if (extWaveFormatEx.SubFormat == AcmInterop.WaveFormatExtensible.KSDATAFORMAT_SUBTYPE_IEEE_FLOAT)
				{
					float amplification = 32767;
					int len = pcmData.Length / 4;
					float[] fFloatData = new float[len];
					Buffer.BlockCopy(pcmData, 0, fFloatData, 0, pcmData.Length);
					short[] mnDecoded = new short[len];
					for(int i = 0; i < len; i++) 
						mnDecoded[i] = (short)(amplification * fFloatData[i]);

					int step = mnDecoded.Length / (pcmResult.Length * 2);
					step = step == 0 ? 1 : step;
					for (int i = 0; i < pcmResult.Length; i ++)
						pcmResult[i] = GetSumValue(mnDecoded, step, i);
				}
				else
				{
					int blockAlign = extWaveFormatEx.nBlockAlign / extWaveFormatEx.nChannels; 
					int bytesPerSample = blockAlign - 2;

					int len = pcmData.Length / blockAlign;
					byte[] bytesSingleChannled = new byte[len];

					for (int i = 0; i < len; i ++) // get samples for the left channel
					{
						int k = (i % 2 == 0) ? ((i * blockAlign / 2) + bytesPerSample) : ((i * blockAlign / 2) + 1);
						bytesSingleChannled[i] = pcmData[k];
					}
					short[] mnDecoded = LoadWaveData(bytesSingleChannled);
					int step = bytesSingleChannled.Length / (pcmResult.Length * 2);
					step = step == 0 ? 1 : step;
					for (int i = 0; i < pcmResult.Length; i ++)
						pcmResult[i] = GetSumValue(mnDecoded, step, i);
				}
			}
			else if (wfx.wBitsPerSample == 8) // 8 bit
			{
				int step = pcmData.Length / length;
				step = step == 0 ? 1 : step;
				for (int i = 0; i < pcmResult.Length; i ++)
					pcmResult[i] = (short)(GetSumValue(pcmData, step, i) * 256);
			}
			else // Hight quality
			{
				short[] mnDecoded = LoadWaveData(pcmData);
				int step = pcmData.Length / (pcmResult.Length * 2);
				step = step == 0 ? 1 : step;

				for (int i = 0; i < pcmResult.Length; i ++)
					pcmResult[i] = GetSumValue(mnDecoded, step, i);
			}
			return pcmResult;
		}

		/// <summary>
		/// Gets a pointer to the best compatible format of the given format.
		/// </summary>
		/// <param name="format">Pointer to WaveFormat (and rest of) structure.</param>
		/// <param name="formatTag">Format of the compatible format.</param>
		/// <returns>Pointer to WaveFormat (and rest of) structure.</returns>
		public static IntPtr GetCompatibleFormat(IntPtr format, short formatTag)
		{
			int sizeofFormat = ConversionConstants.InitialSize;
			IntPtr ptrPcmFormat = Marshal.AllocHGlobal(sizeofFormat);
			Marshal.WriteInt16(ptrPcmFormat, 0, formatTag);
			int err = AcmInterop.acmFormatSuggest(IntPtr.Zero, format, ptrPcmFormat,
				sizeofFormat, ACM_FORMATSUGGESTF_WFORMATTAG);
			if (err != 0)
				Marshal.FreeHGlobal(ptrPcmFormat);
			ConversionConstants.ThrowIfError(err, "The format is not supported.");
			return ptrPcmFormat;
		}

		private static IntPtr GetFormatWithNewChannels(IntPtr format, short channels)
		{
			int sizeofFormat = ConversionConstants.InitialSize;
			IntPtr pcmFormat = Marshal.AllocHGlobal(sizeofFormat);
			Marshal.WriteInt16(pcmFormat, 2, channels);
			int err = AcmInterop.acmFormatSuggest(IntPtr.Zero, format, pcmFormat,
				sizeofFormat, ACM_FORMATSUGGESTF_NCHANNELS);
			if (err != 0)
				Marshal.FreeHGlobal(pcmFormat);
			ConversionConstants.ThrowIfError(err, "The number of channels is not supported.");
			return pcmFormat;
		}

		/// <summary>
		/// Collects all compatible formats for this WaveFormat.
		/// </summary>
		/// <param name="waveFormat">The format, actually only:<p>wFormatTag, nChannels, nSamplesPerSec, 
		/// wBitsPerSample</p> are used.
		/// Use 0 for any value.</param>
		public static FormatDetails[] GetFormatList(WaveFormat waveFormat)
		{
			AcmInterop._acmFormatEnumCallback formatEnum = new AcmInterop._acmFormatEnumCallback(CompatibleFormatsEnum);
			AcmInterop.AcmFormatDetails format = new AcmInterop.AcmFormatDetails();
			IntPtr ptrWaveFormatEx = Marshal.AllocHGlobal(ConversionConstants.InitialSize);
			AcmInterop.WaveFormatEx wfex = (AcmInterop.WaveFormatEx)Marshal.PtrToStructure(ptrWaveFormatEx, ConversionConstants.WaveFormatExType);
			wfex.wFormatTag = waveFormat.wFormatTag;
			wfex.nChannels = waveFormat.nChannels;
			wfex.nSamplesPerSec = waveFormat.nSamplesPerSec;
			wfex.wBitsPerSample = waveFormat.wBitsPerSample;
			
			format.cbStruct = ConversionConstants.AcmFormatDetailsSize;
			Marshal.StructureToPtr(wfex, ptrWaveFormatEx, true);
			format.pwfx = ptrWaveFormatEx;
			format.cbwfx = ConversionConstants.InitialSize;
			format.dwFormatTag = waveFormat.wFormatTag;

			ArrayList list = new ArrayList();
			GCHandle hdl = GCHandle.Alloc(list);

			int flags = (waveFormat.wFormatTag == 0 ? 0 : ACM_FORMATENUMF_WFORMATTAG) 
				| (waveFormat.nChannels == 0 ? 0 : ACM_FORMATENUMF_NCHANNELS)
				| (waveFormat.nSamplesPerSec == 0 ? 0 : ACM_FORMATENUMF_NSAMPLESPERSEC)
				| (waveFormat.wBitsPerSample == 0 ? 0 : ACM_FORMATENUMF_WBITSPERSAMPLE);
			AcmInterop.acmFormatEnum(0, ref format, formatEnum, hdl, flags);
			hdl.Free();
			Marshal.FreeHGlobal(ptrWaveFormatEx);
			list.Sort();
			return (FormatDetails[])list.ToArray(ConversionConstants.FormatDetailsType);
		}

		/// <summary>
		/// Gets a format (native pointer) with given number of channels, bits per sample and sample rate.
		/// </summary>
		/// <param name="channels">1 - mono, 2 - stereo.</param>
		/// <param name="bitsPerSample">Bits per sample, for example 16.</param>
		/// <param name="samplesPerSec">Sample rate, for example 22050.</param>
		public static IntPtr GetPcmFormat(short channels, short bitsPerSample, int samplesPerSec)
		{
			if (channels <= 2 && bitsPerSample <= 16)
				return CreatePcmFormat(channels, bitsPerSample, samplesPerSec);
			else
				return CreateExtensibleFormat(channels, bitsPerSample, samplesPerSec, true);
		}

		/// <summary>
		/// Gets a 32-bit floating point format (native pointer) with given number of channels and sample rate.
		/// </summary>
		/// <param name="channels">1 - mono, 2 - stereo.</param>
		/// <param name="samplesPerSec">Sample rate, for example 44100 (CD Audio).</param>
		public static IntPtr GetFloat32Format(short channels, int samplesPerSec)
		{
			return CreateExtensibleFormat(channels, 32, samplesPerSec, false);
		}

		private static IntPtr CreateExtensibleFormat(short channels, short bitsPerSample, int samplesPerSec, bool isPcm)
		{
			AcmInterop.WaveFormatExtensible wePcmWaveFormat = new AcmInterop.WaveFormatExtensible(channels, bitsPerSample, samplesPerSec, isPcm);

			int sizeofFormat = Marshal.SizeOf(wePcmWaveFormat);
			IntPtr ptrPcmFormat = Marshal.AllocHGlobal(sizeofFormat);
			Marshal.StructureToPtr(wePcmWaveFormat, ptrPcmFormat, true);
			return ptrPcmFormat;
		}

		/// <summary>
		/// Gets a PCM format (native pointer) with given number of channels, bits per sample and sample rate.
		/// </summary>
		/// <param name="channels">1 - mono, 2 - stereo.</param>
		/// <param name="bitsPerSample">Bits per sample, for example 16.</param>
		/// <param name="samplesPerSec">Sample rate, for example 44100.</param>
		private static IntPtr CreatePcmFormat(short channels, short bitsPerSample, int samplesPerSec)
		{
			WaveFormat wePcmWaveFormat = new WaveFormat();
			wePcmWaveFormat.nChannels = channels;
			wePcmWaveFormat.wBitsPerSample = bitsPerSample;
			wePcmWaveFormat.wFormatTag = PcmFormatTag;
			wePcmWaveFormat.nSamplesPerSec = samplesPerSec;
			int sizeofFormat = Marshal.SizeOf(typeof(WaveFormat));
			wePcmWaveFormat.nBlockAlign = (short)(wePcmWaveFormat.nChannels * wePcmWaveFormat.wBitsPerSample / 8);
			wePcmWaveFormat.nAvgBytesPerSec = wePcmWaveFormat.nBlockAlign * wePcmWaveFormat.nSamplesPerSec;
			IntPtr ptrPcmFormat = Marshal.AllocHGlobal(sizeofFormat);
			Marshal.StructureToPtr(wePcmWaveFormat, ptrPcmFormat, true);
			return ptrPcmFormat;
		}

		private static Hashtable CreateHashtable()
		{
			// channels, kbps, samples per second, flags, block size, frames per block, codec delay
			int[,] formats =
			{
				{ 1, 8, 8000, 2, 72, 1, 1393 },
				{ 1, 16, 8000, 2, 144, 1, 1393 },
				{ 2, 18, 8000, 2, 648, 4, 1393 },
				{ 2, 20, 8000, 2, 360, 2, 1393 },
				{ 2, 24, 8000, 2, 216, 1, 1393 },
				{ 2, 32, 8000, 2, 288, 1, 1393 },
				{ 1, 8, 11025, 2, 52, 1, 1393 },
				{ 1, 16, 11025, 2, 104, 1, 1393 },
				{ 1, 18, 11025, 2, 468, 4, 1393 },
				{ 1, 20, 11025, 2, 260, 2, 1393 },
				{ 2, 18, 11025, 2, 468, 4, 1393 },
				{ 2, 20, 11025, 2, 260, 2, 1393 },
				{ 2, 24, 11025, 2, 156, 1, 1393 },
				{ 2, 32, 11025, 2, 208, 1, 1393 },
				{ 1, 8, 12000, 2, 48, 1, 1393 },
				{ 1, 16, 12000, 2, 96, 1, 1393 },
				{ 1, 18, 12000, 2, 432, 4, 1393 },
				{ 1, 20, 12000, 2, 240, 2, 1393 },
				{ 2, 18, 12000, 2, 432, 4, 1393 },
				{ 2, 20, 12000, 2, 240, 2, 1393 },
				{ 2, 24, 12000, 2, 144, 1, 1393 },
				{ 2, 32, 12000, 2, 192, 1, 1393 },
				{ 1, 16, 16000, 2, 72, 1, 1393 },
				{ 1, 18, 16000, 2, 324, 4, 1393 },
				{ 1, 20, 16000, 2, 180, 2, 1393 },
				{ 1, 24, 16000, 2, 108, 1, 1393 },
				{ 1, 32, 16000, 2, 144, 1, 1393 },
				{ 2, 32, 16000, 2, 144, 1, 1393 },
				{ 2, 40, 16000, 2, 180, 1, 1393 },
				{ 2, 48, 16000, 2, 216, 1, 1393 },
				{ 2, 56, 16000, 2, 252, 1, 1393 },
				{ 1, 24, 22050, 2, 78, 1, 1393 },
				{ 1, 32, 22050, 2, 104, 1, 1393 },
				{ 2, 40, 22050, 2, 130, 1, 1393 },
				{ 2, 48, 22050, 2, 156, 1, 1393 },
				{ 2, 56, 22050, 2, 182, 1, 1393 },
				{ 1, 24, 24000, 2, 72, 1, 1393 },
				{ 1, 32, 24000, 2, 96, 1, 1393 },
				{ 2, 40, 24000, 2, 120, 1, 1393 },
				{ 2, 48, 24000, 2, 144, 1, 1393 },
				{ 2, 56, 24000, 2, 168, 1, 1393 },

				{ 1, 24, 8000, 2, 216, 1, 0 },
				{ 1, 32, 8000, 2, 288, 1, 0 },
				{ 1, 40, 8000, 2, 360, 1, 0 },
				{ 1, 48, 8000, 2, 432, 1, 0 },
				{ 1, 56, 8000, 2, 504, 1, 0 },
				{ 1, 64, 8000, 2, 576, 1, 0 },
				{ 1, 80, 8000, 2, 720, 1, 0 },
				{ 1, 88, 8000, 2, 792, 1, 0 },
				{ 1, 94, 8000, 2, 846, 1, 0 },
				{ 1, 96, 8000, 2, 864, 1, 0 },
				{ 1, 100, 8000, 2, 900, 1, 0 },
				{ 1, 106, 8000, 2, 954, 1, 0 },
				{ 1, 112, 8000, 2, 1008, 1, 0 },
				{ 1, 118, 8000, 2, 1062, 1, 0 },
				{ 1, 124, 8000, 2, 1116, 1, 0 },
				{ 1, 128, 8000, 2, 1152, 1, 0 },
				{ 1, 130, 8000, 2, 1170, 1, 0 },
				{ 1, 136, 8000, 2, 1224, 1, 0 },
				{ 1, 142, 8000, 2, 1278, 1, 0 },
				{ 1, 144, 8000, 2, 1296, 1, 0 },
				{ 1, 148, 8000, 2, 1332, 1, 0 },
				{ 1, 154, 8000, 2, 1386, 1, 0 },
				{ 1, 160, 8000, 2, 1440, 1, 0 },
				{ 2, 40, 8000, 2, 360, 1, 0 },
				{ 2, 48, 8000, 2, 432, 1, 0 },
				{ 2, 56, 8000, 2, 504, 1, 0 },
				{ 2, 64, 8000, 2, 576, 1, 0 },
				{ 2, 80, 8000, 2, 720, 1, 0 },
				{ 2, 88, 8000, 2, 792, 1, 0 },
				{ 2, 94, 8000, 2, 846, 1, 0 },
				{ 2, 96, 8000, 2, 864, 1, 0 },
				{ 2, 100, 8000, 2, 900, 1, 0 },
				{ 2, 106, 8000, 2, 954, 1, 0 },
				{ 2, 112, 8000, 2, 1008, 1, 0 },
				{ 2, 118, 8000, 2, 1062, 1, 0 },
				{ 2, 124, 8000, 2, 1116, 1, 0 },
				{ 2, 128, 8000, 2, 1152, 1, 0 },
				{ 2, 130, 8000, 2, 1170, 1, 0 },
				{ 2, 136, 8000, 2, 1224, 1, 0 },
				{ 2, 142, 8000, 2, 1278, 1, 0 },
				{ 2, 144, 8000, 2, 1296, 1, 0 },
				{ 2, 148, 8000, 2, 1332, 1, 0 },
				{ 2, 154, 8000, 2, 1386, 1, 0 },
				{ 2, 160, 8000, 2, 1440, 1, 0 },

				{ 1, 24, 11025, 2, 156, 1, 0 },
				{ 1, 32, 11025, 2, 208, 1, 0 },
				{ 1, 40, 11025, 2, 261, 1, 0 },
				{ 1, 48, 11025, 2, 313, 1, 0 },
				{ 1, 56, 11025, 2, 365, 1, 0 },
				{ 1, 64, 11025, 2, 417, 1, 0 },
				{ 1, 80, 11025, 2, 522, 1, 0 },
				{ 1, 88, 11025, 2, 574, 1, 0 },
				{ 1, 94, 11025, 2, 613, 1, 0 },
				{ 1, 96, 11025, 2, 626, 1, 0 },
				{ 1, 100, 11025, 2, 653, 1, 0 },
				{ 1, 106, 11025, 2, 692, 1, 0 },
				{ 1, 112, 11025, 2, 731, 1, 0 },
				{ 1, 118, 11025, 2, 770, 1, 0 },
				{ 1, 124, 11025, 2, 809, 1, 0 },
				{ 1, 128, 11025, 2, 835, 1, 0 },
				{ 1, 130, 11025, 2, 848, 1, 0 },
				{ 1, 136, 11025, 2, 888, 1, 0 },
				{ 1, 142, 11025, 2, 927, 1, 0 },
				{ 1, 144, 11025, 2, 940, 1, 0 },
				{ 1, 148, 11025, 2, 966, 1, 0 },
				{ 1, 154, 11025, 2, 1005, 1, 0 },
				{ 1, 160, 11025, 2, 1044, 1, 0 },
				{ 2, 40, 11025, 2, 261, 1, 0 },
				{ 2, 48, 11025, 2, 313, 1, 0 },
				{ 2, 56, 11025, 2, 365, 1, 0 },
				{ 2, 64, 11025, 2, 417, 1, 0 },
				{ 2, 80, 11025, 2, 522, 1, 0 },
				{ 2, 88, 11025, 2, 574, 1, 0 },
				{ 2, 94, 11025, 2, 613, 1, 0 },
				{ 2, 96, 11025, 2, 626, 1, 0 },
				{ 2, 100, 11025, 2, 653, 1, 0 },
				{ 2, 106, 11025, 2, 692, 1, 0 },
				{ 2, 112, 11025, 2, 731, 1, 0 },
				{ 2, 118, 11025, 2, 770, 1, 0 },
				{ 2, 124, 11025, 2, 809, 1, 0 },
				{ 2, 128, 11025, 2, 835, 1, 0 },
				{ 2, 130, 11025, 2, 848, 1, 0 },
				{ 2, 136, 11025, 2, 888, 1, 0 },
				{ 2, 142, 11025, 2, 927, 1, 0 },
				{ 2, 144, 11025, 2, 940, 1, 0 },
				{ 2, 148, 11025, 2, 966, 1, 0 },
				{ 2, 154, 11025, 2, 1005, 1, 0 },
				{ 2, 160, 11025, 2, 1044, 1, 0 },

				{ 1, 24, 12000, 2, 144, 1, 0 },
				{ 1, 32, 12000, 2, 192, 1, 0 },
				{ 1, 40, 12000, 2, 240, 1, 0 },
				{ 1, 48, 12000, 2, 288, 1, 0 },
				{ 1, 56, 12000, 2, 336, 1, 0 },
				{ 1, 64, 12000, 2, 384, 1, 0 },
				{ 1, 80, 12000, 2, 480, 1, 0 },
				{ 1, 88, 12000, 2, 528, 1, 0 },
				{ 1, 94, 12000, 2, 564, 1, 0 },
				{ 1, 96, 12000, 2, 576, 1, 0 },
				{ 1, 100, 12000, 2, 600, 1, 0 },
				{ 1, 106, 12000, 2, 636, 1, 0 },
				{ 1, 112, 12000, 2, 672, 1, 0 },
				{ 1, 118, 12000, 2, 708, 1, 0 },
				{ 1, 124, 12000, 2, 744, 1, 0 },
				{ 1, 128, 12000, 2, 768, 1, 0 },
				{ 1, 130, 12000, 2, 780, 1, 0 },
				{ 1, 136, 12000, 2, 816, 1, 0 },
				{ 1, 142, 12000, 2, 852, 1, 0 },
				{ 1, 144, 12000, 2, 864, 1, 0 },
				{ 1, 148, 12000, 2, 888, 1, 0 },
				{ 1, 154, 12000, 2, 924, 1, 0 },
				{ 1, 160, 12000, 2, 960, 1, 0 },
				{ 2, 40, 12000, 2, 240, 1, 0 },
				{ 2, 48, 12000, 2, 288, 1, 0 },
				{ 2, 56, 12000, 2, 336, 1, 0 },
				{ 2, 64, 12000, 2, 384, 1, 0 },
				{ 2, 80, 12000, 2, 480, 1, 0 },
				{ 2, 88, 12000, 2, 528, 1, 0 },
				{ 2, 94, 12000, 2, 564, 1, 0 },
				{ 2, 96, 12000, 2, 576, 1, 0 },
				{ 2, 100, 12000, 2, 600, 1, 0 },
				{ 2, 106, 12000, 2, 636, 1, 0 },
				{ 2, 112, 12000, 2, 672, 1, 0 },
				{ 2, 118, 12000, 2, 708, 1, 0 },
				{ 2, 124, 12000, 2, 744, 1, 0 },
				{ 2, 128, 12000, 2, 768, 1, 0 },
				{ 2, 130, 12000, 2, 780, 1, 0 },
				{ 2, 136, 12000, 2, 816, 1, 0 },
				{ 2, 142, 12000, 2, 852, 1, 0 },
				{ 2, 144, 12000, 2, 864, 1, 0 },
				{ 2, 148, 12000, 2, 888, 1, 0 },
				{ 2, 154, 12000, 2, 924, 1, 0 },
				{ 2, 160, 12000, 2, 960, 1, 0 },

				{ 1, 40, 16000, 2, 180, 1, 0 },
				{ 1, 48, 16000, 2, 216, 1, 0 },
				{ 1, 56, 16000, 2, 252, 1, 0 },
				{ 1, 64, 16000, 2, 288, 1, 0 },
				{ 1, 80, 16000, 2, 360, 1, 0 },
				{ 1, 88, 16000, 2, 396, 1, 0 },
				{ 1, 94, 16000, 2, 423, 1, 0 },
				{ 1, 96, 16000, 2, 432, 1, 0 },
				{ 1, 100, 16000, 2, 450, 1, 0 },
				{ 1, 106, 16000, 2, 477, 1, 0 },
				{ 1, 112, 16000, 2, 504, 1, 0 },
				{ 1, 118, 16000, 2, 531, 1, 0 },
				{ 1, 124, 16000, 2, 558, 1, 0 },
				{ 1, 128, 16000, 2, 576, 1, 0 },
				{ 1, 130, 16000, 2, 585, 1, 0 },
				{ 1, 136, 16000, 2, 612, 1, 0 },
				{ 1, 142, 16000, 2, 639, 1, 0 },
				{ 1, 144, 16000, 2, 648, 1, 0 },
				{ 1, 148, 16000, 2, 666, 1, 0 },
				{ 1, 154, 16000, 2, 693, 1, 0 },
				{ 1, 160, 16000, 2, 720, 1, 0 },
				{ 2, 64, 16000, 2, 288, 1, 0 },
				{ 2, 80, 16000, 2, 360, 1, 0 },
				{ 2, 88, 16000, 2, 396, 1, 0 },
				{ 2, 94, 16000, 2, 423, 1, 0 },
				{ 2, 96, 16000, 2, 432, 1, 0 },
				{ 2, 100, 16000, 2, 450, 1, 0 },
				{ 2, 106, 16000, 2, 477, 1, 0 },
				{ 2, 112, 16000, 2, 504, 1, 0 },
				{ 2, 118, 16000, 2, 531, 1, 0 },
				{ 2, 124, 16000, 2, 558, 1, 0 },
				{ 2, 128, 16000, 2, 576, 1, 0 },
				{ 2, 130, 16000, 2, 585, 1, 0 },
				{ 2, 136, 16000, 2, 612, 1, 0 },
				{ 2, 142, 16000, 2, 639, 1, 0 },
				{ 2, 144, 16000, 2, 648, 1, 0 },
				{ 2, 148, 16000, 2, 666, 1, 0 },
				{ 2, 154, 16000, 2, 693, 1, 0 },
				{ 2, 160, 16000, 2, 720, 1, 0 },

				{ 1, 40, 22050, 2, 130, 1, 0 },
				{ 1, 48, 22050, 2, 156, 1, 0 },
				{ 1, 56, 22050, 2, 182, 1, 0 },
				{ 1, 64, 22050, 2, 208, 1, 0 },
				{ 1, 80, 22050, 2, 261, 1, 0 },
				{ 1, 88, 22050, 2, 287, 1, 0 },
				{ 1, 94, 22050, 2, 306, 1, 0 },
				{ 1, 96, 22050, 2, 313, 1, 0 },
				{ 1, 100, 22050, 2, 326, 1, 0 },
				{ 1, 106, 22050, 2, 346, 1, 0 },
				{ 1, 112, 22050, 2, 365, 1, 0 },
				{ 1, 118, 22050, 2, 385, 1, 0 },
				{ 1, 124, 22050, 2, 404, 1, 0 },
				{ 1, 128, 22050, 2, 417, 1, 0 },
				{ 1, 130, 22050, 2, 424, 1, 0 },
				{ 1, 136, 22050, 2, 444, 1, 0 },
				{ 1, 142, 22050, 2, 463, 1, 0 },
				{ 1, 144, 22050, 2, 470, 1, 0 },
				{ 1, 148, 22050, 2, 483, 1, 0 },
				{ 1, 154, 22050, 2, 502, 1, 0 },
				{ 1, 160, 22050, 2, 522, 1, 0 },
				{ 2, 64, 22050, 2, 208, 1, 0 },
				{ 2, 80, 22050, 2, 261, 1, 0 },
				{ 2, 88, 22050, 2, 287, 1, 0 },
				{ 2, 94, 22050, 2, 306, 1, 0 },
				{ 2, 96, 22050, 2, 313, 1, 0 },
				{ 2, 100, 22050, 2, 326, 1, 0 },
				{ 2, 106, 22050, 2, 346, 1, 0 },
				{ 2, 112, 22050, 2, 365, 1, 0 },
				{ 2, 118, 22050, 2, 385, 1, 0 },
				{ 2, 124, 22050, 2, 404, 1, 0 },
				{ 2, 128, 22050, 2, 417, 1, 0 },
				{ 2, 130, 22050, 2, 424, 1, 0 },
				{ 2, 136, 22050, 2, 444, 1, 0 },
				{ 2, 142, 22050, 2, 463, 1, 0 },
				{ 2, 144, 22050, 2, 470, 1, 0 },
				{ 2, 148, 22050, 2, 483, 1, 0 },
				{ 2, 154, 22050, 2, 502, 1, 0 },
				{ 2, 160, 22050, 2, 522, 1, 0 },

				{ 1, 40, 24000, 2, 120, 1, 0 },
				{ 1, 48, 24000, 2, 144, 1, 0 },
				{ 1, 56, 24000, 2, 168, 1, 0 },
				{ 1, 64, 24000, 2, 192, 1, 0 },
				{ 1, 80, 24000, 2, 240, 1, 0 },
				{ 1, 88, 24000, 2, 264, 1, 0 },
				{ 1, 94, 24000, 2, 282, 1, 0 },
				{ 1, 96, 24000, 2, 288, 1, 0 },
				{ 1, 100, 24000, 2, 300, 1, 0 },
				{ 1, 106, 24000, 2, 318, 1, 0 },
				{ 1, 112, 24000, 2, 336, 1, 0 },
				{ 1, 118, 24000, 2, 354, 1, 0 },
				{ 1, 124, 24000, 2, 372, 1, 0 },
				{ 1, 128, 24000, 2, 384, 1, 0 },
				{ 1, 130, 24000, 2, 390, 1, 0 },
				{ 1, 136, 24000, 2, 408, 1, 0 },
				{ 1, 142, 24000, 2, 426, 1, 0 },
				{ 1, 144, 24000, 2, 432, 1, 0 },
				{ 1, 148, 24000, 2, 444, 1, 0 },
				{ 1, 154, 24000, 2, 462, 1, 0 },
				{ 1, 160, 24000, 2, 480, 1, 0 },
				{ 2, 64, 24000, 2, 192, 1, 0 },
				{ 2, 80, 24000, 2, 240, 1, 0 },
				{ 2, 88, 24000, 2, 264, 1, 0 },
				{ 2, 94, 24000, 2, 282, 1, 0 },
				{ 2, 96, 24000, 2, 288, 1, 0 },
				{ 2, 100, 24000, 2, 300, 1, 0 },
				{ 2, 106, 24000, 2, 318, 1, 0 },
				{ 2, 112, 24000, 2, 336, 1, 0 },
				{ 2, 118, 24000, 2, 354, 1, 0 },
				{ 2, 124, 24000, 2, 372, 1, 0 },
				{ 2, 128, 24000, 2, 384, 1, 0 },
				{ 2, 130, 24000, 2, 390, 1, 0 },
				{ 2, 136, 24000, 2, 408, 1, 0 },
				{ 2, 142, 24000, 2, 426, 1, 0 },
				{ 2, 144, 24000, 2, 432, 1, 0 },
				{ 2, 148, 24000, 2, 444, 1, 0 },
				{ 2, 154, 24000, 2, 462, 1, 0 },
				{ 2, 160, 24000, 2, 480, 1, 0 },

				{ 1, 48, 32000, 4, 216, 1, 0 },
				{ 1, 56, 32000, 4, 252, 1, 0 },
				{ 1, 64, 32000, 4, 288, 1, 0 },
				{ 1, 80, 32000, 4, 360, 1, 0 },
				{ 1, 88, 32000, 2, 396, 1, 0 },
				{ 1, 94, 32000, 2, 423, 1, 0 },
				{ 1, 96, 32000, 4, 432, 1, 0 },
				{ 1, 100, 32000, 2, 450, 1, 0 },
				{ 1, 106, 32000, 2, 477, 1, 0 },
				{ 1, 112, 32000, 4, 504, 1, 0 },
				{ 1, 118, 32000, 2, 531, 1, 0 },
				{ 1, 124, 32000, 2, 558, 1, 0 },
				{ 1, 128, 32000, 4, 576, 1, 0 },
				{ 1, 130, 32000, 2, 585, 1, 0 },
				{ 1, 136, 32000, 2, 612, 1, 0 },
				{ 1, 142, 32000, 2, 639, 1, 0 },
				{ 1, 148, 32000, 2, 666, 1, 0 },
				{ 1, 154, 32000, 2, 693, 1, 0 },
				{ 1, 160, 32000, 4, 720, 1, 0 },
				{ 1, 192, 32000, 4, 864, 1, 0 },
				{ 1, 224, 32000, 4, 1008, 1, 0 },
				{ 1, 256, 32000, 4, 1152, 1, 0 },
				{ 1, 320, 32000, 4, 1440, 1, 0 },
				{ 2, 88, 32000, 2, 396, 1, 0 },
				{ 2, 94, 32000, 2, 423, 1, 0 },
				{ 2, 96, 32000, 4, 432, 1, 0 },
				{ 2, 100, 32000, 2, 450, 1, 0 },
				{ 2, 106, 32000, 2, 477, 1, 0 },
				{ 2, 112, 32000, 2, 504, 1, 0 },
				{ 2, 118, 32000, 2, 531, 1, 0 },
				{ 2, 124, 32000, 2, 558, 1, 0 },
				{ 2, 128, 32000, 4, 576, 1, 0 },
				{ 2, 130, 32000, 2, 585, 1, 0 },
				{ 2, 136, 32000, 2, 612, 1, 0 },
				{ 2, 142, 32000, 2, 639, 1, 0 },
				{ 2, 148, 32000, 2, 666, 1, 0 },
				{ 2, 154, 32000, 2, 693, 1, 0 },
				{ 2, 160, 32000, 2, 720, 1, 0 },
				{ 2, 192, 32000, 4, 864, 1, 0 },
				{ 2, 224, 32000, 4, 1008, 1, 0 },
				{ 2, 256, 32000, 4, 1152, 1, 0 },
				{ 2, 320, 32000, 4, 1440, 1, 0 },

				{ 1, 64, 44100, 4, 208, 1, 0 },
				{ 1, 80, 44100, 4, 261, 1, 0 },
				{ 1, 88, 44100, 2, 287, 1, 0 },
				{ 1, 94, 44100, 2, 306, 1, 0 },
				{ 1, 96, 44100, 4, 313, 1, 0 },
				{ 1, 100, 44100, 2, 326, 1, 0 },
				{ 1, 106, 44100, 2, 346, 1, 0 },
				{ 1, 112, 44100, 2, 365, 1, 0 },
				{ 1, 118, 44100, 2, 385, 1, 0 },
				{ 1, 124, 44100, 2, 404, 1, 0 },
				{ 1, 128, 44100, 4, 417, 1, 0 },
				{ 1, 130, 44100, 2, 424, 1, 0 },
				{ 1, 136, 44100, 2, 444, 1, 0 },
				{ 1, 142, 44100, 2, 463, 1, 0 },
				{ 1, 148, 44100, 2, 483, 1, 0 },
				{ 1, 154, 44100, 2, 502, 1, 0 },
				{ 1, 160, 44100, 2, 522, 1, 0 },
				{ 1, 192, 44100, 4, 626, 1, 0 },
				{ 1, 224, 44100, 4, 731, 1, 0 },
				{ 1, 256, 44100, 4, 835, 1, 0 },
				{ 1, 320, 44100, 4, 1044, 1, 0 },
				{ 2, 118, 44100, 2, 385, 1, 0 },
				{ 2, 124, 44100, 2, 404, 1, 0 },
				{ 2, 128, 44100, 4, 417, 1, 0 },
				{ 2, 130, 44100, 2, 424, 1, 0 },
				{ 2, 136, 44100, 2, 444, 1, 0 },
				{ 2, 142, 44100, 2, 463, 1, 0 },
				{ 2, 148, 44100, 2, 483, 1, 0 },
				{ 2, 154, 44100, 2, 502, 1, 0 },
				{ 2, 160, 44100, 4, 522, 1, 0 },
				{ 2, 192, 44100, 4, 626, 1, 0 },
				{ 2, 224, 44100, 4, 731, 1, 0 },
				{ 2, 256, 44100, 4, 835, 1, 0 },
				{ 2, 320, 44100, 4, 1044, 1, 0 },

				{ 1, 64, 48000, 4, 192, 1, 0 },
				{ 1, 80, 48000, 4, 240, 1, 0 },
				{ 1, 88, 48000, 2, 264, 1, 0 },
				{ 1, 94, 48000, 2, 282, 1, 0 },
				{ 1, 96, 48000, 4, 288, 1, 0 },
				{ 1, 100, 48000, 2, 300, 1, 0 },
				{ 1, 106, 48000, 2, 318, 1, 0 },
				{ 1, 112, 48000, 2, 336, 1, 0 },
				{ 1, 118, 48000, 2, 354, 1, 0 },
				{ 1, 124, 48000, 2, 372, 1, 0 },
				{ 1, 128, 48000, 4, 384, 1, 0 },
				{ 1, 130, 48000, 2, 390, 1, 0 },
				{ 1, 136, 48000, 2, 408, 1, 0 },
				{ 1, 142, 48000, 2, 426, 1, 0 },
				{ 1, 148, 48000, 2, 444, 1, 0 },
				{ 1, 154, 48000, 2, 462, 1, 0 },
				{ 1, 160, 48000, 2, 480, 1, 0 },
				{ 1, 192, 48000, 4, 576, 1, 0 },
				{ 1, 224, 48000, 4, 672, 1, 0 },
				{ 1, 256, 48000, 4, 768, 1, 0 },
				{ 1, 320, 48000, 4, 960, 1, 0 },
				{ 2, 128, 48000, 4, 384, 1, 0 },
				{ 2, 130, 48000, 2, 390, 1, 0 },
				{ 2, 136, 48000, 2, 408, 1, 0 },
				{ 2, 142, 48000, 2, 426, 1, 0 },
				{ 2, 148, 48000, 2, 444, 1, 0 },
				{ 2, 154, 48000, 2, 462, 1, 0 },
				{ 2, 160, 48000, 4, 480, 1, 0 },
				{ 2, 192, 48000, 4, 576, 1, 0 },
				{ 2, 224, 48000, 4, 672, 1, 0 },
				{ 2, 256, 48000, 4, 768, 1, 0 },
				{ 2, 320, 48000, 4, 960, 1, 0 },
			};

			Hashtable hash = new Hashtable();
			for (int i = 0; i < formats.GetLength(0); i++)
			{
				short channels = (short)formats[i, 0];
				short kbps = (short)formats[i, 1];
				int samplesPerSec = formats[i, 2];
				hash[CreateMp3WaveFormat(channels, kbps, samplesPerSec)] = CreateMp3FormatBytes(channels, kbps, samplesPerSec,
					formats[i, 3], formats[i, 4], formats[i, 5], formats[i, 6]);
			}

			return hash;
		}

		private static byte[] CreateMp3FormatBytes(short channels, short kbps, int samplesPerSec,
			int flags, int blockSize, int framesPerBlock, int codecDelay)
		{
			byte[] format = new byte[30];
			WriteLittleEndian(format, 0, MpegLayer3FormatTag, 2);	// wFormatTag
			WriteLittleEndian(format, 2, channels, 2);				// nChannels
			WriteLittleEndian(format, 4, samplesPerSec, 4);			// nSamplesPerSec
			WriteLittleEndian(format, 8, 125 * kbps, 4);			// nAvgBytesPerSec
			WriteLittleEndian(format, 12, 1, 2);					// nBlockAlign
			WriteLittleEndian(format, 14, 0, 2);					// wBitsPerSample
			WriteLittleEndian(format, 16, 12, 2);					// cbSize
			WriteLittleEndian(format, 18, 1, 2);					// wID
			WriteLittleEndian(format, 20, flags, 4);				// fdwFlags
			WriteLittleEndian(format, 24, blockSize, 2);			// nBlockSize
			WriteLittleEndian(format, 26, framesPerBlock, 2);		// nFramesPerBlock
			WriteLittleEndian(format, 28, codecDelay, 2);			// nCodecDelay
			return format;
		}

		private static void WriteLittleEndian(byte[] buffer, int offset, int value, int size)
		{
			for (int i = 0; i < size; i++)
				buffer[offset + i] = (byte)(value >> (8 * i));
		}

		private static WaveFormat CreateMp3WaveFormat(short channels, short kbps, int samplesPerSec)
		{
			WaveFormat wfx = new WaveFormat();
			wfx.nAvgBytesPerSec = 125 * kbps;
			wfx.nChannels = channels;
			wfx.nSamplesPerSec = samplesPerSec;
			wfx.wFormatTag = MpegLayer3FormatTag;
			return wfx;
		}

		/// <summary>
		/// Gets a specific MP3 format with given channels, bits per sample and sample rate.
		/// </summary>
		/// <param name="channels">1 - mono, 2 - stereo.</param>
		/// <param name="kbps">Bit rate in kilobits per second, for example 32.</param>
		/// <param name="samplesPerSec">Sample rate, for example 44100.</param>
		public static IntPtr GetMp3Format(short channels, short kbps, int samplesPerSec)
		{
			WaveFormat wfx = CreateMp3WaveFormat(channels, kbps, samplesPerSec);
			byte[] format = (byte[])mp3Formats[wfx];
			return format == null ? IntPtr.Zero : CreateFormat(format); 
		}

		/// <summary>
		/// Converts an audio stream from one format to another.
		/// </summary>
		/// <param name="wr">Audio stream to be converted.</param>
		/// <param name="ww">Valid format.</param>
		/// <param name="fastConversion">Uses hardware resources that improve the speed of this 
		/// conversion if set to true.</param>
		public static void Convert(WaveReader wr, WaveWriter ww, bool fastConversion)
		{
			IntPtr oldFormat = wr.ReadFormat();
			byte[] data = wr.ReadData();
			IntPtr newFormat = ww.GetFormat();
			byte[] result = Convert(oldFormat, newFormat, data, fastConversion);
			ww.WriteData(result);
		}

		/// <summary>
		/// Converts an array of bytes from one format to another.
		/// </summary>
		/// <param name="oldFormat">Original format (pointer to a WaveFormat or subsequent data 
		/// structure).
		/// </param>
		/// <param name="newFormat">New format (pointer to a WaveFormat or subsequent data 
		/// structure).</param>
		/// <param name="data">Valid format.</param>
		/// <param name="fastConversion">Uses hardware resources that improve the speed of this 
		/// conversion if set to true.</param>
		public static byte[] Convert(IntPtr oldFormat, IntPtr newFormat, byte[] data, bool fastConversion)
		{
			IntPtr hAcmStream = IntPtr.Zero;
			int flags = fastConversion ? 0 : ACM_STREAMOPENF_NONREALTIME;
			ConversionConstants.ThrowIfError(AcmInterop.acmStreamOpen(ref hAcmStream, 0, oldFormat, newFormat, IntPtr.Zero,
				null, IntPtr.Zero, flags), "The conversion stream can not be opened.");
			AcmInterop.AcmStreamHeader hAcmStreamHeader = new AcmInterop.AcmStreamHeader();
			
			GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned); // prevent the source buffer from the garbage collector

			try
			{
				hAcmStreamHeader.cbStruct = ConversionConstants.AcmStreamHeaderSize;
				int cbSrcLength = data.Length;
				int cbDstLength = 0;

				AcmInterop.acmStreamSize(hAcmStream, cbSrcLength, ref cbDstLength, ACM_STREAMSIZEF_SOURCE);

				hAcmStreamHeader.pbSrc = handle.AddrOfPinnedObject();

				IntPtr pbDst = Marshal.AllocHGlobal(cbDstLength);
				
				hAcmStreamHeader.pbDst = pbDst;
				hAcmStreamHeader.cbSrcLength = cbSrcLength;
				hAcmStreamHeader.cbDstLength = cbDstLength;
				ConversionConstants.ThrowIfError(AcmInterop.acmStreamPrepareHeader(hAcmStream, ref hAcmStreamHeader, 0),
					"The conversion header can not be prepared.");
                
				int convertFlags = ACM_STREAMCONVERTF_BLOCKALIGN | ACM_STREAMCONVERTF_START | ACM_STREAMCONVERTF_END;
                
				ConversionConstants.ThrowIfError(AcmInterop.acmStreamConvert(hAcmStream, ref hAcmStreamHeader, convertFlags),
					"The data can not be converted.");

				bool isDone = (hAcmStreamHeader.fdwStatus & ACMSTREAMHEADER_STATUSF_DONE) == ACMSTREAMHEADER_STATUSF_DONE;
				if (!isDone)
				{
					throw new AudioException("The data is not converted.");
				} 
				byte[] output = new byte[hAcmStreamHeader.cbDstLengthUsed];
				Marshal.Copy(hAcmStreamHeader.pbDst, output, 0, hAcmStreamHeader.cbDstLengthUsed);
				return output;
			}
			finally
			{
				AcmInterop.acmStreamUnprepareHeader(hAcmStream, ref hAcmStreamHeader, 0);
				handle.Free();
                
				if (hAcmStreamHeader.pbDst != IntPtr.Zero)
					Marshal.FreeHGlobal(hAcmStreamHeader.pbDst);

				AcmInterop.acmStreamClose(hAcmStream, 0);
			}
		}

		internal static int GetConvertedLength(IntPtr oldFormat, IntPtr newFormat, int len, bool fastConversion)
		{
			IntPtr hAcmStream = IntPtr.Zero;
			int flags = fastConversion ? 0 : ACM_STREAMOPENF_NONREALTIME;
			ConversionConstants.ThrowIfError(AcmInterop.acmStreamOpen(ref hAcmStream, 0, oldFormat, newFormat, IntPtr.Zero,
				null, IntPtr.Zero, flags), "The conversion stream can not be opened.");
			try
			{
				int cbSrcLength = len;
				int cbDstLength = 0;
				AcmInterop.acmStreamSize(hAcmStream, cbSrcLength, ref cbDstLength, ACM_STREAMSIZEF_SOURCE);
				return cbDstLength;
			}
			finally
			{
				AcmInterop.acmStreamClose(hAcmStream, 0);
			}
		}
		private static byte[] ConvertSamplesToPcmData(IntPtr format, byte[] buffer, out WaveFormat fmt)
		{
			IntPtr pcmFormat = GetCompatibleFormat(format, PcmFormatTag);
			fmt = GetWaveFormat(pcmFormat);

			return Convert(format, pcmFormat, buffer, true);
		}

		private static byte GetSumValue(byte[] data, int step, int ndx)
		{
			int sum = 0;
			int dataLen = data.Length;

			for (int i = 0; i < step; i ++)
			{
				int k = step * ndx + i;

				sum += k >= dataLen ? 0 : data[k] - 128;
			}

			return (byte)(sum / step);
		}
		private static short[] LoadWaveData(byte[] buffer)
		{
			short[] data = new short[buffer.Length / 2];
			Buffer.BlockCopy(buffer, 0, data, 0, data.Length * 2);
			return data;
		}
		private static short GetSumValue(short[] data, int step, int ndx)
		{
			int sum = 0;
			int dataLen = data.Length;
			for (int i = 0; i < step; i ++)
			{
				int k = step * ndx + i;
				sum += k >= dataLen ? 0 : data[k];
			}

			return (short)(sum / step);
		}

		/// <summary>
		/// Gets a wave format of the buffer with audio samples. You can get this very useful structure from
		/// an audio file with using the WaveReader.ReadFormat() call.
		/// </summary>
		public static WaveFormat GetWaveFormat(IntPtr format)
		{
			WaveFormat wfx = new WaveFormat();
			wfx.wFormatTag = Marshal.ReadInt16(format, 0);
			wfx.nChannels = Marshal.ReadInt16(format, 2);
			wfx.nSamplesPerSec = Marshal.ReadInt32(format, 4);
			wfx.nAvgBytesPerSec = Marshal.ReadInt32(format, 8);
			wfx.nBlockAlign = Marshal.ReadInt16(format, 12);
			wfx.wBitsPerSample = Marshal.ReadInt16(format, 14);
			return wfx;
		}

		private static void ConvertSamplesToPcmArray(ref IntPtr format, ref byte[] data, ref WaveFormat wf)
		{
			IntPtr pcmFormat = GetCompatibleFormat(format, PcmFormatTag);
			byte[] pcmData = Convert(format, pcmFormat, data, false);
			wf = GetWaveFormat(pcmFormat);
			format = pcmFormat;
			data = pcmData;
		}

		/// <summary>
		/// Changes the speed of an audio file. The speed of the sampling rate changes against 
		/// the speed of play back.
		/// Thus the samples per second is doubled if speed is up 2 times.
		/// </summary>
		/// <param name="persent">Must be greater than 0.</param>
		public static void ChangeSpeed(string inFile, string outFile, int persent)
		{
			using (Stream inStream = File.OpenRead(inFile), outStream = File.Create(outFile))
				ChangeSpeed(inStream, outStream, persent);
		}

		/// <summary>
		/// Changes the speed of an audio stream. The speed of the sampling rate changes against
		/// the speed of play back. Thus the samples per second is doubled if speed is up 2 times. 
		/// </summary>
		/// <param name="persent">Must be greater than 0.</param>
		public static void ChangeSpeed(Stream inStream, Stream outStream, int persent)
		{
			WaveReader wfr = new WaveReader(inStream);
			IntPtr format = wfr.ReadFormat();
			byte[] data = wfr.ReadData();
			wfr.Close();
			WaveWriter theWaveWriter = new WaveWriter(outStream, FormatBytes(format));
			byte[] pcmReady = ChangeSpeed(format, data, persent);
			theWaveWriter.WriteData(pcmReady);
			theWaveWriter.Close();
		}

		/// <summary>
		/// Changes the speed of an audio byte array. The speed of the sampling rate changes against
		/// the speed of play back. Thus the samples per second is doubled if speed is up 2 times. 
		/// </summary>
		/// <param name="format">The format as an WaveFormat with all successor fields in memory.</param>
		/// <param name="data">The samples.</param>
		/// <param name="persent">Must be greater than 0.</param>
		/// <returns>Samples with new speed.</returns>
		public static byte[] ChangeSpeed(IntPtr format, byte[] data, int persent)
		{
			IntPtr ptrWF = format;
			if (persent < 1)
			{
				throw new ArgumentOutOfRangeException("persent");
			}

			WaveFormat wfx = GetWaveFormat(ptrWF);
			WaveFormat wfx1 = wfx;

			if (wfx.wFormatTag != PcmFormatTag)
				ConvertSamplesToPcmArray(ref ptrWF, ref data, ref wfx);

			int newSamplesPerSec = wfx.nSamplesPerSec * persent / 100;

			IntPtr pcmFormat = GetPcmFormat(wfx.nChannels, wfx.wBitsPerSample, newSamplesPerSec);
			byte[] pcmResult = Convert(pcmFormat, ptrWF, data, false);
			if (!wfx1.Equals(wfx))
				pcmResult = Convert(ptrWF, format, pcmResult, false);
			return pcmResult;
		}

		private static byte[] IncreaseVolume16Bit(byte[] data, int percent)
		{
			int len = data.Length / 2;
			short[] samples = new short[len]; 

			Buffer.BlockCopy(data, 0, samples, 0, data.Length);

			for (int i = 0; i < len; i ++)
			{
				int n =samples[i] * percent / 100;
				samples[i] = n > 32767 ? (short)32767 : ( n < -32768 ? (short)-32768 : (short)n);
			}
			Buffer.BlockCopy(samples, 0, data, 0, data.Length);
			return data;
		}

		private static byte[] IncreaseVolume8Bit(byte[] data, int percent)
		{
			int dataLen =data.Length;

			for (int i = 0; i < dataLen; i ++)
			{
				int n =(data[i] - 128) * percent / 100 + 128;
				data[i] = n > 255 ? (byte)255 : ( n < 0 ? (byte)0 : (byte)n);
			}

			return data;
		}

		/// <summary>
		/// Gets the volume (the maximum amplitude) in a given wave sample stream (range from 0..32767).
		/// </summary>
		private static short GetVolume(IntPtr format, byte[] data)
		{
			IntPtr ptrWF = format;
			WaveFormat wfx = GetWaveFormat(ptrWF);

			if (wfx.wFormatTag != PcmFormatTag)
				ConvertSamplesToPcmArray(ref ptrWF, ref data, ref wfx);
			else if (wfx.wBitsPerSample == 8)
			{
				IntPtr pcmFormat = GetPcmFormat(wfx.nChannels, 16, wfx.nSamplesPerSec);
				data = Convert(format, pcmFormat, data, false);
			}

			// Bits per sample = 16, samples per second don't matter here.
			return GetSamplesMaximum(data);
		}

		/// <summary>
		/// Gets maximum value of WAVE format PCM sample stream. Gets a value from 0..32767. Based on 16-bit samples
		/// of both channels.
		/// </summary>
		private static short GetSamplesMaximum(byte[] data)
		{
			int samplesCount = data.Length >> 1;
			short maxValue = 0;

			for (int i = 0; i < samplesCount; i++)
			{
				maxValue = Math.Max(maxValue, (short)(data[2 * i + 1] << 8 | data[2 * i]));
			}
			return maxValue;
		}

		/// <summary>
		/// Changes the volume of an audio byte array.
		/// </summary>
		/// <param name="format">The format as an WaveFormat with all successor fields in memory.</param>
		/// <param name="data">The samples.</param>
		/// <param name="persent">The new volume in percent of the current one. Can not be less than zero.</param>
		/// <returns>Samples with new volume.</returns>
		public static byte[] ChangeVolume(IntPtr format, byte[] data, int persent)
		{
			IntPtr ptrWF = format;
			if (persent < 0)
			{
				throw new ArgumentOutOfRangeException("persent");
			}

			WaveFormat wfx = GetWaveFormat(ptrWF);
			WaveFormat wfx1 = wfx;

			if (wfx.wFormatTag != PcmFormatTag)
				ConvertSamplesToPcmArray(ref ptrWF, ref data, ref wfx);

			byte[] pcmResult = wfx.wBitsPerSample == 8 ? IncreaseVolume8Bit(data, persent) : IncreaseVolume16Bit(data, persent);
			if (!wfx1.Equals(wfx))
				pcmResult = Convert(ptrWF, format, pcmResult, false);
			return pcmResult;
		}

		/// <summary>
		/// Arrays of samples are copied from the given wave data back to a new array, starting at skipSeconds to
		/// readSeconds. That means if you skip 30 seconds then 30 seconds are missing in the result array.
		/// </summary>
		/// <param name="skipSeconds">The seconds that are omitted at the beginning</param>
		/// <param name="readSeconds">The seconds from starting point. can be int.MaxValue to read till the end of the file</param>
		public static void Copy(string inFile, string outFile, int skipSeconds, int readSeconds)
		{
			using (Stream inStream = File.OpenRead(inFile), outStream = File.Create(outFile))
				Copy(inStream, outStream, skipSeconds, readSeconds);
		}

		/// <summary>
		/// Arrays of samples are copied from the given wave data back to a new array, starting at skipSeconds to
		/// readSeconds. That means if you skip 30 seconds then 30 seconds are missing in the result array.
		/// </summary>
		/// <param name="skipSeconds">The seconds that are omitted at the beginning</param>
		/// <param name="readSeconds">The seconds from starting point. can be int.MaxValue to read till the end of the file</param>
		public static void Copy(Stream inStream, Stream outStream, int skipSeconds, int readSeconds)
		{
			if (skipSeconds < 0)
			{
				throw new ArgumentOutOfRangeException("skipSeconds");
			}
			if (readSeconds < 1)
			{
				throw new ArgumentOutOfRangeException("readSeconds");
			}
			WaveReader wfr = new WaveReader(inStream);
			IntPtr format = wfr.ReadFormat();
			byte[] pcmReady = wfr.ReadData(skipSeconds, readSeconds);
			wfr.Close();
			WaveWriter theWaveWriter = new WaveWriter(outStream, FormatBytes(format));
			theWaveWriter.WriteData(pcmReady);
			theWaveWriter.Close();
		}

		/// <summary>
		/// Arrays of samples are copied from the given wave data back to a new array, starting at skipSeconds to
		/// readSeconds. That means if you skip 30 seconds then 30 seconds are missing in the result array.
		/// Returns null if the data is shorter than the requested section.
		/// </summary>
		/// <param name="skipSeconds">The seconds that are omitted at the beginning</param>
		/// <param name="readSeconds">The seconds from starting point.</param>
		public static byte[] Copy(IntPtr format, byte[] data, int skipSeconds, int readSeconds)
		{
			WaveFormat wfx = GetWaveFormat(format);
			
			int skippedBytes = SecondsToBytes(wfx, skipSeconds);
			int resultBytes = SecondsToBytes(wfx, readSeconds);

			if (data.Length >= skippedBytes + resultBytes)
			{
				byte[] pcmReady = new byte[resultBytes];
				Buffer.BlockCopy(data, skippedBytes, pcmReady, 0, resultBytes);
				return pcmReady;
			}
			else
				return null;
		}

		internal static int DataSizeToMilliseconds(WaveFormat wf, int dataSize)
		{
			long s = dataSize * 1000L;
			s /= wf.nAvgBytesPerSec;
			return (int)s;
		}

		/// <summary>
		/// Mixes a piece of pcm data into the data at the given sample offsets. Both must have the given format.
		/// </summary>
		/// <param name="offsetSamples">The offsets in samples from the beginning of the data.</param>
		public static byte[] MixMany(IntPtr format, byte[] data, byte[] dataPiece, params int[] offsetSamples)
		{
			if (offsetSamples.Length == 0)
			{
				throw new ArgumentOutOfRangeException("offsetSamples");
			}
			int dataLen = dataPiece.Length;
			WaveFormat wf = AudioCompressionManager.GetWaveFormat(format);

			for (int i = 0; i < offsetSamples.Length; i ++)
			{
				int offsetBytes = offsetSamples[i] * wf.nBlockAlign;
				byte[] currentChunk = new byte[dataLen];
				Buffer.BlockCopy(data, offsetBytes, currentChunk, 0, dataLen);
				byte[] changedChunk = Mix(format, currentChunk, dataPiece);
				Buffer.BlockCopy(changedChunk, 0, data, offsetBytes, dataLen);
			}

			return data;
		}

		/// <summary>
		/// Mixes wave files with equal format into one wave file.
		/// </summary>
		public static void Mix(string outFile, params string[] inFiles)
		{
			int streamCount = inFiles.Length;

			if (streamCount == 0)
			{
				throw new ArgumentOutOfRangeException("streams");
			}

			Stream[] inStreams = new Stream[streamCount];

			try
			{
				for (int i = 0; i < streamCount; i ++)
				{
					inStreams[i] = File.OpenRead(inFiles[i]);
				}
				Mix(File.Create(outFile), inStreams);
			}
			finally
			{
				CloseAll(inStreams);
			}
		}

		/// <summary>
		/// Mixes wave streams with equal format into one wave stream.
		/// </summary>
		public static void Mix(Stream outStream, params Stream[] inStreams)
		{
			int streamCount = inStreams.Length;

			if (streamCount == 0)
			{
				throw new ArgumentOutOfRangeException("streams");
			}

			byte[][] data = new byte[streamCount][];

			IntPtr format = IntPtr.Zero;

			for (int i = 0; i < streamCount; i ++)
			    
				using (WaveReader wfr = new WaveReader(inStreams[i]))
				{
					if (i == 0)
						format = wfr.ReadFormat();
					byte[] dataOne = wfr.ReadData();
					data[i] = dataOne;
				}

			byte[] toWrite = Mix(format, data);

			using (WaveWriter ww = new WaveWriter(outStream, FormatBytes(format)))
				ww.WriteData(toWrite);
		}

		/// <summary>
		/// Mixes audio data with equal format. Returns the new mixed data in the same format.
		/// Only corresponding elements of the arrays are mixed.
		/// </summary>
		public static byte[] Mix(IntPtr format, params byte[][] data)
		{
			if (data.Length == 0)
			{
				throw new ArgumentOutOfRangeException("data");
			}

			WaveFormat oldFormat = AudioCompressionManager.GetWaveFormat(format);

			bool mustConvert = oldFormat.wFormatTag != PcmFormatTag;
			IntPtr pcmFormat = mustConvert ? GetCompatibleFormat(format, PcmFormatTag) : format;

			int lenData = data.Length;
			byte[][] newData = new byte[lenData][];

			for (int i = 0; i < lenData; i ++)
				newData[i] = !mustConvert ? data[i] : Convert(format, pcmFormat, data[i], false);

			WaveFormat newFormat = AudioCompressionManager.GetWaveFormat(pcmFormat);
			byte[] result = MixBuffers(newFormat.wBitsPerSample == 8, newData);

			return !oldFormat.Equals(newFormat) ? Convert(pcmFormat, format, result, false) : result;
		}

		internal static int SecondsToBytes(WaveFormat wf, int seconds)
		{
			if (seconds <= 0)
				return 0;

			long dataByteCount = wf.nAvgBytesPerSec * (long)seconds;
			dataByteCount /= wf.nBlockAlign;
			dataByteCount *= wf.nBlockAlign;
			return (int)dataByteCount;
		}

		/// <summary>
		/// Gets bytes according to some duration in milliseconds (need for waveform audio format)
		/// </summary>
		/// <returns>byte size</returns>
		public static int Milliseconds2Bytes(IntPtr format, int milliseconds)
		{
			if (milliseconds <= 0)
				return 0;

			WaveFormat wfx = GetWaveFormat(format);

			long dataByteCount = (long)wfx.nAvgBytesPerSec * milliseconds;
			dataByteCount /= 1000;
			dataByteCount /= wfx.nBlockAlign;
			dataByteCount *= wfx.nBlockAlign;
			return (int)dataByteCount;
		}

		/// <summary>
		/// Inserts samples after a given position in a wave file.
		/// </summary>
		/// <param name="fromSeconds">The seconds that are untouched.</param>
		/// <param name="insertData">The data that are inserted.</param>
		public static void Insert(Stream inStream, Stream outStream, int fromSeconds, byte[] insertData)
		{
			if (fromSeconds < 0)
			{
				throw new ArgumentOutOfRangeException("fromSeconds");
			}
			if (insertData == null)
			{
				throw new ArgumentNullException("insertData");
			}
			WaveReader wfr = new WaveReader(inStream);
			IntPtr format = wfr.ReadFormat();
			WaveWriter theWaveWriter = new WaveWriter(outStream, FormatBytes(format));
			byte[] pcmReady = wfr.ReadData(0, fromSeconds);
			theWaveWriter.WriteData(pcmReady);
			theWaveWriter.WriteData(insertData);

			pcmReady = wfr.ReadData(fromSeconds, int.MaxValue);
			theWaveWriter.WriteData(pcmReady);

			wfr.Close();
			theWaveWriter.Close();
		}

		/// <summary>
		/// Inserts samples after a given position in a wave file.
		/// </summary>
		/// <param name="insertData">The data that are inserted.</param>
		/// <param name="fromSeconds">The seconds that are untouched.</param>
		public static void Insert(string inFile, string outFile, int fromSeconds, byte[] insertData)
		{
			using (Stream inStream = File.OpenRead(inFile), outStream = File.Create(outFile))
				Insert(inStream, outStream, fromSeconds, insertData);
		}

		/// <summary>
		/// Removes samples from a wave file.
		/// </summary>
		/// <param name="fromSeconds">The seconds that are untouched.</param>
		/// <param name="duration">The duration to be removed. Can be 
		/// int.MaxValue to remove from the given position till the end of the file. </param>
		public static void Remove(Stream inStream, Stream outStream, int fromSeconds, int duration)
		{
			if (fromSeconds < 0)
			{
				throw new ArgumentOutOfRangeException("fromSeconds");
			}
			if (duration < 1)
			{
				throw new ArgumentOutOfRangeException("duration");
			}

			WaveReader wfr = new WaveReader(inStream);
			IntPtr format = wfr.ReadFormat();
			WaveWriter theWaveWriter = new WaveWriter(outStream, FormatBytes(format));
			byte[] pcmReady;

			if (duration == int.MaxValue) // if to the end of the file
			{
				pcmReady = wfr.ReadData(0, fromSeconds);
				theWaveWriter.WriteData(pcmReady);
			}
			else if (fromSeconds == 0)
			{
				pcmReady = wfr.ReadData(duration, int.MaxValue);
				theWaveWriter.WriteData(pcmReady);
			}
			else
			{
				pcmReady = wfr.ReadData(0, fromSeconds);
				theWaveWriter.WriteData(pcmReady);

				pcmReady = wfr.ReadData(fromSeconds + duration, int.MaxValue);
				theWaveWriter.WriteData(pcmReady);
			}
			wfr.Close();
			theWaveWriter.Close();
		}

		/// <summary>
		/// Removes samples from a wave file.
		/// </summary>
		/// <param name="fromSeconds">The seconds that are untouched.</param>
		/// <param name="duration">The duration to be removed. Can be 
		/// int.MaxValue to remove from the given position till the end of the file. </param>
		public static void Remove(string inFile, string outFile, int fromSeconds, int duration)
		{
			using (Stream inStream = File.OpenRead(inFile), outStream = File.Create(outFile))
				Remove(inStream, outStream, fromSeconds, duration);
		}

		/// <summary>
		/// Joins an array of wave files to one wave file with destination file outFile.
		/// </summary>
		public static void Join(string outFile, params string[] inFiles)
		{
			if (inFiles.Length == 0)
			{
				throw new ArgumentOutOfRangeException("inFiles");
			}
			Stream outStream = File.Create(outFile);
			int filesCount = inFiles.Length;
			Stream[] inStreams = new Stream[filesCount];
			try
			{
				for (int i = 0; i < filesCount; i ++)
				{
					inStreams[i] = File.OpenRead(inFiles[i]);
				}

				Join(outStream, inStreams);
			}
			finally
			{
				outStream.Close();
				CloseAll(inStreams);
			}
		}

		private static void CloseAll(Stream[] streams)
		{
			foreach (Stream stream in streams)
				if (stream != null)
					stream.Close();
		}

		/// <summary>
		/// Joins an array of wave streams to one wave stream. The format of the first stream is used.
		/// </summary>
		public static void Join(Stream outStream, params Stream[] inStreams)
		{
			WaveWriter theWaveWriter = null;
			for (int i = 0; i < inStreams.Length; i ++)
			{
				Stream currentStream = inStreams[i];
				WaveReader wfr = new WaveReader(currentStream);
				IntPtr format = wfr.ReadFormat();
				if (i == 0)
				{
					theWaveWriter = new WaveWriter(outStream, FormatBytes(format));
				}
				
				byte[] dataToWrite = wfr.ReadData();
				wfr.Close();
				theWaveWriter.WriteData(dataToWrite);
			}

			if (theWaveWriter != null)
				theWaveWriter.Close();
		}

		/// <summary>
		/// Copies the format stream so that the calling object has exclusive ownership.
		/// </summary>
		public static IntPtr CreateFormat(byte[] arr)
		{
			int size = arr.Length;
			IntPtr ptr = Marshal.AllocHGlobal(size);
			Marshal.Copy(arr, 0, ptr, size);
			return ptr;
		}

		/// <returns>The whole format structure as a byte array. The first two bytes are the format tag.</returns>
		public static byte[] FormatBytes(IntPtr format)
		{
			short fmtTag = Marshal.ReadInt16(format, 0);
			int size;
			if (PcmFormatTag == fmtTag)
				size = Marshal.SizeOf(typeof(WaveFormat)); //16
			else
				size = Marshal.SizeOf(typeof(AcmInterop.WaveFormatEx)) - 2 + Marshal.ReadInt16(format, 16);

			byte[] fmt = new byte[size];
			Marshal.Copy(format, fmt, 0, size);
			return fmt;
		}

		/// <summary>
		/// enumerates all format tags supported by all installed ACM drivers.
		/// </summary>
		public static FormatTagDetails[] GetFormatTagList()
		{
			return GetFormatTagList(0);
		}

		private static bool FormatTagsEnum(int hadid, ref AcmInterop.AcmFormatTagDetails paftd, 
			GCHandle dwInstance, int fdwSupport)
		{
			bool proceed = true;

			int wFormatTag = paftd.dwFormatTag;

			if (paftd.cStandardFormats > 0)
			{
				switch (wFormatTag)
				{
					case 34:
					case 66:
					case 304:
					case 352:
					case 353:
						break;
					default:
						((ArrayList)dwInstance.Target).Add(paftd.GetFormatTagDetails(hadid));
						break;
				}
			}

			return proceed;
		}

		private static FormatTagDetails[] GetFormatTagList(int driver)
		{
			AcmInterop._acmFormatTagEnumCallback tagesEnum = new AcmInterop._acmFormatTagEnumCallback(FormatTagsEnum);
			AcmInterop.AcmFormatTagDetails format = new AcmInterop.AcmFormatTagDetails();
			format.cbStruct = ConversionConstants.AcmFormatTagDetailsSize;
			ArrayList list = new ArrayList();
			GCHandle hdl = GCHandle.Alloc(list);
			AcmInterop.acmFormatTagEnum(driver, ref format, tagesEnum, hdl, 0);
			hdl.Free();
			list.Sort();
			return (FormatTagDetails[])list.ToArray(ConversionConstants.FormatTagDetailsType);
		}

		/// <summary>
		/// enumerates all formats corresponding with given format tag supported by all installed ACM drivers.
		/// </summary>
		public static FormatDetails[] GetFormatList(int formatTag)
		{
			return EnumerateFormats(formatTag, 0);
		}

		internal static FormatDetails[] EnumerateFormats(int formatTag, int driver)
		{
			AcmInterop._acmFormatEnumCallback formatEnum = new AcmInterop._acmFormatEnumCallback(CompatibleFormatsEnum);
			AcmInterop.AcmFormatDetails format = new AcmInterop.AcmFormatDetails();
			IntPtr ptrWaveFormatEx = Marshal.AllocHGlobal(ConversionConstants.InitialSize);
			AcmInterop.WaveFormatEx wfex = (AcmInterop.WaveFormatEx)Marshal.PtrToStructure(ptrWaveFormatEx, ConversionConstants.WaveFormatExType);
			wfex.wFormatTag = (short)formatTag;
			format.cbStruct = ConversionConstants.AcmFormatDetailsSize;
			Marshal.StructureToPtr(wfex, ptrWaveFormatEx, true);
			format.pwfx = ptrWaveFormatEx;
			format.cbwfx = ConversionConstants.InitialSize;
			format.dwFormatTag = formatTag;

			ArrayList list = new ArrayList();
			GCHandle hdl = GCHandle.Alloc(list);

			AcmInterop.acmFormatEnum(driver, ref format, formatEnum, hdl, ACM_FORMATENUMF_WFORMATTAG);
			hdl.Free();
			Marshal.FreeHGlobal(ptrWaveFormatEx);
			list.Sort();
			return (FormatDetails[])list.ToArray(ConversionConstants.FormatDetailsType);
		}

		private static bool DriversEnum(int hadid, GCHandle dwInstance, int fdwSupport)
		{
			DriverDetails dd = GetDriverDetails(hadid);
			bool proceed = true;
			((ArrayList)dwInstance.Target).Add(dd);
			return proceed;
		}

		/// <summary> 
		/// enumerates the installed ACM drivers. 
		/// </summary>
		public static DriverDetails[] GetDriverList()
		{
			AcmInterop._acmDriverEnumCallback driverEnum = new AcmInterop._acmDriverEnumCallback(DriversEnum);
			ArrayList list = new ArrayList();
			GCHandle hdl = GCHandle.Alloc(list);
			AcmInterop.acmDriverEnum(driverEnum, hdl, 0);
			hdl.Free();
			list.Sort();
			return (DriverDetails[])list.ToArray(ConversionConstants.DriverDetailsType);
		}

		/// <summary>
		/// Gets a structure describing an acm driver.
		/// </summary>
		/// <param name="driver">The driver id.</param>
		/// <returns>A description of an acm driver.</returns>
		public static DriverDetails GetDriverDetails(int driver)
		{
			AcmInterop.AcmDriverDetails ade = new AcmInterop.AcmDriverDetails();

			ade.cbStruct = ConversionConstants.AcmDriverDetailsSize;
			AcmInterop.acmDriverDetails(driver, ref ade, 0u);
			return ade.GetDriverDetails(driver);
		}

		/// <summary>
		/// Gets description of format.
		/// </summary>
		/// <param name="format">Pointer to the format structure.</param>
		public static FormatDetails GetFormatDetails(IntPtr format)
		{
			return GetFormatDetails(format, 0);
		}

		private static FormatDetails GetFormatDetails(IntPtr format, int driver)
		{
			AcmInterop.AcmFormatDetails fmtDetails = new AcmInterop.AcmFormatDetails();
			fmtDetails.cbStruct = ConversionConstants.AcmFormatDetailsSize;
			fmtDetails.pwfx = format;

			WaveFormat wfx = GetWaveFormat(format);

			fmtDetails.dwFormatTag = wfx.wFormatTag;
			fmtDetails.cbwfx = ConversionConstants.InitialSize;

			AcmInterop.acmFormatDetails(driver, ref fmtDetails, ACM_FORMATDETAILSF_FORMAT);
			return fmtDetails.GetFormatDetails(driver);
		}

		/// <summary>
		/// Gets a structure describing a given format tag.
		/// </summary>
		/// <param name="formatTag">The format tag.</param>
		/// <returns>A description of a given acm format tag.</returns>
		public static FormatTagDetails GetFormatTagDetails(int formatTag)
		{
			return GetFormatTagDetails(formatTag, 0);
		}

		/// <summary>
		/// Gets a structure describing a given format tag.
		/// </summary>
		/// <param name="formatTag">The format tag.</param>
		/// <param name="driver">A driver id or 0 for system wide enumeration.</param>
		/// <returns>A description of a given acm format tag.</returns>
		public static FormatTagDetails GetFormatTagDetails(int formatTag, int driver)
		{
			AcmInterop.AcmFormatTagDetails ftd = new AcmInterop.AcmFormatTagDetails();
			ftd.cbStruct = ConversionConstants.AcmFormatTagDetailsSize;
			ftd.dwFormatTag = formatTag;
			AcmInterop.acmFormatTagDetails(driver, ref ftd, ACM_FORMATTAGDETAILSF_FORMATTAG);
			return ftd.GetFormatTagDetails(driver);
		}

		/// <summary>
		/// Gets a list of all compatible formats.
		/// </summary>
		/// <param name="format">Pointer to an open format.</param>
		public static FormatDetails[] GetCompatibleFormatList(IntPtr format)
		{
			AcmInterop._acmFormatEnumCallback compEnum = new AcmInterop._acmFormatEnumCallback(CompatibleFormatsEnum);
			AcmInterop.AcmFormatDetails fmt = new AcmInterop.AcmFormatDetails();
			IntPtr wfex = Marshal.AllocHGlobal(ConversionConstants.InitialSize);
			byte[] wfexBytes = FormatBytes(format);
			fmt.cbStruct = ConversionConstants.AcmFormatDetailsSize;
			Marshal.Copy(wfexBytes, 0, wfex, wfexBytes.Length);
			fmt.pwfx = wfex;
			fmt.cbwfx = ConversionConstants.InitialSize;
			ArrayList list = new ArrayList();
			GCHandle hdl = GCHandle.Alloc(list);
			AcmInterop.acmFormatEnum(0, ref fmt, compEnum, hdl, ACM_FORMATENUMF_CONVERT);
			hdl.Free();
			Marshal.FreeHGlobal(wfex);
			list.Sort();
			return (FormatDetails[])list.ToArray(ConversionConstants.FormatDetailsType);
		}

		/// <summary>
		/// A driver supports a given format.
		/// </summary>
		private static bool CompatibleFormatsEnum(int hadid, 
			ref AcmInterop.AcmFormatDetails pafd,	GCHandle dwInstance, int fdwSupport)
		{
			bool proceed = true;
			IntPtr ptr = Marshal.AllocHGlobal(ConversionConstants.InitialSize);

			byte[] data = new byte[ConversionConstants.InitialSize];
			Marshal.Copy(pafd.pwfx, data, 0, ConversionConstants.InitialSize);
			Marshal.Copy(data, 0, ptr, ConversionConstants.InitialSize);

			FormatDetails fd = pafd.GetFormatDetails(hadid);
			fd.FormatHandle = ptr;
			((ArrayList)dwInstance.Target).Add(fd);
			return proceed;
		}

		/// <summary>
		/// Converts an audio file to a MPEG Layer-3 file.
		/// </summary>
		public static void Wave2Mp3(string waveFile, string mp3File)
		{
			Wave2Mp3(File.OpenRead(waveFile), File.Create(mp3File));
		}

		/// <summary>
		/// Converts an audio stream to a MPEG Layer-3 stream.
		/// </summary>
		public static void Wave2Mp3(Stream waveStream, Stream mp3Stream)
		{
			WaveReader wfr = new WaveReader(waveStream);
			IntPtr format = wfr.ReadFormat();
			byte[] data = wfr.ReadData();
			wfr.Close();
			byte[] mp3Buffer = Wave2Mp3(format, data);

			BinaryWriter writer = new BinaryWriter (mp3Stream);
			writer.Write(mp3Buffer, 0, mp3Buffer.Length);
			writer.Close();
		}

		/// <summary>
		/// Converts an audio stream to a MPEG Layer-3 stream.
		/// </summary>
		public static byte[] Wave2Mp3(IntPtr format, byte[] data)
		{
			WaveFormat wfx = GetWaveFormat(format);
			if (MpegLayer3FormatTag == wfx.wFormatTag)
				return data;

			IntPtr mp3Format = IntPtr.Zero;

			try
			{
				mp3Format = GetCompatibleFormat(format, MpegLayer3FormatTag);
			}
			catch (AudioException)
			{
				IntPtr tmpFormat = GetCompatibleFormat(format, PcmFormatTag);
				byte[] tempData = Convert(format, tmpFormat, data, false);
				mp3Format = GetCompatibleFormat(tmpFormat, MpegLayer3FormatTag);
				format = tmpFormat;
				data = tempData;
			}
			
			return Convert(format, mp3Format, data, false);
		}

		/// <summary>
		/// Reverses an audio stream.
		/// </summary>
		public static void Reverse(string inFile, string outFile)
		{
			Reverse(File.OpenRead(inFile), File.Create(outFile));
		}

		/// <summary>
		/// Reverses an audio stream.
		/// </summary>
		public static void Reverse(Stream inStream, Stream outStream)
		{
			WaveReader wfr = new WaveReader(inStream);
			IntPtr format = wfr.ReadFormat();
			byte[] data = wfr.ReadData();
			wfr.Close();
			WaveWriter ww = new WaveWriter (outStream, FormatBytes(format));
			ww.WriteData(Reverse(format, data));
			ww.Close();
		}

		/// <summary>
		/// Reverses an audio stream.
		/// </summary>
		public static byte[] Reverse(IntPtr format, byte [] data)
		{
			WaveFormat wfx = GetWaveFormat(format);
			if (PcmFormatTag == wfx.wFormatTag)
			{
				byte[] temp = new byte[data.Length];
				Buffer.BlockCopy(data, 0, temp, 0, temp.Length);
				ByteReverse(temp, wfx.nBlockAlign);
				return temp;
			}

			IntPtr ptr = GetCompatibleFormat(format, PcmFormatTag);
			byte[] pcm = Convert(format, ptr, data, false);
			ByteReverse(pcm, GetWaveFormat(ptr).nBlockAlign);
			return Convert(ptr, format, pcm, false);
		}

		private static void ByteReverse(byte[] data, short blockAlign)
		{
			byte[] frames = (byte[])data.Clone();
			int count = data.Length / blockAlign;
			for (int i = 0; i < count; i++)
				Buffer.BlockCopy(frames, i * blockAlign, data, (count - 1 - i) * blockAlign, blockAlign);
		}

		/// <summary>
		/// Splits a stream in the two streams left and right. If stereo is given and the stream
		/// has only one channel then it is like the left and right stream are the same.
		/// </summary>
		public static void SplitStereo(string stereoFile, string leftFile, string rightFile)
		{
			SplitStereo(File.OpenRead(stereoFile), File.Create(leftFile), File.Create(rightFile));
		}

		/// <summary>
		/// Splits a stream in the two streams left and right. If stereo is given and the stream
		/// has only one channel then it is like the left and right stream are the same.
		/// </summary>
		public static void SplitStereo(Stream stereoStream, Stream leftStream, Stream rightStream)
		{
			WaveReader wfr = new WaveReader(stereoStream);
			IntPtr format = wfr.ReadFormat();
			byte[] data = wfr.ReadData();
			wfr.Close();

			IntPtr formatMono = IntPtr.Zero;
			byte [] leftData = null;
			byte [] rightData = null;
			SplitStereo(format, data, ref formatMono, ref leftData, ref rightData);
			byte[] mono = FormatBytes(formatMono);

			WaveWriter ww = new WaveWriter(leftStream, mono);
			ww.WriteData(leftData);
			ww.Close();
			ww = new WaveWriter(rightStream, mono);
			ww.WriteData(rightData);
			ww.Close();
		}

		/// <summary>
		/// Splits a stream in the two streams left and right. If stereo is given and the stream
		/// has only one channel then it is like the left and right stream are the same.
		/// </summary>
		public static void SplitStereo(IntPtr formatStereo, byte[] dataStereo, ref IntPtr formatMono,
			ref byte[] leftData, ref byte[] rightData)
		{
			WaveFormat wfx = GetWaveFormat(formatStereo);
			if (wfx.nChannels == 1)
			{
				formatMono = formatStereo;
				leftData = dataStereo;
				rightData = dataStereo;
				return;
			}

			if (wfx.wFormatTag == PcmFormatTag)
			{
				SplitPcmStereo(dataStereo, wfx.wBitsPerSample, ref leftData, ref rightData);
				formatMono = GetFormatWithNewChannels(formatStereo, 1);
			}
			else
			{
				IntPtr pcmStereo = GetCompatibleFormat(formatStereo, PcmFormatTag);
				WaveFormat wfx1 = GetWaveFormat(pcmStereo);
				byte[] data = Convert(formatStereo, pcmStereo, dataStereo, false);

				byte[] temporyLeft = null;
				byte[] temporyRight = null;

				SplitPcmStereo(data, wfx1.wBitsPerSample, ref temporyLeft, ref temporyRight);

				IntPtr temporyMonoFormat = GetFormatWithNewChannels(pcmStereo, 1);
				formatMono = GetCompatibleFormat(temporyMonoFormat, wfx.wFormatTag);
				leftData = Convert(temporyMonoFormat, formatMono, temporyLeft, false);
				rightData = Convert(temporyMonoFormat, formatMono, temporyRight, false);
			}
		}

		private static void SplitPcmStereo(byte[] data, int bitsPerSample, 
			ref byte[] leftData, ref byte[] rightData)
		{
			if (bitsPerSample == 16)
				Splitter(data, ref leftData, ref rightData);
			else
				Splitter8(data, ref leftData, ref rightData);
		}

		private static void Splitter(byte[] data, ref byte[] leftData, ref byte[] rightData)
		{
			int len = data.Length / 2;
			leftData = new byte[len];
			rightData = new byte[len];

			int k = 0;
			int j = 0;
			// if 16 bit (4, 8, 12) per stereo sample
			for (int i = 0; i < data.Length; i ++)
			{
				switch (i % 4)
				{
					case 0:
					case 1:
						leftData[k ++] = data[i];
						break;
					case 2:
					case 3:
						rightData[j ++] = data[i];
						break;
				}
			}
		}
		private static void Splitter8(byte[] data, ref byte[] leftData, ref byte[] rightData)
		{
			int len = data.Length / 2;
			leftData = new byte[len];
			rightData = new byte[len];

			int k = 0;
			int j = 0;
			// if 8 bit (2, 4, 6) per stereo sample
			for (int i = 0; i < data.Length; i ++)
			{
				switch (i % 2)
				{
					case 0:
						leftData[k ++] = data[i];
						break;
					case 1:
						rightData[j ++] = data[i];
						break;
				}
			}
		}

		internal static byte[] MixBuffers(bool is8bit, params byte[][] data)
		{
			return is8bit ? Mix8Bit(data) : Mix16Bit(data);
		}

		#region mix 16 bit

		/// <summary>
		/// All channels must have same properties except the data.
		/// </summary>
		private static byte[] Mix16Bit(params byte[][] data)
		{
			int count = data.Length;

			if (count == 0)
				return new byte[0];

			if (count == 1)
				return data[0];

			int maxBytes = 0;

			short[][] pcmArr = new short[count][];

			for (int i = 0; i < count; i ++)
			{
				// only 16 bit samples are processed
				pcmArr[i] = LoadWaveData(data[i]);

				maxBytes = Math.Max(maxBytes, pcmArr[i].Length);
			}

			short[] newBytesInt = new short[maxBytes];

			for (int i = 0; i < maxBytes; i ++)
			{
				int maxValue = 0;

				if (i < pcmArr[0].Length)
					maxValue = pcmArr[0][i];

				for (int j = 1; j < count; j ++)
				{
					if (i >= pcmArr[j].Length)
						continue;

					if (Math.Sign(maxValue) != Math.Sign(pcmArr[j][i]))
						maxValue += pcmArr[j][i]; // opposite signs
					else if (Math.Sign(maxValue) == -1) // both are neg then min (= max fabs) is taken
						maxValue = Math.Min(maxValue, pcmArr[j][i]);
					else // both are pos then max is taken
						maxValue = Math.Max(maxValue, pcmArr[j][i]);
				}

				newBytesInt[i] = (short)maxValue;
			}

			byte[] newBytes = new byte[maxBytes * 2];
			Buffer.BlockCopy(newBytesInt, 0, newBytes, 0, maxBytes * 2);
			return newBytes;
		}

		#endregion

		#region mix 8 bit

		private static byte[] Mix8Bit(params byte[][] data)
		{
			int streams = data.Length;

			if (streams == 0)
				return new byte[0];
			if (streams == 1)
				return data[0];

			int maxBytes = 0;

			for (int i = 0; i < streams; i ++)
			{
				maxBytes = Math.Max(maxBytes, data[i].Length);
			}

			byte[] result = new byte[maxBytes];

			for (int i = 0; i < maxBytes; i ++)
			{
				int sum = 0;
				int streamsWithSameByte = 0;

				// calculate the average of all streams
				for (int j = 0; j < streams; j ++)
				{
					if (i < data[j].Length)
					{
						sum += data[j][i];
						streamsWithSameByte ++;
					}
				}

				sum /= streamsWithSameByte;
				result[i] = (byte)sum;
			}

			return result;
		}

		#endregion

		/// <summary>
		/// Handles the enumeration of an ACM driver.
		/// </summary>
		public delegate void DriverEventHandler(object sender, DriverEventArgs e);

		/// <summary>
		/// Handles the enumeration of a format.
		/// </summary>
		public delegate void FormatEventHandler(object sender, FormatEventArgs e);

		/// <summary>
		/// Handles the enumeration of a format tag.
		/// </summary>
		public delegate void FormatTagEventHandler(object sender, FormatTagEventArgs e);
	}
}
