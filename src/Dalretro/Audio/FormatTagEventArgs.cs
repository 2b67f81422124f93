using System;
using System.ComponentModel;

namespace Dalretro.Audio
{
    /// <summary>
    /// Provides data for the FormatTag event.
    /// </summary>
    [CLSCompliant(true)]
    [Description("Provides data for the FormatTag event.")]
    public class FormatTagEventArgs : EventArgs
	{
		private	FormatTagDetails	formatTag;
		private	Boolean				proceed;
        /// <summary>
        /// Creates a new instance of the FormatTagEventArgs class.
        /// </summary>
        /// <param name="formatTagDetails">Format tag details.</param>
        /// <param name="proceed">If true then continue enumeration.</param>
        public FormatTagEventArgs(FormatTagDetails formatTagDetails, Boolean proceed)
		{
			this.formatTag = formatTagDetails;
			this.proceed = proceed;
		}
        /// <summary>
        /// Gets format tag details.
        /// </summary>
        [Description("Gets format tag details.")]
		public FormatTagDetails FormatTagDetails
		{
			get{ return formatTag; }
		}
        /// <summary>
        /// Sets true to continue enumeration or false to stop enumeration.
        /// </summary>
        [Description("Sets true to continue enumeration or false to stop enumeration.")]
		public Boolean Proceed
		{
			get{ return proceed; }
			set{ proceed = value; }
		}
	}
}
