using System;

namespace Dalretro.Audio
{
    /// <summary>
    /// A reader of audio data and its format.
    /// </summary>
    [CLSCompliant(true)]
    public interface IAudioReader
    {
        /// <summary>
        /// Reads the audio format.
        /// </summary>
        IntPtr ReadFormat();
        /// <summary>
        /// Reads all audio data.
        /// </summary>
        byte[] ReadData();
        /// <summary>
        /// Gets the length of the audio data in milliseconds.
        /// </summary>
        int GetDurationInMS();
        /// <summary>
        /// Gets the length of the audio data in bytes.
        /// </summary>
        int GetLengthInBytes();
    }
}
