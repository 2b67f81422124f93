using System;
using System.ComponentModel;

namespace Dalretro.Audio
{
	/// <summary>
	/// The FormatTagDetails structure details a waveform-audio format tag for an ACM driver.
	/// </summary>
    [CLSCompliant(true)]
    [Description("The FormatTagDetails structure details a waveform-audio format tag for an ACM driver.")]
    public struct FormatTagDetails : IComparable
	{
        /// <summary>
        /// Index of the format tag for which details will be retrieved. The index ranges from zero to one less than the number of format tags supported by an ACM driver.
        /// </summary>
		[Description("Index of the format tag for which details will be retrieved. The index ranges from zero to one less than the number of format tags supported by an ACM driver.")]
        public int FormatTagIndex;
        /// <summary>
        /// Waveform-audio format tag that the FormatTagDetails structure describes.
        /// </summary>
		[Description("Waveform-audio format tag that the FormatTagDetails structure describes.")]
        public int FormatTag ;
        /// <summary>
        /// Largest total size in bytes of the waveform-audio format of the FormatTag type. For example, this member will be 16 for PCM and 50 for ADPCM.
        /// </summary>
		[Description("Largest total size in bytes of the waveform-audio format of the FormatTag type. For example, this member will be 16 for PCM and 50 for ADPCM.")]
        public int FormatSize;
        /// <summary>
        /// Driver-support flags specific to the format tag.
        /// </summary>
		[Description("Driver-support flags specific to the format tag.")]
        public int Support ;
        /// <summary>
        /// Number of standard formats of the FormatTag type; that is, the combination of all sample rates, bits per sample, channels, and so on. This value can specify all formats supported by the driver, but not necessarily.
        /// </summary>
		[Description("Number of standard formats of the FormatTag type; that is, the combination of all sample rates, bits per sample, channels, and so on. This value can specify all formats supported by the driver, but not necessarily.")]
        public int StandardFormats ;
        /// <summary>
        /// String that describes the FormatTag type.
        /// </summary>
		[Description("String that describes the FormatTag type.")]
        public string FormatTagName ;
        /// <summary>
        /// Reserved, Driver for FormatSuggest, FormatTagDetails.
        /// </summary>
		public int Driver;
        /// <summary>
        /// Compares the current instance with another object of the same type.
        /// </summary>
        /// <param name="obj">An object to compare with this instance.</param>
        /// <returns>Positive, Negative or Zero.</returns>
        int IComparable.CompareTo(object obj)
        {
            if (obj is FormatTagDetails)
            {
                FormatTagDetails ffd = (FormatTagDetails)obj;
                return FormatTagName.CompareTo(ffd.FormatTagName);
            }
            return 0;
        }

        public override string ToString()
        {
            return FormatTagName;
        }
	}
}
