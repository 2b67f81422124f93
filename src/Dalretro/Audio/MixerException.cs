/*
 * Reports a failing mixer call and keeps the nonzero result code that Mixer.ThrowIfError received;
 * its Message stays empty.
 */
namespace Dalretro.Audio
{
    public class MixerException : AudioException
    {
        private int errorCode;
        public MixerException(int errorCode)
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
