using System;

namespace Dalretro.Audio
{
    /// <summary>
    /// The exception that is thrown when an audio error occurs.
    /// </summary>
    [Serializable]
    public class AudioException : Exception
    {
        private String message = "";
        /// <summary>
        /// Create new <code>AudioException</code> instance.
        /// </summary>
        /// <param name="message">String that describes why the exception occurred.</param>
        public AudioException(string message)
        {
            this.message = message;
        }
        /// <summary>
        /// Create new <code>AudioException</code> instance.
        /// </summary>
        public AudioException() : this("")
        {
        }
        /// <summary>
        /// Gets a message that describes the current exception.
        /// </summary>
        public override string Message
        {
            get
            {
                return message;
            }
        }
    }
}
