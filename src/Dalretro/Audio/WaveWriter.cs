using System;
using System.IO;

namespace Dalretro.Audio
{
    /// <summary>
    /// Writes a RIFF WAVE stream with a given format.
    /// </summary>
    [CLSCompliant(true)]
    public class WaveWriter : AudioWriter
    {
        private byte[] format;
        private long dataSizeOffset;
        private int dataLength;

        /// <summary>
        /// Constructs a WaveWriter and writes the headers to the given stream.
        /// </summary>
        /// <param name="output">The destination stream.</param>
        /// <param name="format">The whole format structure, as AudioCompressionManager.FormatBytes gives it.</param>
        public WaveWriter(Stream output, byte[] format)
            : base(output)
        {
            this.format = format;
            Write("RIFF".ToCharArray());
            Write(0);
            Write("WAVE".ToCharArray());
            Write("fmt ".ToCharArray());
            Write(format.Length);
            Write(format);
            if ((format.Length & 1) == 1)
                Write((byte)0);
            Write("data".ToCharArray());
            dataSizeOffset = BaseStream.Position;
            Write(0);
            UpdateSizes();
        }

        /// <summary>
        /// Gets a copy of the format (a pointer to a WaveFormat and its subsequent fields).
        /// </summary>
        public IntPtr GetFormat()
        {
            return AudioCompressionManager.CreateFormat(format);
        }

        /// <summary>
        /// Appends audio data to the data chunk.
        /// </summary>
        public override void WriteData(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
                return;
            Seek(0, SeekOrigin.End);
            Write(buffer);
            dataLength += buffer.Length;
            UpdateSizes();
        }

        private void UpdateSizes()
        {
            Seek(4, SeekOrigin.Begin);
            Write((int)(dataSizeOffset + 4 - 8 + dataLength));
            Seek((int)dataSizeOffset, SeekOrigin.Begin);
            Write(dataLength);
            Seek(0, SeekOrigin.End);
            Flush();
        }
    }
}
