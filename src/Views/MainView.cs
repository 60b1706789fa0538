/*
 * Builds a Windows Forms window with a menu, a searchable combo box, a read-only code box, a start
 * button, a progress bar and a log box, and ties them to a MainViewModel. The constructor creates
 * the controls, fills the language menu from Locale, applies DPI scaling and the background, then
 * passes a nested BindingAccessor to UseDataBinding. BindingAccessor maps view-model properties
 * onto control properties and control clicks onto view-model commands. On Load it also shows an
 * AboutView, hooks the combo key handlers and hands the view model the UI SynchronizationContext.
 * Composited painting, reflective double buffering, layout suspension during resize and a window
 * lock while scrolling the log all reduce redraw work.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using System.Reflection;
using System.Runtime.InteropServices;

using Pelritro.Jaltelio.Commissining.App;
using Pelritro.Jaltelio.Commissining.App.Utils.DataBinding;
using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Commissining.App.Utils.Views;

using Pelritro.Jaltelio.Commissining.App.Views;

namespace Pelritro.Jaltelio.Commissining.App.Views
{
    public class MainView : Form
    {
        /// <summary>
        /// Extended window style flag that CreateParams ORs in, so Windows paints the form and all
        /// its child windows bottom-to-top into one off-screen buffer.
        /// </summary>
        private const int WS_EX_COMPOSITED = 0x02000000;   

        /// <summary>
        /// DoubleBuffered is protected on Control, so it is set through reflection for controls
        /// this form does not subclass. In a terminal server (remote desktop) session the method
        /// returns without changing anything.
        /// </summary>
        public static void SetDoubleBuffered(Control c)
        {
            if (SystemInformation.TerminalServerSession)
                return;

            // NonPublic | Instance is needed because the property is protected; the null index
            // argument to SetValue fits a non-indexed property.
            PropertyInfo aProp = typeof(Control).GetProperty(
                    "DoubleBuffered",
                    BindingFlags.NonPublic | BindingFlags.Instance);

            aProp.SetValue(c, true, null);
        }

        /// <summary>
        /// Win32 call: a window handle suspends drawing in that window, and IntPtr.Zero releases
        /// the lock. Only one window can be locked at a time.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool LockWindowUpdate(IntPtr hWndLock);

        /// <summary>
        /// Created once in the constructor; the menu handlers and BindingAccessor's Enter-key
        /// search both call into it.
        /// </summary>
        private MainViewModel ViewModel { get; set; }

        /// <summary>
        /// InitializeComponent must run first because InitializeLocale and the binding setup write
        /// into the controls it creates.
        /// </summary>
        public MainView()
        {
            // This call is required by the Windows Form Designer.
            InitializeComponent();
            InitializeLocale();

            // Replaces the Font scaling chosen in InitializeComponent with DPI scaling;
            // PerformAutoScale applies it immediately, not at the next layout.
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.PerformAutoScale();
            this.Icon = Resource.Jaltelio_Logo;
            this.BackgroundImage = Resource.Jaltelio_wallpaper;

            if ((this.CurrentAutoScaleDimensions.Width == 96) && (this.CurrentAutoScaleDimensions.Height == 96))
                this.BackgroundImageLayout = ImageLayout.Stretch;
            else
                this.BackgroundImageLayout = ImageLayout.Tile;

            this.BackgroundImageLayout = ImageLayout.Stretch;
            // The view model exists only from here on, after locale and scaling, so it receives
            // the form with its controls already built and captioned.
            ViewModel = new MainViewModel();
            this.UseDataBinding(new BindingAccessor(this, ViewModel));

            // Only these containers and busy controls get the flag; the form itself is set
            // DoubleBuffered in InitializeComponent.
            SetDoubleBuffered(gbxProgram);
            SetDoubleBuffered(tableLayoutPanel1);
            SetDoubleBuffered(flowLayoutPanel1);
            SetDoubleBuffered(pbarProgramUploadProgress);
            SetDoubleBuffered(txtLog);


        }

        /// <summary>
        /// Read when the window handle is created. Starting from base.CreateParams keeps every
        /// other style and adds only the composited bit.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= WS_EX_COMPOSITED;
                return cp;
            }
        }

        /// <summary>
        /// Layout stays suspended for the whole drag so children are laid out once at the end, not
        /// at every size step; it pairs with OnResizeEnd.
        /// </summary>
        protected override void OnResizeBegin(EventArgs e)
        {
            SuspendLayout();
            base.OnResizeBegin(e);
        }

        /// <summary>
        /// ResumeLayout() with no argument also performs any layout that was deferred during the
        /// drag.
        /// </summary>
        protected override void OnResizeEnd(EventArgs e)
        {
            ResumeLayout();
            base.OnResizeEnd(e);
        }

        /// <summary>
        /// If Locale lists languages, the designer's English entry is removed and one item is added
        /// per language. For example, "Italiano" becomes an item named "italianoToolStripMenuItem".
        /// With an empty list the designer entry stays. Captions are refreshed either way.
        /// </summary>
        private void InitializeLocale()
        {
            if (Locale.AvailableLanguages.Count > 0)
            {
                languageToolStripMenuItem.DropDownItems.Clear();
                foreach (var lang in Locale.AvailableLanguages)
                {
                    var menuItem = new ToolStripMenuItem()
                    {
                        Name = lang.ToLower() + "ToolStripMenuItem",
                        Size = new System.Drawing.Size(152, 22),
                        Text = lang
                    };

                    // Every language item shares one handler, which reads the clicked item's Text,
                    // so Text must stay exactly the language name Locale expects.
                    menuItem.Click += new System.EventHandler(menuItem_Click);
                    languageToolStripMenuItem.DropDownItems.Add(menuItem);
                }
            }

            UpdateUiLocale();
        }

        /// <summary>
        /// Any exception from UpdateLocale or from a translation lookup is swallowed. Captions
        /// already set by UpdateUiLocale before the failure keep their new text.
        /// </summary>
        private void menuItem_Click(object sender, EventArgs e)
        {
            try
            {
                Locale.UpdateLocale(((ToolStripMenuItem)sender).Text);
                UpdateUiLocale();
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Sets each caption from Locale.Translations by a fixed key. A key added here must also
        /// exist in every language's table.
        /// </summary>
        private void UpdateUiLocale()
        {
            this.Text = Locale.Translations["appTitle"];
            configToolStripMenuItem.Text = Locale.Translations["mnuConfig"];
            toolsToolStripMenuItem.Text = Locale.Translations["mnuTools"];
            hELPToolStripMenuItem.Text = Locale.Translations["mnuHelp"];
            aboutToolStripMenuItem.Text = Locale.Translations["mnuAbout"];
            generalToolStripMenuItem.Text = Locale.Translations["mnuGeneral"];
            languageToolStripMenuItem.Text = Locale.Translations["mnuLanguage"];
            communicationToolStripMenuItem.Text = Locale.Translations["mnuCommunication"];
            synchronizeWithJaltelioRepositoryToolStripMenuItem.Text = Locale.Translations["mnuSynch"];
            synchronizeWithOfflineRepositoryToolStripMenuItem.Text = Locale.Translations["mnuSynchOffline"];
            gbxProgram.Text = Locale.Translations["mvGbxProgram"];
            lblPumpCode.Text = Locale.Translations["mvLblPumpCode"];
            lblDriveCode.Text = Locale.Translations["mvLblDriveCode"];

            // A black foreground is taken as a real path and left as is. Any other colour, such as
            // the designer's Silver, marks placeholder text that is safe to translate.
            if (txtProgramPath.ForeColor != Color.Black)
                txtProgramPath.Text = Locale.Translations["txtSelectProgram"];

            btnStartFirmwareUpload.Text = Locale.Translations["btnStartFirmwareUpload"];
            btnSelectProgram.Text = Locale.Translations["btnSelect"];
            label1.Text = Locale.Translations["lblProgress"];
            cbxFlashVerifyAlso.Text = Locale.Translations["cbxAlsoVerify"];
            lblLog.Text = Locale.Translations["mvLblLog"];
            lnkSaveLog.Text = Locale.Translations["mvLblSaveLog"];
            lnkClearLog.Text = Locale.Translations["mvLblClearLog"];
        }

        /// <summary>
        /// A modal form is not disposed when it closes, so Dispose is called after ShowDialog
        /// returns.
        /// </summary>
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutView view = new AboutView();
            view.ShowDialog();
            view.Dispose();
        }

        /// <summary>
        /// The menu handlers forward to view-model commands with a null parameter and contain no
        /// logic of their own.
        /// </summary>
        private void synchronizeWithJaltelioRepositoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ViewModel.SynchronizeCommand.Execute(null);
        }

        private void synchronizeWithOfflineRepositoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ViewModel.SynchronizeOfflineCommand.Execute(null);
        }
        
        private void generalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ViewModel.GeneralMenuCommand.Execute(null);
        }

        private void communicationToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ViewModel.CommunicationMenuCommand.Execute(null);
        }

        /// <summary>
        /// Runs whenever the bound Log replaces the text. Moving the caret to the end and scrolling
        /// keeps the newest lines in view. Drawing is locked around the move so the box does not
        /// repaint at the top first.
        /// </summary>
        private void txtLog_TextChanged(object sender, EventArgs e)
        {
            if (this.txtLog.Text.Length > 0)
            {
                if (!this.txtLog.IsDisposed)
                {
                    LockWindowUpdate(txtLog.Handle);
                }
                this.txtLog.SelectionStart = this.txtLog.Text.Length;
                this.txtLog.ScrollToCaret();
                LockWindowUpdate(IntPtr.Zero);
            }
        }

        /// <summary>
        /// base.Dispose disposes the child controls; components covers non-control components
        /// registered with the designer container.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The table's two percentage columns split in a 14:3 ratio whatever width
        /// is left after the 116 px column; at 950 px that is roughly 687 and 147 px. Rows 0 and 1
        /// size to their content and rows 2 to 5 are fixed. The start button spans rows 0 and 1,
        /// and the progress bar and log each span all three columns.
        /// </summary>
        private void InitializeComponent()
        {
            this.gbxProgram = new System.Windows.Forms.GroupBox();
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.lnkSaveLog = new System.Windows.Forms.LinkLabel();
            this.lnkClearLog = new System.Windows.Forms.LinkLabel();
            this.txtLog = new System.Windows.Forms.TextBox();
            this.lblLog = new System.Windows.Forms.Label();
            this.lblOffline = new System.Windows.Forms.Label();
            this.pbarProgramUploadProgress = new System.Windows.Forms.ProgressBar();
            this.lblPumpCode = new System.Windows.Forms.Label();
            this.lblDriveCode = new System.Windows.Forms.Label();
            this.cboPumpCodes = new System.Windows.Forms.ComboBox();
            this.txtDriveCode = new System.Windows.Forms.TextBox();
            this.btnStartFirmwareUpload = new System.Windows.Forms.Button();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.lblProgramProgress = new System.Windows.Forms.Label();
            this.cbxFlashVerifyAlso = new System.Windows.Forms.CheckBox();
            this.btnSelectProgram = new System.Windows.Forms.Button();
            this.txtProgramPath = new System.Windows.Forms.TextBox();
            this.menu = new System.Windows.Forms.MenuStrip();
            this.configToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.generalToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.languageToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.englishToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.communicationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.synchronizeWithJaltelioRepositoryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.synchronizeWithOfflineRepositoryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.hELPToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.gbxProgram.SuspendLayout();
            this.tableLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.menu.SuspendLayout();
            this.SuspendLayout();
            // 
            // gbxProgram
            // 
            this.gbxProgram.BackColor = System.Drawing.Color.Transparent;
            this.gbxProgram.Controls.Add(this.tableLayoutPanel1);
            this.gbxProgram.Controls.Add(this.cbxFlashVerifyAlso);
            this.gbxProgram.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.gbxProgram.Location = new System.Drawing.Point(0, 208);
            this.gbxProgram.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.gbxProgram.Name = "gbxProgram";
            this.gbxProgram.Padding = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.gbxProgram.Size = new System.Drawing.Size(956, 366);
            this.gbxProgram.TabIndex = 0;
            this.gbxProgram.TabStop = false;
            this.gbxProgram.Text = "Contoso Firmware";
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.AutoScroll = true;
            this.tableLayoutPanel1.ColumnCount = 3;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 82.35294F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 116F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 17.64706F));
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.Controls.Add(this.lnkSaveLog, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.lnkClearLog, 2, 4);
            this.tableLayoutPanel1.Controls.Add(this.txtLog, 0, 5);
            this.tableLayoutPanel1.Controls.Add(this.lblLog, 0, 4);
            this.tableLayoutPanel1.Controls.Add(this.pbarProgramUploadProgress, 0, 3);
            this.tableLayoutPanel1.Controls.Add(this.lblPumpCode, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.lblDriveCode, 1, 0);
            this.tableLayoutPanel1.Controls.Add(this.cboPumpCodes, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.txtDriveCode, 1, 1);
            this.tableLayoutPanel1.Controls.Add(this.btnStartFirmwareUpload, 2, 0);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 0, 2);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(3, 20);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 6;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle());
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 57F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 8F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(950, 342);
            this.tableLayoutPanel1.TabIndex = 16;
            // 
            // lnkSaveLog
            // 
            this.lnkSaveLog.BackColor = System.Drawing.Color.Transparent;
            this.lnkSaveLog.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lnkSaveLog.Location = new System.Drawing.Point(5, 155);
            this.lnkSaveLog.Margin = new System.Windows.Forms.Padding(5, 0, 3, 0);
            this.lnkSaveLog.Name = "lnkSaveLog";
            this.lnkSaveLog.Size = new System.Drawing.Size(678, 20);
            this.lnkSaveLog.TabIndex = 26;
            this.lnkSaveLog.TabStop = true;
            this.lnkSaveLog.Text = "Save log";
            this.lnkSaveLog.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // lnkClearLog
            // 
            this.lnkClearLog.BackColor = System.Drawing.Color.Transparent;
            this.lnkClearLog.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lnkClearLog.Location = new System.Drawing.Point(807, 155);
            this.lnkClearLog.Margin = new System.Windows.Forms.Padding(5, 0, 3, 0);
            this.lnkClearLog.Name = "lnkClearLog";
            this.lnkClearLog.Size = new System.Drawing.Size(140, 20);
            this.lnkClearLog.TabIndex = 4;
            this.lnkClearLog.TabStop = true;
            this.lnkClearLog.Text = "Clear log";
            this.lnkClearLog.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // txtLog
            // 
            this.txtLog.BackColor = System.Drawing.Color.White;
            this.tableLayoutPanel1.SetColumnSpan(this.txtLog, 3);
            this.txtLog.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.txtLog.ForeColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.txtLog.Location = new System.Drawing.Point(0, 177);
            this.txtLog.Margin = new System.Windows.Forms.Padding(0);
            this.txtLog.Multiline = true;
            this.txtLog.Name = "txtLog";
            this.txtLog.ReadOnly = true;
            this.txtLog.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.txtLog.Size = new System.Drawing.Size(950, 165);
            this.txtLog.TabIndex = 25;
            this.txtLog.WordWrap = false;
            this.txtLog.TextChanged += new System.EventHandler(this.txtLog_TextChanged);
            // 
            // lblLog
            // 
            this.lblLog.AutoSize = true;
            this.lblLog.BackColor = System.Drawing.Color.Transparent;
            this.lblLog.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblLog.Location = new System.Drawing.Point(701, 157);
            this.lblLog.Margin = new System.Windows.Forms.Padding(15, 10, 3, 3);
            this.lblLog.Name = "lblLog";
            this.lblLog.Size = new System.Drawing.Size(98, 15);
            this.lblLog.TabIndex = 24;
            this.lblLog.Text = "Log:";
            // 
            // lblOffline
            // 
            this.lblOffline.Location = new System.Drawing.Point(20, 40);
            this.lblOffline.Margin = new System.Windows.Forms.Padding(5, 0, 3, 0);
            this.lblOffline.Name = "lblOffline";
            this.lblOffline.TabIndex = 1;
            this.lblOffline.Text = "Offline mode";
            this.lblOffline.AutoSize = true;
            this.lblOffline.BackColor = System.Drawing.Color.Yellow;
            this.lblOffline.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblOffline.Visible = true;
            // 
            // pbarProgramUploadProgress
            // 
            this.tableLayoutPanel1.SetColumnSpan(this.pbarProgramUploadProgress, 3);
            this.pbarProgramUploadProgress.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pbarProgramUploadProgress.Location = new System.Drawing.Point(3, 98);
            this.pbarProgramUploadProgress.Margin = new System.Windows.Forms.Padding(3, 0, 3, 0);
            this.pbarProgramUploadProgress.Name = "pbarProgramUploadProgress";
            this.pbarProgramUploadProgress.Size = new System.Drawing.Size(944, 20);
            this.pbarProgramUploadProgress.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.pbarProgramUploadProgress.TabIndex = 23;
            // 
            // lblPumpCode
            // 
            this.lblPumpCode.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblPumpCode.Location = new System.Drawing.Point(2, 2);
            this.lblPumpCode.Margin = new System.Windows.Forms.Padding(2);
            this.lblPumpCode.Name = "lblPumpCode";
            this.lblPumpCode.Size = new System.Drawing.Size(682, 18);
            this.lblPumpCode.TabIndex = 16;
            this.lblPumpCode.Text = "Pump Code";
            this.lblPumpCode.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // lblDriveCode
            // 
            this.lblDriveCode.Dock = System.Windows.Forms.DockStyle.Left;
            this.lblDriveCode.Location = new System.Drawing.Point(688, 2);
            this.lblDriveCode.Margin = new System.Windows.Forms.Padding(2);
            this.lblDriveCode.Name = "lblDriveCode";
            this.lblDriveCode.Size = new System.Drawing.Size(112, 18);
            this.lblDriveCode.TabIndex = 11;
            this.lblDriveCode.Text = "Drive Code";
            this.lblDriveCode.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // cboPumpCodes
            // 
            this.cboPumpCodes.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.Suggest;
            this.cboPumpCodes.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cboPumpCodes.Dock = System.Windows.Forms.DockStyle.Top;
            this.cboPumpCodes.Font = new System.Drawing.Font("Courier New", 12F);
            this.cboPumpCodes.FormattingEnabled = true;
            this.cboPumpCodes.Location = new System.Drawing.Point(3, 25);
            this.cboPumpCodes.Name = "cboPumpCodes";
            this.cboPumpCodes.Size = new System.Drawing.Size(680, 26);
            this.cboPumpCodes.TabIndex = 13;
            // 
            // txtDriveCode
            // 
            this.txtDriveCode.BackColor = System.Drawing.Color.White;
            this.txtDriveCode.Dock = System.Windows.Forms.DockStyle.Top;
            this.txtDriveCode.Font = new System.Drawing.Font("Courier New", 12F, System.Drawing.FontStyle.Bold);
            this.txtDriveCode.ForeColor = System.Drawing.Color.Black;
            this.txtDriveCode.Location = new System.Drawing.Point(689, 25);
            this.txtDriveCode.Name = "txtDriveCode";
            this.txtDriveCode.ReadOnly = true;
            this.txtDriveCode.Size = new System.Drawing.Size(110, 26);
            this.txtDriveCode.TabIndex = 14;
            this.txtDriveCode.TabStop = false;
            this.txtDriveCode.Text = "123456789";
            this.txtDriveCode.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // btnStartFirmwareUpload
            // 
            this.btnStartFirmwareUpload.BackColor = System.Drawing.Color.FromArgb(192, 255, 192);
            this.btnStartFirmwareUpload.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnStartFirmwareUpload.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStartFirmwareUpload.Location = new System.Drawing.Point(807, 5);
            this.btnStartFirmwareUpload.Margin = new System.Windows.Forms.Padding(5);
            this.btnStartFirmwareUpload.Name = "btnStartFirmwareUpload";
            this.tableLayoutPanel1.SetRowSpan(this.btnStartFirmwareUpload, 2);
            this.btnStartFirmwareUpload.Size = new System.Drawing.Size(138, 60);
            this.btnStartFirmwareUpload.TabIndex = 19;
            this.btnStartFirmwareUpload.Text = "Start Firmware upload";
            this.btnStartFirmwareUpload.UseVisualStyleBackColor = false;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Controls.Add(this.label1);
            this.flowLayoutPanel1.Controls.Add(this.lblProgramProgress);
            this.flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flowLayoutPanel1.Location = new System.Drawing.Point(3, 73);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(680, 22);
            this.flowLayoutPanel1.TabIndex = 22;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.label1.Location = new System.Drawing.Point(5, 7);
            this.label1.Margin = new System.Windows.Forms.Padding(5, 7, 5, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(55, 15);
            this.label1.TabIndex = 22;
            this.label1.Text = "Progress:";
            this.label1.TextAlign = System.Drawing.ContentAlignment.BottomCenter;
            // 
            // lblProgramProgress
            // 
            this.lblProgramProgress.AutoSize = true;
            this.lblProgramProgress.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblProgramProgress.Location = new System.Drawing.Point(70, 7);
            this.lblProgramProgress.Margin = new System.Windows.Forms.Padding(5, 5, 5, 0);
            this.lblProgramProgress.Name = "lblProgramProgress";
            this.lblProgramProgress.Size = new System.Drawing.Size(26, 15);
            this.lblProgramProgress.TabIndex = 24;
            this.lblProgramProgress.Text = "0 %";
            // 
            // cbxFlashVerifyAlso
            // 
            this.cbxFlashVerifyAlso.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.cbxFlashVerifyAlso.AutoSize = true;
            this.cbxFlashVerifyAlso.Location = new System.Drawing.Point(860, 96);
            this.cbxFlashVerifyAlso.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.cbxFlashVerifyAlso.Name = "cbxFlashVerifyAlso";
            this.cbxFlashVerifyAlso.Size = new System.Drawing.Size(81, 19);
            this.cbxFlashVerifyAlso.TabIndex = 3;
            this.cbxFlashVerifyAlso.Text = "Also verify";
            this.cbxFlashVerifyAlso.UseVisualStyleBackColor = true;
            this.cbxFlashVerifyAlso.Visible = false;
            // 
            // btnSelectProgram
            // 
            this.btnSelectProgram.Location = new System.Drawing.Point(258, 33);
            this.btnSelectProgram.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.btnSelectProgram.Name = "btnSelectProgram";
            this.btnSelectProgram.Size = new System.Drawing.Size(244, 30);
            this.btnSelectProgram.TabIndex = 0;
            this.btnSelectProgram.Text = "eXM - cattura da file";
            this.btnSelectProgram.UseVisualStyleBackColor = true;
            this.btnSelectProgram.Visible = false;
            // 
            // txtProgramPath
            // 
            this.txtProgramPath.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.txtProgramPath.BackColor = System.Drawing.Color.White;
            this.txtProgramPath.ForeColor = System.Drawing.Color.Silver;
            this.txtProgramPath.Location = new System.Drawing.Point(63, 59);
            this.txtProgramPath.Margin = new System.Windows.Forms.Padding(8);
            this.txtProgramPath.MinimumSize = new System.Drawing.Size(4, 48);
            this.txtProgramPath.Multiline = true;
            this.txtProgramPath.Name = "txtProgramPath";
            this.txtProgramPath.ReadOnly = true;
            this.txtProgramPath.Size = new System.Drawing.Size(120, 72);
            this.txtProgramPath.TabIndex = 3;
            this.txtProgramPath.Text = "Example path...";
            this.txtProgramPath.Visible = false;
            // 
            // menu
            // 
            this.menu.ImageScalingSize = new System.Drawing.Size(32, 32);
            this.menu.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.configToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.hELPToolStripMenuItem});
            this.menu.Location = new System.Drawing.Point(0, 0);
            this.menu.Name = "menu";
            this.menu.Padding = new System.Windows.Forms.Padding(13, 5, 0, 5);
            this.menu.Size = new System.Drawing.Size(956, 29);
            this.menu.TabIndex = 4;
            this.menu.Text = "menuStrip1";
            // 
            // configToolStripMenuItem
            // 
            this.configToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.generalToolStripMenuItem,
            this.languageToolStripMenuItem,
            this.communicationToolStripMenuItem});
            this.configToolStripMenuItem.Name = "configToolStripMenuItem";
            this.configToolStripMenuItem.Size = new System.Drawing.Size(55, 19);
            this.configToolStripMenuItem.Text = "Config";
            // 
            // generalToolStripMenuItem
            // 
            this.generalToolStripMenuItem.Name = "generalToolStripMenuItem";
            this.generalToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.generalToolStripMenuItem.Text = "General";
            this.generalToolStripMenuItem.Click += new System.EventHandler(this.generalToolStripMenuItem_Click);
            // 
            // languageToolStripMenuItem
            // 
            this.languageToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.englishToolStripMenuItem});
            this.languageToolStripMenuItem.Name = "languageToolStripMenuItem";
            this.languageToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.languageToolStripMenuItem.Text = "Language";
            // 
            // englishToolStripMenuItem
            // 
            this.englishToolStripMenuItem.Name = "englishToolStripMenuItem";
            this.englishToolStripMenuItem.Size = new System.Drawing.Size(112, 22);
            this.englishToolStripMenuItem.Text = "English";
            // 
            // communicationToolStripMenuItem
            // 
            this.communicationToolStripMenuItem.Name = "communicationToolStripMenuItem";
            this.communicationToolStripMenuItem.Size = new System.Drawing.Size(161, 22);
            this.communicationToolStripMenuItem.Text = "Communication";
            this.communicationToolStripMenuItem.Click += new System.EventHandler(this.communicationToolStripMenuItem_Click);
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.synchronizeWithJaltelioRepositoryToolStripMenuItem,
            this.synchronizeWithOfflineRepositoryToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(46, 19);
            this.toolsToolStripMenuItem.Text = "Tools";
            // 
            // synchronizeWithJaltelioRepositoryToolStripMenuItem
            // 
            this.synchronizeWithJaltelioRepositoryToolStripMenuItem.Name = "synchronizeWithJaltelioRepositoryToolStripMenuItem";
            this.synchronizeWithJaltelioRepositoryToolStripMenuItem.Size = new System.Drawing.Size(265, 22);
            this.synchronizeWithJaltelioRepositoryToolStripMenuItem.Text = "Synchronize with Contoso repository...";
            this.synchronizeWithJaltelioRepositoryToolStripMenuItem.Click += new System.EventHandler(this.synchronizeWithJaltelioRepositoryToolStripMenuItem_Click);
            // 
            // synchronizeWithOfflineRepositoryToolStripMenuItem
            // 
            this.synchronizeWithOfflineRepositoryToolStripMenuItem.Name = "synchronizeWithOfflineRepositoryToolStripMenuItem";
            this.synchronizeWithOfflineRepositoryToolStripMenuItem.Size = new System.Drawing.Size(265, 22);
            this.synchronizeWithOfflineRepositoryToolStripMenuItem.Text = "Synchronize with Contoso repository...";
            this.synchronizeWithOfflineRepositoryToolStripMenuItem.Click += new System.EventHandler(this.synchronizeWithOfflineRepositoryToolStripMenuItem_Click);
            // 
            // hELPToolStripMenuItem
            // 
            this.hELPToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.aboutToolStripMenuItem});
            this.hELPToolStripMenuItem.Name = "hELPToolStripMenuItem";
            this.hELPToolStripMenuItem.Size = new System.Drawing.Size(24, 19);
            this.hELPToolStripMenuItem.Text = "?";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(116, 22);
            this.aboutToolStripMenuItem.Text = "About...";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // MainView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(764, 460);
            this.Controls.Add(this.gbxProgram);
            this.Controls.Add(this.menu);
            this.Controls.Add(this.txtProgramPath);
            this.Controls.Add(this.btnSelectProgram);
            this.Controls.Add(this.lblOffline);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.MainMenuStrip = this.menu;
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "MainView";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Contoso Firmware Tool V0.0";
            this.gbxProgram.ResumeLayout(false);
            this.gbxProgram.PerformLayout();
            this.tableLayoutPanel1.ResumeLayout(false);
            this.tableLayoutPanel1.PerformLayout();
            this.flowLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.PerformLayout();
            this.menu.ResumeLayout(false);
            this.menu.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Container for designer-created non-control components; Dispose releases it only when it
        /// is not null.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox gbxProgram;
        private System.Windows.Forms.Button btnSelectProgram;
        private System.Windows.Forms.TextBox txtProgramPath;
        private System.Windows.Forms.MenuStrip menu;
        private System.Windows.Forms.ToolStripMenuItem configToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem languageToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem hELPToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.LinkLabel lnkClearLog;
        private System.Windows.Forms.CheckBox cbxFlashVerifyAlso;
        private System.Windows.Forms.ToolStripMenuItem englishToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem synchronizeWithJaltelioRepositoryToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem synchronizeWithOfflineRepositoryToolStripMenuItem;
        private System.Windows.Forms.Label lblDriveCode;
        private System.Windows.Forms.ToolStripMenuItem communicationToolStripMenuItem;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private System.Windows.Forms.Label lblPumpCode;
        private System.Windows.Forms.ComboBox cboPumpCodes;
        private System.Windows.Forms.TextBox txtDriveCode;
        private System.Windows.Forms.Button btnStartFirmwareUpload;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lblProgramProgress;
        private System.Windows.Forms.ProgressBar pbarProgramUploadProgress;
        private System.Windows.Forms.TextBox txtLog;
        private System.Windows.Forms.LinkLabel lnkSaveLog;
        private System.Windows.Forms.ToolStripMenuItem generalToolStripMenuItem;
        private System.Windows.Forms.Label lblLog;
        /// <summary>
        /// Added directly to the form rather than the group box. Its Visible is bound to
        /// LblOfflineVisible, which overrides the designer's true.
        /// </summary>
        private System.Windows.Forms.Label lblOffline;

        /// <summary>
        /// Nested so it can reach the form's private controls. It registers every binding and also
        /// handles the form's Load and FormClosing events.
        /// </summary>
        class BindingAccessor : IBindingAccessor
        {
            BindingManager _bindingManager;
            private readonly MainView _view;
            private readonly ViewModelBase _viewModel;

            /// <summary>
            /// Created on first access, so InitializeDatabinding and any later caller share one
            /// manager.
            /// </summary>
            protected BindingManager BindingManager
            {
                get {
                    if (this._bindingManager == null) {
                        this._bindingManager = new BindingManager();
                    }
                    return this._bindingManager;
                }
            }

            public BindingAccessor(MainView view, ViewModelBase viewModel)
            {
                _view = view;
                _viewModel = viewModel;
            }

            /// <summary>
            /// Bindings name properties and events as strings, so renaming a view-model property
            /// breaks the binding without a compile error. Refresh is called only after every
            /// binding is registered.
            /// </summary>
            public void InitializeDatabinding()
            {
                _view.Load += new EventHandler(_view_Load);                
                _view.FormClosing += new FormClosingEventHandler(_view_FormClosing);
                BindingManager.AddDataBinding(_viewModel, "Title", _view, "Text", BindingMode.OneWayToDestination);

                BindingManager.AddDataBinding(_viewModel, "ProgramPath", _view.txtProgramPath, "Text", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "ProgramPathColor", _view.txtProgramPath, "ForeColor", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "MenuGroupEnabled", _view.menu, "Enabled", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "FirmwareUploadStartEnabled", _view.btnStartFirmwareUpload, "Enabled", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "ProgramGroupEnabled", _view.gbxProgram, "Enabled", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "ProgramUploadProgress", _view.pbarProgramUploadProgress, "Value", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "ProgramUploadProgressString", _view.lblProgramProgress, "Text", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "Log", _view.txtLog, "Text", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "CboPumpCodesEnabled", _view.cboPumpCodes, "Enabled", BindingMode.OneWayToDestination);
                // Each DataSource element is shown by its FullItemDescription and yields its Item
                // as the value. ValueMember must be set before the SelectedValue binding can map
                // values.
                BindingManager.AddDataBinding(_viewModel, "PumpCodesSearcheable", _view.cboPumpCodes, "DataSource", BindingMode.TwoWay);
                _view.cboPumpCodes.DisplayMember = "FullItemDescription";
                _view.cboPumpCodes.ValueMember = "Item";
                BindingManager.AddDataBinding(_viewModel, "PumpCodeSelected", _view.cboPumpCodes, "SelectedValue", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "PumpCodeSelectedFullDex", _view.cboPumpCodes, "Text", BindingMode.TwoWay);
                 
                BindingManager.AddDataBinding(_viewModel, "BtnStartEnabled", _view.btnStartFirmwareUpload, "Enabled", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "BtnStartBackColor", _view.btnStartFirmwareUpload, "BackColor", BindingMode.OneWayToDestination);  
                BindingManager.AddDataBinding(_viewModel, "BtnStartCaption", _view.btnStartFirmwareUpload, "Text", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "LblLogVisible", _view.lblLog, "Visible", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "LnkSaveLogVisible", _view.lnkSaveLog, "Visible", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "LnkSaveLogEnabled", _view.lnkSaveLog, "Enabled", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "DriveCode", _view.txtDriveCode, "Text", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "DriveCodeBackColor", _view.txtDriveCode, "BackColor", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "LblOfflineVisible", _view.lblOffline, "Visible", BindingMode.OneWayToDestination);
                
                // Each command binding ties a control's Click event to a view-model command looked
                // up by name.
                BindingManager.AddCommandBinding(_view.btnSelectProgram, "Click", _viewModel, "SelectProgramFileCommand");
                BindingManager.AddCommandBinding(_view.btnStartFirmwareUpload, "Click", _viewModel, "StartFirmwareUploadCommand");
                BindingManager.AddCommandBinding(_view.lnkSaveLog, "Click", _viewModel, "SaveLogCommand");
                BindingManager.AddCommandBinding(_view.lnkClearLog, "Click", _viewModel, "ClearLogCommand");
                BindingManager.AddDataBinding(_viewModel, "FlashVerifyAlso", _view.cbxFlashVerifyAlso, "Checked", BindingMode.TwoWay);
                
                BindingManager.Refresh();
            }
            
            /// <summary>
            /// Refresh paints the form before the modal AboutView appears on top and centered.
            /// AboutView.Suicide(3000) is called before ShowDialog, which blocks this handler until
            /// the dialog closes.
            /// </summary>
            private void _view_Load(object sender, EventArgs e)
            {
    
                _view.Refresh();
                AboutView AboutView = new AboutView();

                AboutView.TopMost = true;
                AboutView.StartPosition = FormStartPosition.CenterScreen;
                AboutView.Suicide(3000);
                AboutView.ShowDialog();
                AboutView.Dispose();

                // The combo settings and key handlers are applied only after the dialog has
                // closed.
                _view.cboPumpCodes.AutoCompleteMode = AutoCompleteMode.Suggest;
                _view.cboPumpCodes.AutoCompleteSource = AutoCompleteSource.ListItems;
                _view.cboPumpCodes.DropDownStyle = ComboBoxStyle.DropDown;
                _view.cboPumpCodes.KeyDown += new KeyEventHandler(CboPumpCodes_KeyDown);
                _view.cboPumpCodes.KeyPress += new KeyPressEventHandler(CboPumpCodes_KeyPress);

                if (_viewModel != null)
                {
                    // Load runs on the UI thread, so Current is the Windows Forms context. The
                    // view model gets it before ViewReady so it can post updates back to the
                    // controls.
                    _viewModel.SyncContext = SynchronizationContext.Current;
                    _viewModel.ViewReady(this._view);
                }
            }

            /// <summary>
            /// Closes the drop-down on every typed character so typing is not interrupted by the
            /// open list.
            /// </summary>
            private void CboPumpCodes_KeyPress(object sender, KeyPressEventArgs e)
            {
                ((ComboBox)sender).DroppedDown = false;
            }

            /// <summary>
            /// Enter sends the typed text to UpdatePumpListOnArgs. A PartialMatch colours the box
            /// light green; a MassiveMatch resets it to white and selects the first item. Other
            /// results leave the colour unchanged. Any key closes the drop-down.
            /// </summary>
            private void CboPumpCodes_KeyDown(object sender, KeyEventArgs e)
            {
                cmbSearchResult SearchResult = cmbSearchResult.NoMatch;
                ComboBox comboBox = (ComboBox)sender;
                if (e.KeyCode == Keys.Enter)
                {
                    string searchCriteria = comboBox.Text;
                    SearchResult = _view.ViewModel.UpdatePumpListOnArgs(searchCriteria);

                    if(SearchResult==cmbSearchResult.PartialMatch)
                    {
                        comboBox.BackColor =Color.LightGreen;
                    }
                    else if(SearchResult==cmbSearchResult.MassiveMatch)
                    {
                        comboBox.BackColor = Color.White;
                        // Needs at least one item in the list; SelectedIndex 0 on an empty list
                        // throws.
                        comboBox.SelectedIndex = 0;
                    }                                            
                }

                comboBox.DroppedDown = false;
            }

            /// <summary>
            /// The flag is set before ViewClosing runs, so the view model already knows the form is
            /// closing. Closing is never cancelled here.
            /// </summary>
            private void _view_FormClosing(object sender, EventArgs e)
            {
                _viewModel.FormIsClosing = true;
                _viewModel.ViewClosing();
            }

            
        }
    }
}
