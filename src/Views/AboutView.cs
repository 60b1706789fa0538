/*
 * Builds a fixed-size about dialog showing a logo, a title and the executing assembly's version.
 * The constructor takes the title from the "appTitle" translation, falls back to the product name
 * when it is missing or empty, and draws the logo from the form icon. Suicide arms a timer whose
 * first tick stops it and closes the form; OK is both the accept and the cancel button.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

using Pelritro.Jaltelio.Commissining.App.Utils;

namespace Pelritro.Jaltelio.Commissining.App.Views
{
    /// <summary>
    /// The about box: logo, program title and version. Shown from Help > About, and at start as a
    /// splash that closes itself (Suicide).
    /// </summary>
    public class AboutView : Form
    {
        #region Members

        private IContainer components;

        private PictureBox picLogo;
        private Label lblTitle;
        private Label lblVersion;
        private Button btnOk;
        private System.Windows.Forms.Timer tmrSuicide;

        #endregion

        #region Init

        public AboutView()
        {
            InitializeComponent();

            string title;
            if (!Locale.Translations.TryGetValue("appTitle", out title) || string.IsNullOrEmpty(title))
            {
                title = Application.ProductName;
            }

            this.Text = title;
            lblTitle.Text = title;
            lblVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString();

            this.Icon = Resource.Jaltelio_Logo;
            // ToBitmap makes a new image that the picture box holds, which is why Dispose frees
            // picLogo.Image.
            picLogo.Image = this.Icon.ToBitmap();
        }

        #endregion

        #region Suicide

        /// <summary>
        /// Closes the form by itself after the given time.
        /// </summary>
        public void Suicide(int milliseconds)
        {
            // Timer rejects an interval below 1 ms, so zero or a negative value throws here.
            tmrSuicide.Interval = milliseconds;
            tmrSuicide.Start();
        }

        private void tmrSuicide_Tick(object sender, EventArgs e)
        {
            // Stopping first means no later tick tries to close the form again.
            tmrSuicide.Stop();
            this.Close();
        }

        #endregion

        #region WinForms generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }

                // The logo bitmap is not part of components, so it is freed separately.
                if (picLogo.Image != null)
                {
                    picLogo.Image.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.picLogo = new System.Windows.Forms.PictureBox();
            this.lblTitle = new System.Windows.Forms.Label();
            this.lblVersion = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.tmrSuicide = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // picLogo
            // 
            this.picLogo.Location = new System.Drawing.Point(20, 20);
            this.picLogo.Name = "picLogo";
            this.picLogo.Size = new System.Drawing.Size(64, 64);
            this.picLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.picLogo.TabIndex = 0;
            this.picLogo.TabStop = false;
            // 
            // lblTitle
            // 
            this.lblTitle.Font = new System.Drawing.Font(System.Drawing.SystemFonts.DefaultFont.FontFamily, 12F, System.Drawing.FontStyle.Bold);
            this.lblTitle.Location = new System.Drawing.Point(100, 20);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(300, 40);
            this.lblTitle.TabIndex = 1;
            this.lblTitle.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lblVersion
            // 
            this.lblVersion.Location = new System.Drawing.Point(100, 64);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new System.Drawing.Size(300, 20);
            this.lblVersion.TabIndex = 2;
            this.lblVersion.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // btnOk
            // 
            this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnOk.Location = new System.Drawing.Point(325, 100);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(75, 26);
            this.btnOk.TabIndex = 3;
            this.btnOk.Text = "OK";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // tmrSuicide
            // 
            this.tmrSuicide.Tick += new System.EventHandler(this.tmrSuicide_Tick);
            // 
            // AboutView
            // 
            this.AcceptButton = this.btnOk;
            this.CancelButton = this.btnOk;
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(420, 140);
            this.Controls.Add(this.picLogo);
            this.Controls.Add(this.lblTitle);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.btnOk);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutView";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)(this.picLogo)).EndInit();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
