using System;
using System.IO;


namespace Dalretro.Audio
{
    /// <summary>
    /// Reads mp3 frames from the given input stream.
    /// </summary>
    [CLSCompliant(true)]
    public class Mp3Reader : AudioReader, IAudioReader
    {
        /// <summary>
        /// Constructs an Mp3Reader class.
        /// </summary>
        /// <param name="input">The stream to read from.</param>
        public Mp3Reader(Stream input)
            : base(input)
        {
        }

        // Bit rates in kbit/s
        // tabsel_123[lsf][layer][bitrate index]
        static short[,,] tabsel_123 =
            new short[,,]
            {
                {{0,32,64,96,128,160,192,224,256,288,320,352,384,416,448 },
                 {0,32,48,56, 64, 80, 96,112,128,160,192,224,256,320,384 },
                 {0,32,40,48, 56, 64, 80, 96,112,128,160,192,224,256,320 }},

                {{0,32,48,56, 64, 80, 96,112,128,144,160,176,192,224,256},
                 {0,8, 16,24, 32, 40, 48, 56, 64, 80, 96,112,128,144,160},
                 {0,8, 16,24, 32, 40, 48, 56, 64, 80, 96,112,128,144,160}},
            };

        // Sample rates of MPEG 2.5, (reserved), MPEG 2 and MPEG 1
        // s_freq[version][sampling frequency index]
        static int[,] s_freq =
            new int[,] 
            { 	
                {11025, 12000,  8000},
                {0, 	0, 	    0   },
                {22050, 24000, 16000},
                {44100, 48000, 32000}
            };

        private IntPtr format = IntPtr.Zero;
        private int headerOffset = 0;

        /// <summary>
        /// Extracts format information. Returns header.
        /// </summary>
        /// <returns>A pointer to the audio format.</returns>
        public override IntPtr ReadFormat()
        {
            BaseStream.Seek(0, SeekOrigin.Begin);

            if (format != IntPtr.Zero)
                return format;

            int blockSize = 1000;

            // Find the first 4 bytes frame 

            IntPtr headerFormat;
            byte[] bytes;
            int currPos = 0;

            while (true)
                try
                {
                    if (BaseStream.Position > 3)
                        BaseStream.Seek(-3, SeekOrigin.Current);

                    bytes = ReadBytes(blockSize);

                    if (bytes.Length <= 3)
                        throw new Mp3ReaderException("Error mp3 header");

                    for (int i = 0; i < bytes.Length - 3; i++)
                    {
                        if (IsFrameHeader(bytes, i))
                        {
                            headerFormat = CreateFormat(bytes, i);
                            if (headerFormat != IntPtr.Zero)
                            {
                                format = headerFormat;
                                headerOffset = currPos + i;

                                return headerFormat;
                            }
                        }
                    }

                    currPos += bytes.Length - 3;
                }
                catch (Exception e)
                {
                    throw new Mp3ReaderException("Error mp3 header");
                };

        }

        private static bool IsFrameHeader(byte[] bytes, int startIndex)
        {
            return (bytes[startIndex] == 0xff && (bytes[1 + startIndex] & 0xe0) == 0xe0 && (bytes[2 + startIndex] & 0xF0) != 0xF0);
        }

