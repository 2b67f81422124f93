/*
 * Event argument types for an encode: one carries progress readings (raw output line, frames per
 * second, percentage, current and total frames, index) and the other carries the EncodedVideo
 * result. Both are plain property bags, and nothing here computes or checks the values.
 */
using System;

namespace MinoTo.FFmpeg
{
    public class EncodeProgressEventArgs : EventArgs
    {
        private string _strConsoleBuffer;
        public string RawOutputLine
        {
            get { return _strConsoleBuffer; }
            set { _strConsoleBuffer = value; }
        }

        private short _sFPS;
        public short FPS
        {
            get { return _sFPS; }
            set { _sFPS = value; }
        }

        private short _sProgress;
        /// <summary>
        /// The percentage is stored as a short, so the raiser must narrow its computed value, and
        /// no 0-100 range is enforced here.
        /// </summary>
        public short Percentage
        {
            get { return _sProgress; }
            set { _sProgress = value; }
        }

        private long _lCurrentFrame;
        public long CurrentFrame
        {
            get { return _lCurrentFrame; }
            set { _lCurrentFrame = value; }
        }

        private long _lTotalFrames;
        public long TotalFrames
        {
            get { return _lTotalFrames; }
            set { _lTotalFrames = value; }
        }

        private int _Index;
        public int index
        {
            get { return _Index; }
            set { _Index = value; }
        }


    }

    public class EncodeFinishedEventArgs : EventArgs
    {
        private EncodedVideo _enVid;
        public EncodedVideo EncodedVideoInfo
        {
            get { return _enVid; }
            set { _enVid = value; }
        }
    }
}
