using System;
using System.Text;
using System.IO;

namespace Dalretro.Audio
{
    /// <summary>
    /// Base class for PCM or WAVE audio readers.
    /// </summary>
    [CLSCompliant(true)]
    public abstract class AudioReader : BinaryReader
    {
        /// <summary>
        /// Initializes a new instance of the <code>AudioReader</code> class based on the supplied stream and using ASCII encoding.
        /// </summary>
        /// <param name="input">The input stream.</param>
        public AudioReader(Stream input) : base(input, System.Text.Encoding.ASCII)
        {
        }
        /// <summary>
        /// Reads the hData of the audio format.
        /// </summary>
        /// <returns>The hData that points to the audio format or IntPtr.Zero. The value must be released by the GlobalFree.</returns>
        public abstract IntPtr ReadFormat();
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the stream by the number of bytes read.
        /// </summary>
        /// <returns>A byte[] containing the audio data.</returns>
        public abstract byte[] ReadData();
        /// <summary>
        /// Gets the length of the audio data in milliseconds.
        /// </summary>
        /// <returns>The length of the audio data in milliseconds.</returns>
        public abstract int GetDurationInMS();
        /// <summary>
        /// Gets the length of the audio data in bytes.
        /// </summary>
        /// <returns>The length of the audio data in bytes.</returns>
        public abstract int GetLengthInBytes();
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the audio stream by the number of seconds read.
        /// </summary>
        /// <param name="skipSeconds">The number of seconds to skip from starting reading audio.</param>
        /// <returns>The audio data.</returns>
        public abstract byte[] ReadData(int skipSeconds);
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the audio stream by the number of bytes read.
        /// </summary>
        /// <param name="skipBytes">The number of bytes to skip from starting reading audio.</param>
        /// <returns>The audio data.</returns>
        public abstract byte[] ReadDataInBytes(int skipBytes);
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the audio stream byte the number of seconds read.
        /// </summary>
        /// <param name="skipSeconds">The number of seconds to skip from starting reading audio data.</param>
        /// <param name="readSeconds">The number of seconds to read audio.</param>
        /// <returns>The audio data.</returns>
        public abstract byte[] ReadData(int skipSeconds, int readSeconds);
        /// <summary>
        /// Reads the audio data from the current stream and advances the current position of the audio stream by the number of bytes read.
        /// </summary>
        /// <param name="skipBytes">The number of bytes to skip from starting reading audio data.</param>
        /// <param name="readBytes">The number of bytes to read.</param>
        /// <returns>The audio data.</returns>
        public abstract byte[] ReadDataInBytes(int skipBytes, int readBytes);
        /// <summary>
        /// Converts the milliseconds to bytes.
        /// </summary>
        /// <param name="milliseconds">The milliseconds to convert.</param>
        /// <returns>The bytes number.</returns>
        public virtual int Milliseconds2Bytes(int milliseconds)
        {
            IntPtr ptrFormat = this.ReadFormat();
            return AudioCompressionManager.Milliseconds2Bytes(ptrFormat, milliseconds);
        }
    }
    /// <summary>
    /// Base abstract class for audio writers.
    /// </summary>
    [CLSCompliant(true)]
    public abstract class AudioWriter : BinaryWriter
    {
        /// <summary>
        /// Initializes a new instance of the <code>AudioWriter</code> class based on the specified stream and using ASCII encoding.
        /// </summary>
        /// <param name="output">The output stream.</param>
        public AudioWriter(Stream output) : base(output, System.Text.Encoding.ASCII)
        {
        }
        /// <summary>
        /// Writes the specified audio data.
        /// </summary>
        /// <param name="buffer">Contains audio data.</param>
        public abstract void WriteData(byte[] buffer);
    }
}
