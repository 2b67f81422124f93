using System;
using System.IO;
using System.ComponentModel;


namespace Dalretro.Audio
{
    /// <summary>
    /// Writes an audio data to the headerless stream. Slinear, Gsm, A-law, mu-law etc.
    /// </summary>
    [Description("Writes an audio data to the headerless stream. Slinear, Gsm, A-law, mu-law etc."), CLSCompliant(true)]
    public class RawWriter : AudioWriter
    {
        /// <summary>
        /// Constructs RawWriter with a specified audio stream.
        /// </summary>
        /// <param name="output">The destination stream.</param>
        public RawWriter(Stream output)
            : base(output)
        {
        }

        /// <summary>
        /// Writes an audio data to the headerless stream.
        /// </summary>
        /// <param name="buffer">An array of bytes which contains PCM data.</param>
        public override void WriteData(byte[] buffer)
        {
            int count = buffer.Length;

            if (count == 0)
                return;

            base.Seek(0, SeekOrigin.End);
            Write(buffer);
        }
    }
}
