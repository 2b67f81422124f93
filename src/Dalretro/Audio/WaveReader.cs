using System;
using System.IO;
using System.Runtime.InteropServices;
using Conversion;

namespace Dalretro.Audio
{
    /// <summary>
    /// Reads the format and the audio data of a RIFF WAVE stream.
    /// </summary>
    [CLSCompliant(true)]
    public class WaveReader : AudioReader, IAudioReader
    {
        private byte[] formatBytes;
        private IntPtr format = IntPtr.Zero;
        private long dataOffset;
        private int dataLength;

        /// <summary>
        /// Constructs a WaveReader and reads the headers of the given stream.
        /// </summary>
        /// <param name="input">The RIFF WAVE stream.</param>
        public WaveReader(Stream input)
            : base(input)
        {
            if (BaseStream.Length < 12 || new string(ReadChars(4)) != "RIFF")
                throw new AudioException(ConversionConstants.InvalidHeaderMessage);
            ReadInt32();
            if (new string(ReadChars(4)) != "WAVE")
                throw new AudioException(ConversionConstants.InvalidHeaderMessage);

            while (BaseStream.Position + 8 <= BaseStream.Length)
            {
                string id = new string(ReadChars(4));
                int size = ReadInt32();
                if (id == "fmt ")
                    formatBytes = ReadBytes(size);
                else if (id == "data")
                {
                    dataOffset = BaseStream.Position;
                    dataLength = (int)Math.Min(size & 0xFFFFFFFFL, BaseStream.Length - dataOffset);
                    break;
                }
                else
                    BaseStream.Seek(size, SeekOrigin.Current);
                if ((size & 1) == 1)
                    BaseStream.Seek(1, SeekOrigin.Current);
            }
            if (formatBytes == null || formatBytes.Length < 16)
                throw new AudioException(ConversionConstants.InvalidFormatMessage);
            if (dataOffset == 0)
                throw new AudioException(ConversionConstants.NoDataMessage);
        }

        /// <summary>
        /// Reads the format of the audio data.
        /// </summary>
        /// <returns>A pointer to the format (a WaveFormat and its subsequent fields).</returns>
        public override IntPtr ReadFormat()
        {
            if (format == IntPtr.Zero)
                format = AudioCompressionManager.CreateFormat(formatBytes);
            return format;
        }

        /// <summary>
        /// Reads all audio data.
        /// </summary>
        public override byte[] ReadData()
        {
            return ReadDataInBytes(0, dataLength);
        }

        /// <summary>
        /// Reads the audio data after skipping some seconds.
        /// </summary>
        public override byte[] ReadData(int skipSeconds)
        {
            return ReadData(skipSeconds, int.MaxValue);
        }

        /// <summary>
        /// Reads some seconds of audio data after skipping some seconds.
        /// </summary>
        /// <param name="skipSeconds">The seconds to skip.</param>
        /// <param name="readSeconds">The seconds to read; int.MaxValue reads to the end.</param>
        public override byte[] ReadData(int skipSeconds, int readSeconds)
        {
            WaveFormat wf = AudioCompressionManager.GetWaveFormat(ReadFormat());
            int skipBytes = AudioCompressionManager.SecondsToBytes(wf, skipSeconds);
            int readBytes = readSeconds == int.MaxValue ? int.MaxValue : AudioCompressionManager.SecondsToBytes(wf, readSeconds);
            return ReadDataInBytes(skipBytes, readBytes);
        }

        /// <summary>
        /// Reads the audio data after skipping some bytes.
        /// </summary>
        public override byte[] ReadDataInBytes(int skipBytes)
        {
            return ReadDataInBytes(skipBytes, int.MaxValue);
        }

        /// <summary>
        /// Reads some bytes of audio data after skipping some bytes.
        /// </summary>
        public override byte[] ReadDataInBytes(int skipBytes, int readBytes)
        {
            int toRead = Math.Min(readBytes, dataLength - skipBytes);
            if (toRead <= 0)
                return new byte[0];
            BaseStream.Seek(dataOffset + skipBytes, SeekOrigin.Begin);
            return ReadBytes(toRead);
        }

        /// <summary>
        /// Gets the length of the audio data in bytes.
        /// </summary>
        public override int GetLengthInBytes()
        {
            return dataLength;
        }

        /// <summary>
        /// Gets the length of the audio data in milliseconds.
        /// </summary>
        public override int GetDurationInMS()
        {
            return AudioCompressionManager.DataSizeToMilliseconds(
                AudioCompressionManager.GetWaveFormat(ReadFormat()), dataLength);
        }
    }
}
