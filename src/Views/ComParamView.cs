/*
 * A dialog for serial link settings (slave address limited to 1–247, port, baud rate, data bits,
 * parity, stop bits and a verbose-log checkbox), backed by a ComParamViewModel through the nested
 * BindingAccessor. The constructor builds the controls, creates the view model and passes an
 * accessor for both to UseDataBinding. The accessor's InitializeDatabinding ties control
 * properties and the Ok and port drop-down events to view-model members and hooks Load and the
 * advanced button. On Load the full layout is recorded, the form is shortened so the advanced
 * group is pushed past the buttons, and translated texts are applied. The advanced button restores
 * the recorded layout.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Commissining.App.Utils.DataBinding;
using Pelritro.Jaltelio.Commissining.App.Utils.Views;

namespace Pelritro.Jaltelio.Commissining.App.Views
{
    public class ComParamView : Form
    {
        #region Members

        /// <summary>
        /// These three values are written once in the Load handler, before the form is shortened,
        /// and are read back when the advanced group is shown; before Load they hold default
        /// values.
        /// </summary>
        private int _defaultFormHeight;
        private Point _defaultBtnOkPosition;
        private Point _defaultBtnCancelPosition;
        private IContainer components;

        private GroupBox grpSetCom;
        private GroupBox grpAdvancedCom;
        private Button btnOk;
        private Button btnCancel;
        private Label lblPortCom;
        private Label lblSlaveAddress;
        private NumericUpDown numSlaveAddress;
        private ComboBox cboPortCom;
        private Button btnAdvancedShow;
        private Label lblStopBits;
        private Label lblParity;
        private Label lblDataBits;
        private Label lblBaudRate;
        private ComboBox cboStopBits;
        private ComboBox cboParity;
        private ComboBox cboDataBits;
        private ComboBox cboBaudRate;
        private CheckBox chkLogVerbose;

        private ComParamViewModel ViewModel
        {
            get;
            set;
        }

        #endregion

        #region Init

        /// <summary>
        /// Not registered in components, so Dispose releases it separately.
        /// </summary>
        private readonly ToolTip tooltip = new ToolTip();
        public ComParamView()
        {
            InitializeComponent();

            tooltip.SetToolTip(chkLogVerbose, "Log verbose");

            // Must exist before the accessor is built, because the accessor keeps this reference.
            ViewModel = new ComParamViewModel();

            this.UseDataBinding(new BindingAccessor(this, ViewModel));
        }

        #endregion

        #region UI Events

        /// <summary>
        /// The button also carries DialogResult.Cancel, so a modal dialog closes with that result;
        /// Close also ends a modeless one.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #endregion

        #region WinForms generated code


        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The tooltip is outside components, so it needs its own release on the disposing
            // path.
            if (disposing)
            {
                tooltip.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.grpSetCom = new System.Windows.Forms.GroupBox();
            this.chkLogVerbose = new System.Windows.Forms.CheckBox();
            this.btnAdvancedShow = new System.Windows.Forms.Button();
            this.cboPortCom = new System.Windows.Forms.ComboBox();
            this.numSlaveAddress = new System.Windows.Forms.NumericUpDown();
            this.lblPortCom = new System.Windows.Forms.Label();
            this.lblSlaveAddress = new System.Windows.Forms.Label();
            this.grpAdvancedCom = new System.Windows.Forms.GroupBox();
            this.cboStopBits = new System.Windows.Forms.ComboBox();
            this.cboParity = new System.Windows.Forms.ComboBox();
            this.cboDataBits = new System.Windows.Forms.ComboBox();
            this.cboBaudRate = new System.Windows.Forms.ComboBox();
            this.lblStopBits = new System.Windows.Forms.Label();
            this.lblParity = new System.Windows.Forms.Label();
            this.lblDataBits = new System.Windows.Forms.Label();
            this.lblBaudRate = new System.Windows.Forms.Label();
            this.btnOk = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.grpSetCom.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numSlaveAddress)).BeginInit();
            this.grpAdvancedCom.SuspendLayout();
            this.SuspendLayout();
            // 
            // grpSetCom
            // 
            this.grpSetCom.Controls.Add(this.chkLogVerbose);
            this.grpSetCom.Controls.Add(this.btnAdvancedShow);
            this.grpSetCom.Controls.Add(this.cboPortCom);
            this.grpSetCom.Controls.Add(this.numSlaveAddress);
            this.grpSetCom.Controls.Add(this.lblPortCom);
            this.grpSetCom.Controls.Add(this.lblSlaveAddress);
            this.grpSetCom.Location = new System.Drawing.Point(21, 28);
            this.grpSetCom.Name = "grpSetCom";
            this.grpSetCom.Size = new System.Drawing.Size(819, 292);
            this.grpSetCom.TabIndex = 0;
            this.grpSetCom.TabStop = false;
            this.grpSetCom.Text = "Set Com";
            // 
            // chkLogVerbose
            // 
            this.chkLogVerbose.AutoSize = true;
            this.chkLogVerbose.Location = new System.Drawing.Point(783, 24);
            this.chkLogVerbose.Name = "chkLogVerbose";
            this.chkLogVerbose.Size = new System.Drawing.Size(28, 27);
            this.chkLogVerbose.TabIndex = 4;
            this.chkLogVerbose.UseVisualStyleBackColor = true;
            // 
            // btnAdvancedShow
            // 
            this.btnAdvancedShow.Location = new System.Drawing.Point(484, 184);
            this.btnAdvancedShow.Name = "btnAdvancedShow";
            this.btnAdvancedShow.Size = new System.Drawing.Size(309, 54);
            this.btnAdvancedShow.TabIndex = 3;
            this.btnAdvancedShow.Text = "Advanced Settings";
            this.btnAdvancedShow.UseVisualStyleBackColor = true;
            // 
            // cboPortCom
            // 
            this.cboPortCom.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.cboPortCom.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cboPortCom.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboPortCom.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.cboPortCom.FormattingEnabled = true;
            this.cboPortCom.Location = new System.Drawing.Point(233, 91);
            this.cboPortCom.Name = "cboPortCom";
            this.cboPortCom.Size = new System.Drawing.Size(566, 40);
            this.cboPortCom.TabIndex = 2;
            // 
            // numSlaveAddress
            // 
            this.numSlaveAddress.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.numSlaveAddress.Location = new System.Drawing.Point(38, 91);
            this.numSlaveAddress.Maximum = new decimal(new int[] {
            247,
            0,
            0,
            0});
            this.numSlaveAddress.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.numSlaveAddress.Name = "numSlaveAddress";
            this.numSlaveAddress.Size = new System.Drawing.Size(154, 39);
            this.numSlaveAddress.TabIndex = 1;
            this.numSlaveAddress.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // lblPortCom
            // 
            this.lblPortCom.AutoSize = true;
            this.lblPortCom.Location = new System.Drawing.Point(233, 56);
            this.lblPortCom.Name = "lblPortCom";
            this.lblPortCom.Size = new System.Drawing.Size(161, 32);
            this.lblPortCom.TabIndex = 1;
            this.lblPortCom.Text = "Port Selection";
            // 
            // lblSlaveAddress
            // 
            this.lblSlaveAddress.AutoSize = true;
            this.lblSlaveAddress.Location = new System.Drawing.Point(31, 56);
            this.lblSlaveAddress.Name = "lblSlaveAddress";
            this.lblSlaveAddress.Size = new System.Drawing.Size(161, 32);
            this.lblSlaveAddress.TabIndex = 0;
            this.lblSlaveAddress.Text = "Slave Address";
            // 
            // grpAdvancedCom
            // 
            this.grpAdvancedCom.Controls.Add(this.cboStopBits);
            this.grpAdvancedCom.Controls.Add(this.cboParity);
            this.grpAdvancedCom.Controls.Add(this.cboDataBits);
            this.grpAdvancedCom.Controls.Add(this.cboBaudRate);
            this.grpAdvancedCom.Controls.Add(this.lblStopBits);
            this.grpAdvancedCom.Controls.Add(this.lblParity);
            this.grpAdvancedCom.Controls.Add(this.lblDataBits);
            this.grpAdvancedCom.Controls.Add(this.lblBaudRate);
            this.grpAdvancedCom.Location = new System.Drawing.Point(21, 354);
            this.grpAdvancedCom.Name = "grpAdvancedCom";
            this.grpAdvancedCom.Size = new System.Drawing.Size(819, 304);
            this.grpAdvancedCom.TabIndex = 1;
            this.grpAdvancedCom.TabStop = false;
            this.grpAdvancedCom.Text = "Advanced settings Com";
            // 
            // cboStopBits
            // 
            this.cboStopBits.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.cboStopBits.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cboStopBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboStopBits.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.cboStopBits.FormattingEnabled = true;
            this.cboStopBits.Location = new System.Drawing.Point(484, 203);
            this.cboStopBits.Name = "cboStopBits";
            this.cboStopBits.Size = new System.Drawing.Size(154, 40);
            this.cboStopBits.TabIndex = 7;
            // 
            // cboParity
            // 
            this.cboParity.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.cboParity.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cboParity.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboParity.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.cboParity.FormattingEnabled = true;
            this.cboParity.Location = new System.Drawing.Point(175, 203);
            this.cboParity.Name = "cboParity";
            this.cboParity.Size = new System.Drawing.Size(154, 40);
            this.cboParity.TabIndex = 6;
            // 
            // cboDataBits
            // 
            this.cboDataBits.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.cboDataBits.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cboDataBits.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboDataBits.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.cboDataBits.FormattingEnabled = true;
            this.cboDataBits.Location = new System.Drawing.Point(484, 86);
            this.cboDataBits.Name = "cboDataBits";
            this.cboDataBits.Size = new System.Drawing.Size(154, 40);
            this.cboDataBits.TabIndex = 5;
            // 
            // cboBaudRate
            // 
            this.cboBaudRate.AutoCompleteMode = System.Windows.Forms.AutoCompleteMode.SuggestAppend;
            this.cboBaudRate.AutoCompleteSource = System.Windows.Forms.AutoCompleteSource.ListItems;
            this.cboBaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboBaudRate.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            this.cboBaudRate.FormattingEnabled = true;
            this.cboBaudRate.Location = new System.Drawing.Point(175, 86);
            this.cboBaudRate.Name = "cboBaudRate";
            this.cboBaudRate.Size = new System.Drawing.Size(154, 40);
            this.cboBaudRate.TabIndex = 4;
            // 
            // lblStopBits
            // 
            this.lblStopBits.AutoSize = true;
            this.lblStopBits.Location = new System.Drawing.Point(484, 168);
            this.lblStopBits.Name = "lblStopBits";
            this.lblStopBits.Size = new System.Drawing.Size(107, 32);
            this.lblStopBits.TabIndex = 3;
            this.lblStopBits.Text = "Stop Bits";
            // 
            // lblParity
            // 
            this.lblParity.AutoSize = true;
            this.lblParity.Location = new System.Drawing.Point(175, 168);
            this.lblParity.Name = "lblParity";
            this.lblParity.Size = new System.Drawing.Size(72, 32);
            this.lblParity.TabIndex = 2;
            this.lblParity.Text = "Parity";
            // 
            // lblDataBits
            // 
            this.lblDataBits.AutoSize = true;
            this.lblDataBits.Location = new System.Drawing.Point(484, 50);
            this.lblDataBits.Name = "lblDataBits";
            this.lblDataBits.Size = new System.Drawing.Size(108, 32);
            this.lblDataBits.TabIndex = 1;
            this.lblDataBits.Text = "Data Bits";
            // 
            // lblBaudRate
            // 
            this.lblBaudRate.AutoSize = true;
            this.lblBaudRate.Location = new System.Drawing.Point(175, 50);
            this.lblBaudRate.Name = "lblBaudRate";
            this.lblBaudRate.Size = new System.Drawing.Size(122, 32);
            this.lblBaudRate.TabIndex = 0;
            this.lblBaudRate.Text = "Baud Rate";
            // 
            // btnOk
            // 
            this.btnOk.Location = new System.Drawing.Point(415, 684);
            this.btnOk.Name = "btnOk";
            this.btnOk.Size = new System.Drawing.Size(168, 62);
            this.btnOk.TabIndex = 9;
            this.btnOk.Text = "&Ok";
            this.btnOk.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancel.Location = new System.Drawing.Point(646, 684);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(168, 62);
            this.btnCancel.TabIndex = 8;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // ComParamView
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(13F, 32F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(868, 768);
            this.ControlBox = false;
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOk);
            this.Controls.Add(this.grpAdvancedCom);
            this.Controls.Add(this.grpSetCom);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Name = "ComParamView";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Communication parameters";
            this.grpSetCom.ResumeLayout(false);
            this.grpSetCom.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numSlaveAddress)).EndInit();
            this.grpAdvancedCom.ResumeLayout(false);
            this.grpAdvancedCom.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
        #endregion

        #region IBindingAccessor interface class
        /// <summary>
        /// Holds the view and view model and keeps all binding, locale and layout logic for the
        /// dialog; it reaches the form's private controls directly as a nested class.
        /// </summary>
        private class BindingAccessor : IBindingAccessor
        {
            #region Members

            private BindingManager _bindingManager;

            private readonly ComParamView _view;
            private readonly ViewModelBase _viewModel;
            /// <summary>
            /// Created on first use, so every binding from this accessor goes through one manager.
            /// </summary>
            protected BindingManager BindingManager
            {
                get
                {
                    if (_bindingManager == null)
                    {
                        _bindingManager = new BindingManager();
                    }
                    return _bindingManager;
                }
            }

            #endregion

            #region Constructor

            public BindingAccessor(ComParamView view, ViewModelBase viewModel)
            {
                _view = view;
                _viewModel = viewModel;
            }

            #endregion

            #region IBindingAccessor implementation
            public void UpdateUiLocale()
            {
                // Overwrites the designer texts with entries looked up by key in
                // Locale.Translations; it runs from the Load handler, after the layout changes.
                _view.Text = Locale.Translations["scomTitle"];
                _view.grpSetCom.Text = Locale.Translations["scomGrpSetCom"];
                _view.grpAdvancedCom.Text = Locale.Translations["scomGrpAdvancedCom"];
                _view.btnAdvancedShow.Text = Locale.Translations["scomBtnAdvanced"];
                _view.btnOk.Text = Locale.Translations["scomBtnOk"];
                _view.btnCancel.Text = Locale.Translations["scomBtnCancel"];

                _view.lblSlaveAddress.Text = Locale.Translations["scomLlbSlaveAddr"];
                _view.lblPortCom.Text = Locale.Translations["scomLlbPortCom"];
                _view.lblBaudRate.Text = Locale.Translations["scomLlbBaudRate"];
                _view.lblDataBits.Text = Locale.Translations["scomLlbDataBits"];
                _view.lblParity.Text = Locale.Translations["scomLlbParity"];
                _view.lblStopBits.Text = Locale.Translations["scomLlbStopBits"];
            }

            public void InitializeDatabinding()
            {
                _view.Load += _view_Load;
                _view.btnAdvancedShow.Click += BtnAdvancedShow_Click;

                //Bind view to view model
                BindingManager.AddDataBinding(_viewModel, "Title", _view, "Text", BindingMode.OneWayToDestination);
                // Group visibility is bound as well, while the advanced button also sets Visible
                // directly.
                BindingManager.AddDataBinding(_viewModel, "AdvancedGroupVisible", _view.grpAdvancedCom, "Visible", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "PortComList", _view.cboPortCom, "DataSource", BindingMode.TwoWay);
                // Set after the list is bound and before SelectedValue is bound, so the selected
                // value resolves through ValueMember of each list item.
                _view.cboPortCom.DisplayMember = "DisplayMember";
                _view.cboPortCom.ValueMember = "ValueMember";
                BindingManager.AddDataBinding(_viewModel, "PortComSelected", _view.cboPortCom, "SelectedValue", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "BaudRateList", _view.cboBaudRate, "DataSource", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "DataBitsList", _view.cboDataBits, "DataSource", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "ParityList", _view.cboParity, "DataSource", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "StopBitsList", _view.cboStopBits, "DataSource", BindingMode.OneWayToDestination);

                BindingManager.AddDataBinding(_viewModel, "LogVerboseCheck", _view.chkLogVerbose, "Checked", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "LogVerboseVisible", _view.chkLogVerbose, "Visible", BindingMode.TwoWay);

                // Every setting travels as the control's Text, so the view model sees the slave
                // address and combo choices as strings.
                BindingManager.AddDataBinding(_viewModel, "SlaveAddressText", _view.numSlaveAddress, "Text", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "BaudRateText", _view.cboBaudRate, "Text", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "DataBitsText", _view.cboDataBits, "Text", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "ParityText", _view.cboParity, "Text", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "StopBitsText", _view.cboStopBits, "Text", BindingMode.TwoWay);

                BindingManager.AddCommandBinding(_view.btnOk, "Click", _viewModel, "OkCommand");
                // The view model's command runs each time the port list is opened.
                BindingManager.AddCommandBinding(_view.cboPortCom, "DropDown", _viewModel, "CboPortComDropDownCommand");

                // Called once, after every binding and command has been registered.
                BindingManager.Refresh();
            }
            #endregion

            #region Private method
            /// <summary>
            /// Records the designer-sized form height and button positions while the advanced group
            /// is still inside the layout.
            /// </summary>
            private void DefaultHeightAndPosition()
            {
                _view._defaultFormHeight = _view.Height;
                _view._defaultBtnOkPosition =
                    new Point(_view.btnOk.Location.X, _view.btnOk.Location.Y);
                _view._defaultBtnCancelPosition =
                    new Point(_view.btnCancel.Location.X, _view.btnCancel.Location.Y);
            }

            /// <summary>
            /// Moves both buttons up to the group's top and cuts the height by the same span. With
            /// designer values the buttons go from Y 684 to 354 and the height shrinks by 354 − 62
            /// = 292. The group's Visible flag is not changed here.
            /// </summary>
            private void ResizeFormToHideAdvancedGroup()
            {
                int newAutoDimensionY = _view.grpAdvancedCom.Location.Y;

                _view.btnOk.Location = new Point(_view.btnOk.Location.X, newAutoDimensionY);
                _view.btnCancel.Location = new Point(_view.btnCancel.Location.X, newAutoDimensionY);

                _view.Height = _view.Height - _view.grpAdvancedCom.Location.Y + _view.btnOk.Size.Height;
            }

            private void ResizeFormToShowAdvancedGroup()
            {
                // The form is rescaled in DPI mode before the saved height and positions, taken at
                // Load, are put back.
                _view.AutoScaleMode = AutoScaleMode.Dpi;
                _view.PerformAutoScale();

                _view.Height = _view._defaultFormHeight;
                _view.btnOk.Location = _view._defaultBtnOkPosition;
                _view.btnCancel.Location = _view._defaultBtnCancelPosition;
                _view.btnAdvancedShow.Visible = false;
                _view.grpAdvancedCom.Visible = true;

                // Anchors are cleared before the extra height below is added.
                _view.btnOk.Anchor = AnchorStyles.None;
                _view.btnCancel.Anchor = AnchorStyles.None;

                // Only at a 96×96 scale factor is 50 pixels of extra height added.
                if (_view.CurrentAutoScaleDimensions.Width == 96
                    && _view.CurrentAutoScaleDimensions.Height == 96)
                {
                    _view.Height += 50;
                }
            }
            #endregion

            #region Event methods

            private void _view_Load(object sender, EventArgs e)
            {
                // With no view model the handler does nothing and the form keeps its designer
                // layout.
                if (_viewModel != null)
                {
                    // Load runs on the UI thread, so this stores that thread's context on the view
                    // model.
                    _viewModel.SyncContext = SynchronizationContext.Current;

                    // The snapshot must come before the shrink, or showing the group later would
                    // restore the shortened layout.
                    DefaultHeightAndPosition();
                    ResizeFormToHideAdvancedGroup();
                    UpdateUiLocale();
                    _viewModel.ViewReady(_view);
                }
            }
            /// <summary>
            /// The button hides itself, and no code here collapses the group again.
            /// </summary>
            private void BtnAdvancedShow_Click(object sender, EventArgs e)
            {
                ResizeFormToShowAdvancedGroup();
            }
            #endregion
        }
        #endregion
    }
}
