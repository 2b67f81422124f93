using System;
using System.ComponentModel;

namespace Dalretro.Audio
{
	/// <summary>
	/// The FormatDetails structure details a waveform-audio format for a specific format tag for an ACM (AudioCompressionManager) driver.
	/// </summary>
    [CLSCompliant(true)]
    [Description("The FormatDetails structure details a waveform-audio format for a specific format tag for an ACM (AudioCompressionManager) driver.")]
	public struct FormatDetails : IComparable
	{
        bool showFormatTag;
        string formatTagName;
        /// <summary>
        /// Index of the format to retrieve details for. The index ranges from zero to one less than the number of standard formats supported by an ACM driver for a format tag.
        /// </summary>
		[Description("Index of the format to retrieve details for. The index ranges from zero to one less than the number of standard formats supported by an ACM driver for a format tag.")]
        public int FormatIndex ;
        /// <summary>
        /// Waveform-audio format tag that the FormatDetails structure describes.
        /// </summary>
		[Description("Waveform-audio format tag that the FormatDetails structure describes.")]
        public int FormatTag ;
        /// <summary>
        /// Driver-support flags specific to the specified format.
        /// </summary>
		[Description("Driver-support flags specific to the specified format.")]
        public int Support ;
        /// <summary>
        /// Handle of the format structure that will receive the format details.
        /// </summary>
		[Description("Handle of the format structure that will receive the format details.")]
		public IntPtr FormatHandle;
        /// <summary>
        /// String that describes the format for the FormatTag type.
        /// </summary>
		[Description("String that describes the format for the FormatTag type.")]
        public string FormatName ;
        /// <summary>
        /// Reserved, Driver for FormatTagEnum - FormatEnum.
        /// </summary>
		public int Driver;

        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>Positive, Negative or Zero.</returns>
        int IComparable.CompareTo(object obj)
        {
            if (obj is FormatDetails)
            {
                FormatDetails fd = (FormatDetails)obj;
                WaveFormat f1 = AudioCompressionManager.GetWaveFormat(this.FormatHandle);
                WaveFormat f2 = AudioCompressionManager.GetWaveFormat(fd.FormatHandle);

                int compared = f1.wFormatTag.CompareTo(f2.wFormatTag);
                if (compared == 0)
                {
                    compared = f1.nSamplesPerSec.CompareTo(f2.nSamplesPerSec);
                    if (compared == 0)
                    {
                        compared = f1.wBitsPerSample.CompareTo(f2.wBitsPerSample);
                        if (compared == 0)
                        {
                            compared = f1.nChannels.CompareTo(f2.nChannels);
                            if (compared == 0)
                            {
                                compared = f1.nAvgBytesPerSec.CompareTo(f2.nAvgBytesPerSec);
                            }
                        }
                    }
                }
                return compared;
            }
            return 0;
        }

        public bool ShowFormatTag
        {
            get { return showFormatTag; }
            set { showFormatTag = value; }
        }

        public override string ToString()
        {
            if (!showFormatTag)
            {
                return FormatName;
            }
            if (formatTagName == null)
            {
                FormatTagDetails ftd = AudioCompressionManager.GetFormatTagDetails(FormatTag, Driver);
                formatTagName = ftd.FormatTagName;
            }
            return String.Format("{0} {1}", formatTagName, FormatName);

        }
	}
}
