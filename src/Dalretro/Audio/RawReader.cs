using System;
using System.IO;


namespace Dalretro.Audio
{
    /// <summary>
    /// Reads an audio data from an headerless stream. Slinear, Gsm, A-Law, mu-Law etc.
    /// </summary>
    [CLSCompliant(true)]
    public class RawReader : AudioReader, IAudioReader
    {
        private IntPtr rawFormat;

        /// <summary>
        /// Constructs a RawReader class with a specified data stream and audio format.
        /// </summary>
        /// <param name="input">Data stream.</param>
        /// <param name="format">Audio format.</param>
        public RawReader(Stream input, IntPtr format)
            : base(input)
        {
            rawFormat = format;
        }

        /// <summary>
        /// Gets an headerless stream format.
        /// </summary>
        /// <returns>The stream format.</returns>
        public override IntPtr ReadFormat()
        {
            return rawFormat;
        }

        /// <summary>
        /// Reads an audio data from the headless stream.
        /// </summary>
        /// <returns>The complete audio data.</returns>
        public override byte[] ReadData()
        {
            return ReadDataInBytes(0);
        }

        /// <summary>
        /// Gets the duration in milliseconds of the audio data contained in this source.
        /// </summary>
        /// <returns>The duration in milliseconds of the audio data contained in this source.</returns>
        public override int GetDurationInMS()
        {
            WaveFormat format = AudioCompressionManager.GetWaveFormat(rawFormat);
            int dataSizeInBytes = GetLengthInBytes();

            long duration = (dataSizeInBytes * 1000L) / format.nAvgBytesPerSec;

            return (int)duration;
        }

        /// <summary>
        /// Gets the length in bytes of the audio data contained in this source.
        /// </summary>
        /// <returns>The length in bytes of the audio data contained in this source.</returns>
        public override int GetLengthInBytes()
        {
            return (int)BaseStream.Length;
        }

        /// <summary>
        /// Reads a block of audio data from the headerless stream and skip some seconds.
        /// </summary>
        /// <param name="skipSeconds">The second to skip.</param>
        /// <returns>A block of audio data.</returns>
        public override byte[] ReadData(int skipSeconds)
        {
            WaveFormat format = AudioCompressionManager.GetWaveFormat(rawFormat);
            int skipBytes = AudioCompressionManager.SecondsToBytes(format, skipSeconds);

            return ReadDataInBytes(skipBytes);
        }

        /// <summary>
        /// Reads a block of audio data from the headerless stream and skip some bytes.
        /// </summary>
        /// <param name="skipBytes">The byte to skip.</param>
        /// <returns>A block of audio data.</returns>
        public override byte[] ReadDataInBytes(int skipBytes)
        {
            int dataSizeInBytes = GetLengthInBytes();
            int readBytes = dataSizeInBytes - skipBytes;

            return ReadDataInBytes(skipBytes, readBytes);
        }

        /// <summary>
        /// Reads a block of audio data and skip some seconds.
        /// </summary>
        /// <param name="skipSeconds">The second to skip.</param>
        /// <param name="readSeconds">The second to read.</param>
        /// <returns>A block of audio data.</returns>
        public override byte[] ReadData(int skipSeconds, int readSeconds)
        {
            WaveFormat format = AudioCompressionManager.GetWaveFormat(rawFormat);
            int skipBytes = AudioCompressionManager.SecondsToBytes(format, skipSeconds);
            int readBytes = AudioCompressionManager.SecondsToBytes(format, readSeconds);

            return ReadDataInBytes(skipBytes, readBytes);
        }

        /// <summary>
        /// Reads a block of audio data from an headerless stream skiping a specifeid number of bytes 
        /// specified by skipBytes and reading a specified number of bytes specified by readBytes.
        /// </summary>
        /// <param name="skipBytes">The number of bytes to be skipped.</param>
        /// <param name="readBytes">The number of bytes to read.</param>
        /// <returns></returns>
        public override byte[] ReadDataInBytes(int skipBytes, int readBytes)
        {
            BaseStream.Seek(skipBytes, SeekOrigin.Begin);

            return ReadBytes(readBytes);
        }
    }
}
