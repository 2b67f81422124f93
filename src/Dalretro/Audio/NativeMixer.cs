using System;
using System.Windows.Forms;

namespace Dalretro.Audio
{
    /// <summary>
    /// The window that receives the mixer's control-change messages.
    /// </summary>
    internal class NativeMixer : NativeWindow
    {
        private const int MM_MIXM_CONTROL_CHANGE = 0x3D1;

        internal NativeMixer()
        {
            CreateParams cp = new CreateParams();
            cp.Caption = string.Empty;
            CreateHandle(cp);
        }

        public event Mixer.ControlChangeEventHandler ControlChange;

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == MM_MIXM_CONTROL_CHANGE && ControlChange != null)
                ControlChange(this, new ControlChangeEventArgs(m.WParam.ToInt32(), m.LParam.ToInt32()));
            base.WndProc(ref m);
        }
    }
}
