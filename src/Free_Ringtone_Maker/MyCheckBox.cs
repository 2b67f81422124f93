/*
 * A CheckBox that ignores any AutoSize setting and keeps its text right-aligned. After the base
 * control paints, it draws its own check glyph over the left edge, sized to the client height.
 */
using System.Windows.Forms;
using System.Drawing;

namespace Free_Ringtone_Maker
{
    class MyCheckBox : CheckBox
    {

        public MyCheckBox()
            : base()
        {
            this.TextAlign = ContentAlignment.MiddleRight;
        }

        public override bool AutoSize
        {
            get { return base.AutoSize; }
            set { base.AutoSize = false; }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var rcClient = this.ClientSize;
            // The box is two pixels shorter than the client area and starts at y=1, so a
            // 20-pixel-high control gets an 18x18 box with one pixel clear above and below.
            int iSize = rcClient.Height - 2;
            var rcBox = new Rectangle(new Point(0, 1), new Size(iSize, iSize));

            ControlPaint.DrawCheckBox(e.Graphics, rcBox, this.Checked ? ButtonState.Normal | ButtonState.Checked : ButtonState.Normal);
        }
    }
}
