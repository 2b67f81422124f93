/*
 * Carries the mixer and control identifiers of a control-change notification from the native mixer
 * window to Mixer subscribers, as read-only values fixed at construction.
 */
using System;

namespace Dalretro.Audio
{
    public class ControlChangeEventArgs : System.EventArgs
    {
        private int mixerID;
        private int controlID;

        public ControlChangeEventArgs(int mixerID, int controlID)
        {
            this.mixerID = mixerID;
            this.controlID = controlID;
        }

        public int MixerID
        {
            get { return mixerID; }
        }

        public int ControlID
        {
            get { return controlID; }
        }
    }
}