        private static IntPtr CreateFormat(byte[] bytes, int startIndex)
        {
            try
            {
                int channelMode, layer;

                channelMode = (bytes[3 + startIndex] >> 6) & 0x3;
                short channels = (short)((channelMode == 3) ? 1 : 2);

                int version = (bytes[1 + startIndex] >> 3) & 0x3;
                int lsf = (version == 3) ? 0 : 1;

                layer = (bytes[1 + startIndex] >> 1) & 0x3;
                int bitrateIndex = (bytes[2 + startIndex] >> 4) & 0xf;

                short kbps = tabsel_123[lsf, 3 - layer, bitrateIndex];

                int samplesPerSecondIndex = ((bytes[2 + startIndex] >> 2) & 0x3);
                int samplesPerSecond = s_freq[version, samplesPerSecondIndex];

                return AudioCompressionManager.GetMp3Format(channels,
                    kbps, samplesPerSecond);
            }
            catch (IndexOutOfRangeException e)
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Reads audio data and skip some seconds.
        /// </summary>
        /// <param name="skipSeconds">The seconds to skip.</param>
        /// <returns>Audio data.</returns>
        public override byte[] ReadData(int skipSeconds)
        {
            WaveFormat format =
                AudioCompressionManager.GetWaveFormat(ReadFormat());

            int skipBytes =
                AudioCompressionManager.SecondsToBytes(format,
                skipSeconds);
            return ReadDataInBytes(skipBytes);
        }

        /// <summary>
        /// Reads audio data and skip some bytes.
        /// </summary>
        /// <param name="skipBytes">The seconds to skip.</param>
        /// <returns>Audio data.</returns>
        public override byte[] ReadDataInBytes(int skipBytes)
        {
            BaseStream.Seek(skipBytes + headerOffset, SeekOrigin.Begin);
            int bytesToRead = (int)(BaseStream.Length - skipBytes - headerOffset);
            return ReadBytes(bytesToRead);
        }

        /// <summary>
        /// Reads all audio data.
        /// </summary>
        /// <returns>Audio data.</returns>
        public override byte[] ReadData()
        {
            return ReadData(0);
        }

        /// <summary>
        /// Reads a block of audio data and skip some seconds.
        /// </summary>
        /// <param name="skipSeconds">The second to skip.</param>
        /// <param name="readSeconds">The second to read.</param>
        /// <returns>Audio data.</returns>
        public override byte[] ReadData(int skipSeconds, int readSeconds)
        {
            IntPtr format = ReadFormat();
            WaveFormat waveFormat = AudioCompressionManager.GetWaveFormat(format);
            int skipBytes = AudioCompressionManager.SecondsToBytes(waveFormat, skipSeconds) + headerOffset;
            int readBytes = (readSeconds == int.MaxValue) ? int.MaxValue : AudioCompressionManager.SecondsToBytes(waveFormat, readSeconds);

            int length = (int)BaseStream.Length;
            int toRead = length - skipBytes;

            if (length == -1 || toRead <= 0)
                return new byte[] { };

            if (toRead > readBytes)
                toRead = readBytes;

            byte[] bytes = new byte[toRead];

            BaseStream.Seek(skipBytes, SeekOrigin.Begin);

            base.Read(bytes, 0, toRead);

            return bytes;
        }

        /// <summary>
        /// Reads a block of audio data and skip some bytes.
        /// </summary>
        /// <param name="skipBytes">The byte to skip.</param>
        /// <param name="readBytes">The byte to read.</param>
        /// <returns>Audio data.</returns>
        public override byte[] ReadDataInBytes(int skipBytes, int readBytes)
        {
            ReadFormat();

            skipBytes += headerOffset;

            int length = (int)BaseStream.Length;
            int toRead = length - skipBytes;

            if (length == -1 || toRead <= 0)
                return new byte[] { };

            if (toRead > readBytes)
                toRead = readBytes;

            byte[] bytes = new byte[toRead];

            BaseStream.Seek(skipBytes, SeekOrigin.Begin);

            base.Read(bytes, 0, toRead);

            return bytes;
        }

        /// <summary>
        /// Gets the length in bytes of the audio data contained in this source.
        /// </summary>
        /// <returns>The length in bytes of the audio data contained in this source.</returns>
        public override int GetLengthInBytes()
        {
            ReadFormat();
            return (int)(BaseStream.Length - headerOffset);
        }

        /// <summary>
        /// Gets the duration in milliseconds of the audio data contained in this source.
        /// </summary>
        /// <returns>The duration in milliseconds of the audio data contained in this source.</returns>
        public override int GetDurationInMS()
        {
            IntPtr format = ReadFormat();
            WaveFormat waveFormat = AudioCompressionManager.GetWaveFormat(format);
            int toRead = (int)(BaseStream.Length) - headerOffset;
            long duration = (toRead * 1000L) / waveFormat.nAvgBytesPerSec;

            return (int)duration;
        }
    }

    /// <summary>
    /// Represents errors that occur when reading MP3.
    /// </summary>
    [Serializable()]
    public class Mp3ReaderException : AudioException
    {
        private string err = "";

        /// <summary>
        /// Constructs a Mp3ReaderException with error message.
        /// </summary>
        /// <param name="message">The error message</param>
        public Mp3ReaderException(string message)
        {
            err = message;
        }

        /// <summary>
        /// Constructs a Mp3ReaderException.
        /// </summary>
        public Mp3ReaderException()
            : this("")
        {
        }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        public override string Message
        {
            get
            {
                return err;
            }
        }
    }
}
