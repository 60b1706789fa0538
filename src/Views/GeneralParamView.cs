/*
 * Code-behind for the general-parameters dialog. The constructor creates a GeneralParamViewModel
 * and passes a nested BindingAccessor to UseDataBinding. The accessor binds the view model's Title
 * to the form caption, binds the two check boxes two-way to ForceUpdateCheck and OfflineModeCheck,
 * and binds the Ok button's Click to OkCommand. When the form loads, the accessor records the
 * designer geometry, rescales the form, applies the translated captions and then calls ViewReady
 * so the view model can load the settings.
 */
using System;
using System.Drawing;
using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Commissining.App.Utils.DataBinding;
using Pelritro.Jaltelio.Commissining.App.Utils.Views;
using System.Windows.Forms;

namespace Pelritro.Jaltelio.Commissining.App.Views
{
    public partial class GeneralParamView : Form
    {
        /// <summary>
        /// Form height and button positions captured at Load, before rescaling.
        /// ResizeFormToShowAdvancedGroup writes them back after PerformAutoScale.
        /// </summary>
        private int _defaultFormHeight;
        private Point _defaultBtnOkPosition;
        private Point _defaultBtnCancelPosition;

        private class BindingAccessor : IBindingAccessor
        {
            #region _bindIngManager private field and BindingManager property
            private BindingManager _bindingManager;

            /// <summary>
            /// Created on first use and kept for the accessor's lifetime, so every binding
            /// registered in InitializeDatabinding shares one manager.
            /// </summary>
            protected BindingManager BindingManager
            {
                get { return _bindingManager ?? (_bindingManager = new BindingManager()); }
            }
            #endregion

            #region Constructor
            private readonly GeneralParamView _view;
            private readonly ViewModelBase _viewModel;

            public BindingAccessor(GeneralParamView view, ViewModelBase viewModel)
            {
                _view = view;
                _viewModel = viewModel;
            }
            #endregion

            #region Locale
            public void UpdateUiLocale()
            {
                _view.Text = Locale.Translations["sgeneralTitle"];
                _view.grpGeneral.Text = Locale.Translations["sgeneralGrpGeneral"];
                _view.btnOk.Text = Locale.Translations["sgeneralBtnOk"];
                _view.btnCancel.Text = Locale.Translations["sgeneralBtnCancel"];
                _view.chkForceUpdate.Text = Locale.Translations["sgeneralChkForceUpdate"];
                _view.chkOfflineMode.Text = Locale.Translations["sgeneralChkOfflineMode"];
            }

            #endregion

            #region Binding, event and property changed
            public void InitializeDatabinding()
            {

                // The view model is set up only when the form loads, not when the bindings are
                // registered from the constructor.
                _view.Load += _view_Load;

                #region Binding
                BindingManager.AddDataBinding(_viewModel, "Title", _view, "Text", BindingMode.OneWayToDestination);
                BindingManager.AddDataBinding(_viewModel, "ForceUpdateCheck", _view.chkForceUpdate, "Checked", BindingMode.TwoWay);
                BindingManager.AddDataBinding(_viewModel, "OfflineModeCheck", _view.chkOfflineMode, "Checked", BindingMode.TwoWay);

                BindingManager.AddCommandBinding(_view.btnOk, "Click", _viewModel, "OkCommand");
                #endregion

                BindingManager.Refresh();
            }

            /// <summary>
            /// Point is a value type, so these are snapshots that later moves of the buttons do not
            /// change.
            /// </summary>
            private void DefaultHeightAndPosition()
            {
                _view._defaultFormHeight = _view.Height;
                _view._defaultBtnOkPosition = new
                    Point(_view.btnOk.Location.X, _view.btnOk.Location.Y);
                _view._defaultBtnCancelPosition = new
                    Point(_view.btnCancel.Location.X, _view.btnCancel.Location.Y);
            }

            private void ResizeFormToShowAdvancedGroup()
            {
                // With DPI scaling on a 96 DPI base, PerformAutoScale scales the form from 96 DPI
                // to the current DPI. The height and button positions are then overwritten with
                // the values captured before scaling.
                _view.AutoScaleMode = AutoScaleMode.Dpi;
                _view.AutoScaleDimensions = new SizeF( //base size for the windows scaling (form set in 100%)
                    96F, 96F);
                _view.PerformAutoScale();


                _view.Height = _view._defaultFormHeight; //form

                _view.btnOk.Location = _view._defaultBtnOkPosition; //Ok button

                _view.btnCancel.Location = _view._defaultBtnCancelPosition; //Cancel button

                // Replaces the buttons' default top-left anchoring.
                _view.btnOk.Anchor = AnchorStyles.None;
                _view.btnCancel.Anchor = AnchorStyles.None;

                //for the 125% windows setting
                if (_view.CurrentAutoScaleDimensions.Width == 96.0f)
                {
                    // When the current scale dimensions are 96 by 96, the form is made 50 pixels
                    // taller; a restored height of 600 becomes 650. At any other value it keeps
                    // the restored height.
                    if (_view.CurrentAutoScaleDimensions.Height == 96.0f)
                    {
                        _view.Height += 50;
                    }
                }
            }
            #endregion

            #region Events
            /// <summary>
            /// Does nothing when there is no view model. The defaults must be captured before
            /// ResizeFormToShowAdvancedGroup restores them. ViewReady runs last, so the settings
            /// load into a form that is already sized and translated.
            /// </summary>
            private void _view_Load(object sender, EventArgs e)
            {
                //viewmodel
                if (_viewModel != null)
                {
                    // Load is raised on the UI thread, so this hands the UI synchronization
                    // context to the view model.
                    _viewModel.SyncContext = System.Threading.SynchronizationContext.Current;

                    DefaultHeightAndPosition();

                    ResizeFormToShowAdvancedGroup();

                    UpdateUiLocale();

                    _viewModel.ViewReady(_view);
                }
            }

            #endregion

        }

        private GeneralParamViewModel ViewModel { get; set; }

        #region constructor and dispose
        public GeneralParamView()
        {
            InitializeComponent();

            #region bindings
            ViewModel = new GeneralParamViewModel();
            // The accessor holds this form and the view model. It is passed in after
            // InitializeComponent, so every control it binds already exists.
            this.UseDataBinding(new BindingAccessor(this, ViewModel));
            #endregion
        }
        #endregion

        #region Events

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
