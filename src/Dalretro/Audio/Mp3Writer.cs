using System;
using System.IO;
using System.ComponentModel;


namespace Dalretro.Audio
{
    /// <summary>
    /// Writes MP3 data to the stream.
    /// </summary>
    [Description("Writes MP3 data to the stream."), CLSCompliant(true)]
    public class Mp3Writer : AudioWriter
    {
        /// <summary>
        /// Constructs Mp3Writer.
        /// </summary>
        /// <param name="output">The destination stream.</param>
        public Mp3Writer(Stream output)
            : base(output)
        {
        }

        /// <summary>
        /// Writes a sequence of bytes to the current stream and advances the current position within this stream by the number of bytes written.
        /// </summary>
        /// <param name="buffer">An array of bytes. This method copies count bytes from buffer to the current stream.</param>
        public override void WriteData(byte[] buffer)
        {
            int count = buffer.Length;

            if (count == 0)
                return;

            base.Seek(0, SeekOrigin.End);
            base.Write(buffer);
        }
    }
}
