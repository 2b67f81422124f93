using System;
using System.Text;
using System.ComponentModel;
using System.Drawing;


namespace Dalretro.Audio
{
    /// <summary>
    /// Windows Media Audio Player class. Plays .wav, .mp3, .ogg, .m4a and other formats that installed on 
    /// system.
    /// </summary>
    [ToolboxBitmap(typeof(Player), "Bitmap.Player.ico"), CLSCompliant(true)]
    public class Player : Component
    {
        private string fileName = string.Empty;

        /// <summary>
        /// Constructs the Player class.
        /// </summary>
       public Player()
        {
        }

        /// <summary>
        /// Gets or sets file name for playing.
        /// </summary>
       [Description("Gets or sets file name for playing.")]
        public string FileName
        {
            get
            {
                return fileName;
            }
            set
            {
                fileName = value;
            }
        }

        /// <summary>
        /// Pause audio playing.
        /// </summary>
        /// <returns></returns>
        public int Pause()
        {
            return AcmInterop.mciSendString(AudioCompressionManager.PauseSongCommand + "\"" + fileName + "\"",
                null, 0, 0);
        }

        /// <summary>
        /// Play audio.
        /// </summary>
        /// <returns>Error code.</returns>
        public int Play()
        {
            int ret = Close();

            ret = AcmInterop.mciSendString("play \"" + fileName + "\"",
                null, 0, 0);

            ret = AcmInterop.mciSendString(AudioCompressionManager.PlaySongCommand + "\"" + fileName + "\"", null, 0, 0);

            return ret;
        }

        /// <summary>
        /// Stop audio playing.
        /// </summary>
        /// <returns>Error code.</returns>
        public int Stop()
        {
            return AcmInterop.mciSendString(AudioCompressionManager.StopSongCommand + "\"" + fileName + "\"", null, 0, 0);
        }

        /// <summary>
        /// Close audio file.
        /// </summary>
        /// <returns>Error code.</returns>
        public int Close()
        {
            int ret = AcmInterop.mciSendString(AudioCompressionManager.CloseSongCommand + "\"" + fileName + "\"",
                null, 0, 0);
            return ret;
        }

        /// <summary>
        /// Resume playing a paused audio.
        /// </summary>
        /// <returns>Error code.</returns>
        public int Resume()
        {
            return AcmInterop.mciSendString(AudioCompressionManager.ResumeSongCommand + "\"" + fileName + "\"", null, 
                0, 0);
        }

        /// <summary>
        /// Gets the current device name being used to play.
        /// </summary>
       [Description("Gets the current device name being used to play.")]
        public string DeviceName
        {
            get
            {
                int size = 128;

                StringBuilder buffer = new StringBuilder(size);

                AcmInterop.mciSendString("status \"" + fileName + "\" devicename wait",
                    buffer, size, 0);

                return buffer.ToString();
            }
        }

        /// <summary>
        /// Gets or Sets the current speed of the device in frames per second.
        /// </summary>
       [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Description("Gets or Sets the current speed of the device in frames per second.")]
        public int Speed
        {
            get
            {
                try
                {
                    int size = 128;
                    StringBuilder buffer = new StringBuilder(size);

                    AcmInterop.mciSendString("status \"" + fileName + "\" speed",
                        buffer, size, 0);

                    return int.Parse(buffer.ToString());
                }
                catch
                {
                    return -1;
                }
            }
            set
            {
                string command = "set \"" + fileName + "\" speed " + value;

                AcmInterop.mciSendString(command, null, 0, 0);
            }
        }

        /// <summary>
        /// Gets or sets the average volume to the left and right speaker.
        /// </summary>
       [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Browsable(false), Description("Gets or sets the average volume to the left and right speaker.")]
        public int Volume
        {
            get
            {
                try
                {
                    int size = 128;
                    StringBuilder buffer = new StringBuilder(size);

                    AcmInterop.mciSendString("status \"" + fileName + "\" volume",
                        buffer, size, 0);

                    return int.Parse(buffer.ToString());
                }
                catch
                {
                    return -1;
                }
            }
            set
            {
                string command = "set \"" + fileName + "\" volume " + value;

                AcmInterop.mciSendString(command, null, 0, 0);
            }
        }

