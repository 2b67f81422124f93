using System;
using System.ComponentModel;

namespace Dalretro.Audio
{
	/// <summary>
	/// Provides data for the Format event.
	/// </summary>
    [CLSCompliant(true)]
    [Description("Provides data for the Format event.")]
	public class	FormatEventArgs : EventArgs
	{
		private	FormatDetails	format;
		private	Boolean			proceed;
        /// <summary>
        /// Creates a new instance of the FormatEventArgs class.
        /// </summary>
        /// <param name="formatDetails">Format details.</param>
        /// <param name="proceed">If true then continue enumeration.</param>
        public FormatEventArgs(FormatDetails formatDetails, Boolean proceed)
		{
			this.format = 	formatDetails;
			this.proceed = 	proceed;
		}
        /// <summary>
        /// Gets format details.
        /// </summary>
        [Description("Gets format details.")]
		public FormatDetails FormatDetails
		{
			get{ return format;	}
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
