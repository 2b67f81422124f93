using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing.Design;

namespace Dalretro.Audio
{
	/// <summary>
	/// A sound level meter is a control that allows audio signal 
	/// level to be viewed. The sound level meter draws a horizontal 
	/// line across the middle of the screen from left to right. If 
	/// the input sound level departs from zero, the line is deflected 
	/// either upwards or downwards.
	/// </summary>
	[ToolboxBitmap(typeof(SoundLevelMeter), "Bitmap.SoundLevelMeter.ico")]
	[Description("A sound level meter is a component that allows audio signal level to be viewed. The sound level meter draws a horizontal line across the middle of the screen from left to right. If the input sound level departs from zero, the line is deflected either upwards or downwards.")]
	public class SoundLevelMeter : Control
	{
		private const int WS_EX_CONTROLPARENT = 0x10000;
		private const int WS_EX_CLIENTEDGE = 0x200;
		private const int WS_BORDER = 0x800000;

		private bool ownerDraw = false;
		private short[] data = new short[0];
		private BorderStyle borderStyle;

		/// <summary>
		/// Initializes a new instance of the <see cref="SoundLevelMeter"/> class.
		/// </summary>
		public SoundLevelMeter()
		{
			SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | 
						ControlStyles.DoubleBuffer, true);
			SetStyle (ControlStyles.ResizeRedraw,  true);
			this.BorderStyle = BorderStyle.Fixed3D;
			this.BackColor = System.Drawing.Color.Black;
			this.ForeColor = System.Drawing.Color.Lime;
		}

		private void DrawLine(Graphics g, Rectangle rect, short[] buffer)
		{
			/*
			* Очистить
			*/
			g.Clear(this.BackColor);

			/*
			* Создать перо для отрисовки
			*/

			Pen pen = new Pen(this.ForeColor, 1);

			int height = rect.Height;
			int halfH = height / 2;

			if (buffer.Length < 2)
			{
				DrawLine (g, pen, rect.Width, halfH);
			}
			else
			{
				int max = 65536;

				Point[] points = new Point[buffer.Length];

				int xStep;

				// How far offset the next pixel along the x-grid
				if (rect.Width > this.data.Length)
					xStep = rect.Width / this.data.Length;
				else
					xStep = 1;

				/*
				* Создадим массив точек отрисовки линии
				* для метода Graphics.DrawLines
				*/
				for(int i = 0; i < this.data.Length; i++)
				{
					int y = halfH - height * this.data[i] / max;

					points[i].X = (i < this.data.Length - 1) ? xStep * i : rect.Width;
					points[i].Y = y;
				}

				g.DrawLines(pen, points);
			}
			pen.Dispose();
		}	

		private void DrawLine(Graphics g, Pen pen, int w, int h)
		{
			g.DrawLine (pen, 0, h, w, h);
		}
		private void DrawBitmap(Graphics g, Rectangle rect, short[] buffer)
		{
			/*
			* Очистить
			*/
			g.Clear(this.BackColor);

			/*
			* Создать перо для отрисовки
			*/
			Pen pen = new Pen(this.ForeColor, 1);

			int height = rect.Height;
			int halfH = height / 2;

			if (buffer.Length == 0)
			{
				DrawLine (g, pen, rect.Width, halfH);
			}
			else
			{
				int max = 65536;

				Rectangle[] points = new Rectangle[buffer.Length];

				for(int i = 0; i < buffer.Length; i++)
				{
					{
						/*
						* Ось X сдвигается на единицу
						*/

						/*
						* Ось Y соответсвует полученному 
						* значению массива buffer
						*/

						int hY = height * Math.Abs((int) buffer[i]) / max;
						int y = halfH - hY;

						points[i] = new Rectangle(i, y, 1, hY*2);
					}
				}
				g.FillRectangles (new SolidBrush(pen.Color), points);
			}
		}

		/// <summary>
		/// Raises the <see cref="Control.Paint"/> event.
		/// </summary>
		protected override void OnPaint(PaintEventArgs pe)
		{
			if (!this.ownerDraw)
			{
				DrawLine(pe.Graphics, this.ClientRectangle, this.data);
			}
			base.OnPaint (pe);
		}

		/// <summary>
		/// Draw your form manually.
		/// </summary>
		public bool OwnerDraw
		{
			get { return this.ownerDraw; }
			set { this.ownerDraw = value; }
		}
		/// <summary>
		/// Get or set data to draw.
		/// </summary>
		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public short[] Data
		{
			get
			{
				return data;
			}
			set
			{
				this.DrawData (value);
			}
		}

		private void DrawData(short[] data)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new DataDrawHandler (DrawData), new object[] {data});
			}
			else
			{
				this.data = data;

				if (this.data == null)
				{
					this.data = new short[0];
				}

				this.Refresh();
			}

		}

		#region BorderStyle
		/// <summary>
		/// Gets or sets the border style for the control.
		/// </summary>
		[DefaultValue(BorderStyle.Fixed3D)]
		[Description("Gets or sets the border style for the control.")]
		public BorderStyle BorderStyle 
		{
			get { return this.borderStyle; }
			set 
			{
				if (this.borderStyle != value) 
				{
					if (!Enum.IsDefined(typeof(BorderStyle), value)) 
					{
						throw new InvalidEnumArgumentException("value", (int)value, typeof(BorderStyle));
					}
					this.borderStyle = value;
					this.UpdateStyles();
				}
			}
		}

		/// <summary>
		/// Gets the window creation parameters with the border style applied.
		/// </summary>
		protected override CreateParams CreateParams 
		{
			get 
			{
				CreateParams createParams = base.CreateParams;
				// always turn off client edge styles, we handle this.
				createParams.ExStyle |= WS_EX_CONTROLPARENT;
				createParams.ExStyle &= (~WS_EX_CLIENTEDGE);
				createParams.Style &= (~WS_BORDER);
				switch(this.borderStyle) 
				{
					case BorderStyle.FixedSingle:
						createParams.Style |= WS_BORDER;
						break;
					case BorderStyle.Fixed3D:
						createParams.ExStyle |= WS_EX_CLIENTEDGE;
						break;
				}
				return createParams;
			}
		}
		#endregion

		#region Nested Types
		private delegate void DataDrawHandler(short[] data);
		#endregion
	}
}
