using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TrialReminder
{
	internal partial class AboutForm
	{
		/// <summary>
		/// Shows the trial version reminder and waits until the user closes it.
		/// </summary>
		internal static void ShowReminder()
		{
			using (AboutForm form = new AboutForm())
			{
				form.ShowDialog();
			}
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.logoPictureBox = new PictureBox();
			this.titleLabel = new Label();
			this.productLabel = new Label();
			this.versionLabel = new Label();
			this.copyrightLabel = new Label();
			this.descriptionLabel = new Label();
			this.infoLabel = new Label();
			this.homeLinkLabel = new LinkLabel();
			this.ordersLinkLabel = new LinkLabel();
			this.tipsLinkLabel = new LinkLabel();
			this.supportLinkLabel = new LinkLabel();
			this.okButton = new Button();
			this.toolTip = new ToolTip(this.components);
			this.SuspendLayout();

			this.logoPictureBox.Location = new Point(12, 12);
			this.logoPictureBox.Size = new Size(96, 96);
			this.logoPictureBox.TabStop = false;

			this.titleLabel.Font = new Font(this.Font.FontFamily, 12F, FontStyle.Bold);
			this.titleLabel.Location = new Point(120, 12);
			this.titleLabel.Size = new Size(300, 24);

			this.productLabel.Location = new Point(120, 40);
			this.productLabel.Size = new Size(300, 18);

			this.versionLabel.Location = new Point(120, 60);
			this.versionLabel.Size = new Size(300, 18);

			this.copyrightLabel.Location = new Point(120, 80);
			this.copyrightLabel.Size = new Size(300, 18);

			this.descriptionLabel.Location = new Point(120, 100);
			this.descriptionLabel.Size = new Size(300, 48);

			this.infoLabel.Location = new Point(12, 156);
			this.infoLabel.Size = new Size(408, 36);
			this.infoLabel.Text = "This is a trial version. Please visit our web site to order the full version.";

			LinkLabel[] links = { this.homeLinkLabel, this.ordersLinkLabel, this.tipsLinkLabel, this.supportLinkLabel };
			string[] texts = { "Home page", "Order", "Tips", "Support" };
			for (int i = 0; i < links.Length; i++)
			{
				links[i].Location = new Point(12 + i * 100, 200);
				links[i].Size = new Size(96, 18);
				links[i].TabIndex = i;
				links[i].Text = texts[i];
				links[i].LinkClicked += new LinkLabelLinkClickedEventHandler(this.OnLinkClicked);
			}

			this.okButton.DialogResult = DialogResult.OK;
			this.okButton.Location = new Point(345, 228);
			this.okButton.Size = new Size(75, 24);
			this.okButton.TabIndex = 4;
			this.okButton.Text = "OK";

			this.AcceptButton = this.okButton;
			this.CancelButton = this.okButton;
			this.ClientSize = new Size(432, 264);
			this.Controls.AddRange(new Control[] {
				this.logoPictureBox, this.titleLabel, this.productLabel, this.versionLabel,
				this.copyrightLabel, this.descriptionLabel, this.infoLabel, this.homeLinkLabel,
				this.ordersLinkLabel, this.tipsLinkLabel, this.supportLinkLabel, this.okButton });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ShowInTaskbar = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.ResumeLayout(false);
		}

		private static T GetAttribute<T>() where T : Attribute
		{
			object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);
			// Gives null when the assembly carries no attribute of type T; when there are several,
			// the first one found is used.
			return attributes.Length == 0 ? null : (T)attributes[0];
		}

		public string AssemblyTitle
		{
			get
			{
				AssemblyTitleAttribute title = GetAttribute<AssemblyTitleAttribute>();
				// A missing or empty title falls back to the code base file name without its
				// extension.
				return title != null && title.Title.Length != 0 ? title.Title
					: System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
			}
		}

		public string AssemblyVersion
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
		}

		public string AssemblyCopyright
		{
			get
			{
				AssemblyCopyrightAttribute copyright = GetAttribute<AssemblyCopyrightAttribute>();
				return copyright == null ? string.Empty : copyright.Copyright;
			}
		}

		public string AssemblyDescription
		{
			get
			{
				AssemblyDescriptionAttribute description = GetAttribute<AssemblyDescriptionAttribute>();
				return description == null ? string.Empty : description.Description;
			}
		}
	}
}