        /// <summary>
        /// Gets or sets the average volume to the left speaker.
        /// </summary>
       [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Description("Gets or sets the average volume to the left speaker."), Browsable(false)]
        public int LeftVolume
        {
            get
            {
                try
                {
                    int size = 128;
                    StringBuilder buffer = new StringBuilder(size);

                    AcmInterop.mciSendString("status \"" + fileName + "\" left volume",
                        buffer, size, 0);

                    return int.Parse(buffer.ToString());
                }
                catch
                {
                    return -1;
                }
            }
            set
            {
                string command = "set \"" + fileName + "\" left volume " + value;

                AcmInterop.mciSendString(command, null, 0, 0);
            }
        }

        /// <summary>
        /// Gets or sets the average volume to the right speaker.
        /// </summary>
       [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), Description("Gets or sets the average volume to the right speaker."), Browsable(false)]
        public int RightVolume
        {
            get
            {
                try
                {
                    int size = 128;
                    StringBuilder buffer = new StringBuilder(size);

                    AcmInterop.mciSendString("status \"" + fileName + "\" right volume",
                        buffer, size, 0);

                    return int.Parse(buffer.ToString());
                }
                catch
                {
                    return -1;
                }
            }
            set
            {
                string command = "set \"" + fileName + "\" right volume " + value;

                AcmInterop.mciSendString(command, null, 0, 0);
            }
        }

        /// <summary>
        /// Gets the current position in milliseconds.
        /// </summary>
        [Description("Gets the current position in milliseconds.")]
        public int PositionInMS
        {
            get
            {
                try
                {
                    int size = 128;
                    StringBuilder buffer = new StringBuilder(size);

                    AcmInterop.mciSendString("set wave time format ms",
                        null, 0, 0);

                    AcmInterop.mciSendString("status \"" + fileName + "\" position",
                        buffer, size, 0);

                    return int.Parse(buffer.ToString());
                }
                catch
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Change current position.
        /// </summary>
        /// <param name="mS">The new position in milliseconds.</param>
        /// <returns>Error code.</returns>
        public int ChangePosition(int mS)
        {
            if (IsPlaying)
                return AcmInterop.mciSendString("play \"" + fileName + "\" from " + mS,
                null, 0, 0);
            else
                return AcmInterop.mciSendString("set \"" + fileName + "\" position " + mS, 
                    null, 0, 0);
        }

        /// <summary>
        /// Returns true if playing or false otherwise.
        /// </summary>
        [Description("Returns true if playing or false otherwise.")]
        public bool IsPlaying
        {
            get
            {
                return Status == @"playing";
            }
        }

        /// <summary>
        /// Gets current device status.
        /// </summary>
       [Description("Gets current device status.")]
        public string Status
        {
            get
            {
                int size = 128;
                StringBuilder buffer = new StringBuilder(size);

                AcmInterop.mciSendString("status \"" + fileName + "\" mode",
                    buffer, size, 0);

                return buffer.ToString();
            }
        }

        /// <summary>
        /// Close sound devices.
        /// </summary>
        /// <returns>Return error code.</returns>
        public int CloseAudioDevices()
        {
            return AcmInterop.mciSendString(AudioCompressionManager.CloseAllCommand, null,
                0, 0);
        }

        /// <summary>
        /// Returns audio file duration in milliseconds.
        /// </summary>
       [Description("Gets audio file duration in milliseconds.")]
        public int DurationInMS
        {
            get
            {

                try
                {
                    int size = 128;
                    StringBuilder buffer = new StringBuilder(size);

                    AcmInterop.mciSendString("status \"" + fileName + "\" length",
                        buffer, size, 0);

                    return int.Parse(buffer.ToString());
                }
                catch
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Retrieves text descriptions for Waveform audio and Audio compression manager errors.
        /// </summary>
        /// <param name="err">The err.</param>
        /// <returns>Error message.</returns>
        public static string GetErrorString(int err)
        {
            int size = 256;

            StringBuilder buffer = new StringBuilder(size);

            AcmInterop.waveOutGetErrorText(err, buffer, size);

            return buffer.ToString();
        }
    }
}
