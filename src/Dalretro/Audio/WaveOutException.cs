namespace Dalretro.Audio
{
    /// <summary>
    /// The exception that is thrown when a waveform-audio output device reports an error.
    /// </summary>
    public class WaveOutException : AudioException
    {
        private int errorCode;
        public WaveOutException(int errorCode)
            : base(Player.GetErrorString(errorCode))
        {
            this.errorCode = errorCode;
        }
        public int ErrorCode
        {
            get
            {
                return errorCode;
            }
        }
    }
}
