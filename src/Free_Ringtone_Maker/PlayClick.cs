/*
 * Event arguments that hand one Mp3SplitterFileDisplay instance to a handler.
 */
using System;

namespace Free_Ringtone_Maker
{
    public class PlayClick : EventArgs
    {
        public Mp3SplitterFileDisplay mp3splitterdisplay;
    }
}
