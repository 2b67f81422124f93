using System;
using System.ComponentModel;

namespace Dalretro.Audio
{
    /// <summary>
    /// Provides data for Data event.
    /// </summary>
    [Description("Provides data for Data event.")]
    [CLSCompliant(true)]
    public class DataEventArgs : EventArgs
    {
        private Byte[] data;
        /// <summary>
        /// Create new instance of data event arguments.
        /// </summary>
        /// <param name="data">Byte data.</param>
        public DataEventArgs(Byte[] data)
        {
            this.data = data;
        }
        /// <summary>
        /// Gets byte data array.
        /// </summary>
        [Description("Gets byte data array.")]
        public Byte[] Data
        {
            get { return data; }
        }
    }
}
