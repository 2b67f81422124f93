namespace Dalretro.Audio
{
    /// <summary>
    /// Time formats of a device position (the wType of MMTIME).
    /// </summary>
    public enum TimeFormat
    {
        /// <summary>
        /// Milliseconds.
        /// </summary>
        Milliseconds = 0x1,
        /// <summary>
        /// Number of waveform-audio samples.
        /// </summary>
        Samples = 0x2,
        /// <summary>
        /// Current byte offset from beginning of the file.
        /// </summary>
        Bytes = 0x4,
        /// <summary>
        /// SMPTE time.
        /// </summary>
        Smpte = 0x8,
        /// <summary>
        /// MIDI time.
        /// </summary>
        Midi = 0x10,
        /// <summary>
        /// Ticks within a MIDI stream.
        /// </summary>
        Ticks = 0x20
    }
}
