namespace Dalretro.Audio
{
    /// <summary>
    /// The exception that is thrown when a waveform-audio input device reports an error.
    /// </summary>
    public class WaveInException : AudioException
    {
        private int errorCode;
        public WaveInException(int errorCode)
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
