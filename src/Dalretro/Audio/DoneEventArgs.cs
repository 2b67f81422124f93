using System;

namespace Dalretro.Audio
{
    /// <summary>
    /// Provides data for Done event.
    /// </summary>
    public class DoneEventArgs : DataEventArgs
    {
        private Boolean isEndPlaying;
        /// <summary>
        /// Create new instance of done event arguments.
        /// </summary>
        /// <param name="data">Byte data.</param>
        /// <param name="isEndPlaying">A value indicating whether the play was finished.</param>
        public DoneEventArgs(Byte[] data, Boolean isEndPlaying)
            : base(data)
        {
            this.isEndPlaying = isEndPlaying;
        }
        /// <summary>
        /// Gets a value indicating whether the play was finished.
        /// </summary>
        public Boolean IsEndPlaying
        {
            get { return isEndPlaying; }
        }
    }
}
