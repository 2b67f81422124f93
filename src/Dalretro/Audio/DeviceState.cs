namespace Dalretro.Audio
{
    /// <summary>
    /// The state of an audio device.
    /// </summary>
    public enum DeviceState
    {
        /// <summary>
        /// The device is closed.
        /// </summary>
        Closed,
        /// <summary>
        /// The device is opened.
        /// </summary>
        Opened,
        /// <summary>
        /// The device is stopped.
        /// </summary>
        Stopped,
        /// <summary>
        /// The device is paused.
        /// </summary>
        Paused,
        /// <summary>
        /// The device is playing or recording.
        /// </summary>
        InProgress
    }
}
