using System.Windows.Forms;

namespace Free_Ringtone_Maker
{
    /// <summary>
    /// The control that displays a file to be split.
    /// </summary>
    public class Mp3SplitterFileDisplay : UserControl
    {
    }
}
