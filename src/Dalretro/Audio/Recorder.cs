using System;
using System.Text;
using System.ComponentModel;
using System.Drawing;

namespace Dalretro.Audio
{
	/// <summary>
	/// Provides functionality to capture audio data from a sound card.
	/// </summary>
	[ToolboxBitmap(typeof(Recorder), "Bitmap.Recorder.ico")]
	[CLSCompliant(true)]
	public class Recorder : Component
	{
		#region Enumerators

		/// <summary>
		/// Channel.
		/// </summary>
		public enum Channel : int
		{
			/// <summary>
			/// Mono.
			/// </summary>
			Mono = 1,
			/// <summary>
			/// Stereo.
			/// </summary>
			Stereo = 2
		}

		/// <summary>
		/// Bits per sample.
		/// </summary>
		public enum BitsPerSample : int
		{
			/// <summary>
			/// 8 bits per sample.
			/// </summary>
			Bps8 = 8,
			/// <summary>
			/// 16 bits per sample.
			/// </summary>
			Bps16 = 16
		}

		/// <summary>
		/// Samples per second.
		/// </summary>
		public enum SamplesPerSec : int
		{
			/// <summary>
			/// 8000 samples per second.
			/// </summary>
			Sps8000 = 8000,
			/// <summary>
			/// 11025 samples per second.
			/// </summary>
			Sps11025 = 11025,
			/// <summary>
			/// 22050 samples per second.
			/// </summary>
			Sps22050 = 22050,
			/// <summary>
			/// 44100 samples per second.
			/// </summary>
			Sps44100 = 44100,
			/// <summary>
			/// 48000 samples per second.
			/// </summary>
			Sps48000 = 48000,
			/// <summary>
			/// 96000 samples per second.
			/// </summary>
			Sps96000 = 96000
		}

		#endregion

		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="Recorder"/> class.
		/// </summary>
		public Recorder()
		{
		}

		#endregion

		#region Method

		/// <summary>
		/// Open audio-input device.
		/// </summary>
		/// <returns></returns>
		public int Open()
		{
			int err = AcmInterop.mciSendString(StringDecoder.Decode(""), null, 0, 0);

			return err;
		}

		/// <summary>
		/// Configure device.
		/// </summary>
		/// <param name="channel">Channel.</param>
		/// <param name="bitsPerSample">Bits per sample.</param>
		/// <param name="samplesPerSec">Samples per second.</param>
		/// <returns></returns>
		public int Configure(Channel channel, BitsPerSample bitsPerSample, SamplesPerSec samplesPerSec)
		{
			int nChannels = (int)channel;
			int nBitsPerSample = (int)bitsPerSample;
			int nSamplesPerSec = (int)samplesPerSec;

			int nBlockAlign = (nChannels * nBitsPerSample) / 8;
			int nAvgBytesPerSec = nSamplesPerSec * nBlockAlign;

			string setAdvanced = string.Format(StringDecoder.Decode(""), 
				nChannels, nSamplesPerSec, nAvgBytesPerSec, nBlockAlign, nBitsPerSample);

			int err = AcmInterop.mciSendString(setAdvanced, null, 0, 0);

			return err;
		}

		/// <summary>
		/// Record a sound.
		/// </summary>
		/// <remarks>
		/// There is no Pause function, because it isn't clear how this should work. If you 
		/// must you can Stop the recording save what's been done, and then directly call 
		/// Record to start another recording.
		/// After calling Stop and Save, you must use the Record command to record another clip.
		/// </remarks>
		/// <returns></returns>
		public int Record()
		{
			int err = AcmInterop.mciSendString(Dalretro.Audio.AudioCompressionManager.RecordCommand, null, 0, 0);

			return err;
		}

		/// <summary>
		/// Stop recording.
		/// </summary>
		/// <returns></returns>
		public int Stop()
		{
			int err = AcmInterop.mciSendString(Dalretro.Audio.AudioCompressionManager.StopWavCommand, null, 0, 0);

			return err;
		}

		/// <summary>
		/// Save sound.
		/// </summary>
		/// <remarks>
		/// To get an error message for a return value, call the GetErrorString function.
		/// </remarks>
		/// <example>
		/// This examples records a sound synchronously and saves the recording to the file d:\test.wav.
		/// <code>
		/// Recorder recorder1 = new Recorder();
		/// recorder1.Open();
		/// recorder1.Configure(Recorder.Channel.Mono, Recorder.BitsPerSample.Bps16, 
		///	Recorder.SamplesPerSec.Sps22050);
		/// recorder1.Record();
		/// System.Threading.Thread.Sleep(5000);
		/// recorder1.Stop();
		/// int err = recorder1.Save("d:\\test.wav");
		/// err = recorder1.Close();
		/// </code>
		/// </example>
		/// <param name="fileName">The path and file name of the file in which to save the recording.</param>
		/// <returns></returns>
		public int Save(string fileName)
		{
			int err = AcmInterop.mciSendString(StringDecoder.Decode("") + fileName + 
					StringDecoder.Decode(""), null, 0, 0);

			return err;
		}

		/// <summary>
		/// Close the audio-input device.
		/// </summary>
		/// <returns></returns>
		public int Close()
		{
			int err = AcmInterop.mciSendString(Dalretro.Audio.AudioCompressionManager.CloseWavCommand, null, 0, 0);
			return err;
		}

		#endregion

		#region Properties

		/// <summary>
		/// Returns true if recording or false otherwise.
		/// </summary>
		[Description("Returns true if recording or false otherwise.")]
		public bool IsRecording
		{
			get { return (this.Status == StringDecoder.Decode("")); }

		}

		/// <summary>
		/// Gets current device status.
		/// </summary>
		[Description("Gets current device status.")]
		public string Status
		{
			get
			{
				int nLen = 128;
				StringBuilder returnedString = new StringBuilder(nLen);
				AcmInterop.mciSendString(AudioCompressionManager.WavStatusCommand, returnedString, nLen, 0);
				return returnedString.ToString();
			}
		}

		#endregion

		#region Static Methods

		/// <summary>
		/// Returns the error message for a specified mciError value.
		/// </summary>
		/// <returns>A string containing the error message.</returns>
		public static string GetErrorString(int err)
		{
			int nBuffer = 256;
			StringBuilder returnedString = new StringBuilder(nBuffer);
			AcmInterop.mciGetErrorString(err, returnedString, nBuffer);
			return returnedString.ToString();
		}

		#endregion
	}
}
