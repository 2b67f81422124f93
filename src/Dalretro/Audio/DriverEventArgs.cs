using System;
using System.ComponentModel;

namespace Dalretro.Audio
{
	/// <summary>
	/// Provides data for the Driver event.
	/// </summary>
    [CLSCompliant(true)]
    [Description("Provides data for the Driver event.")]
    public class DriverEventArgs : EventArgs
	{
		private DriverDetails driver;
		private Boolean proceed;
        /// <summary>
        /// Creates new instance of the DriverEventArgs class.
        /// </summary>
        /// <param name="driverDetails">Driver details.</param>
        /// <param name="proceed">If true then continue enumeration.</param>
		public DriverEventArgs(DriverDetails driverDetails,Boolean proceed)
		{
			this.driver = driverDetails;
			this.proceed = proceed;
		}
        /// <summary>
        /// Gets driver details.
        /// </summary>
        [Description("Gets driver details.")]
		public DriverDetails DriverDetails
		{
			get{ return driver;	}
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
