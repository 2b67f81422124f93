using System;
using System.Runtime.InteropServices;

namespace Dalretro.Audio
{
    /// <summary>
    /// The WaveFormat structure defines the format of waveform-audio data (the first 16 bytes of every format).
    /// </summary>
    [CLSCompliant(true)]
    [StructLayout(LayoutKind.Sequential)]
    public struct WaveFormat
    {
        /// <summary>
        /// Waveform-audio format type, for example PCM = 1 or MPEG Layer-3 = 85.
        /// </summary>
        public short wFormatTag;
        /// <summary>
        /// Number of channels: 1 - mono, 2 - stereo.
        /// </summary>
        public short nChannels;
        /// <summary>
        /// Sample rate, in samples per second.
        /// </summary>
        public int nSamplesPerSec;
        /// <summary>
        /// Required average data-transfer rate, in bytes per second.
        /// </summary>
        public int nAvgBytesPerSec;
        /// <summary>
        /// Block alignment, in bytes: the minimum atomic unit of data.
        /// </summary>
        public short nBlockAlign;
        /// <summary>
        /// Bits per sample.
        /// </summary>
        public short wBitsPerSample;
    }
}
