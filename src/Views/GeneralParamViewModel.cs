/*
 * Backs the general-parameters dialog. ViewReady loads the force-update and offline-mode flags
 * from SettingsService into two bound properties and remembers the offline mode it started with.
 * The Ok command writes both flags back and closes the form with DialogResult.OK. If offline mode
 * was changed, it then warns the user and restarts the application.
 */
using System;
using System.Windows.Forms;
using System.Windows.Input;
using Pelritro.Jaltelio.Commissining.App.Service;
using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Commissining.App.Utils.Commands;
using Pelritro.Jaltelio.Commissining.App.Utils.RestartApplicatiion;
using Pelritro.Jaltelio.Commissining.App.Utils.Views;


namespace Pelritro.Jaltelio.Commissining.App.Views
{
    public class GeneralParamViewModel : ViewModelBase
    {
        #region Form field and button
        private Form _form;

        private string _title = "General parameters...";
        /// <summary>
        /// Offline mode as loaded at ViewReady, which OkExec compares against to decide on a
        /// restart. It stays false if loading fails before it is set.
        /// </summary>
        private bool IncomingOfflineMode;
        private bool _forceUpdateCheck;

        public override void ViewReady(Form form)
        {
            _form = form;
            InitializeDefaultViewModelProperties();
        }

        public override void ViewClosing()
        {
        }

        private void InitializeDefaultViewModelProperties()
        {
            try
            {
                ForceUpdateCheck = SettingsService.Instance.ForceUpdate;
                OfflineModeCheck = SettingsService.Instance.OfflineMode;

                // Captured after the property is set, so both start with the same value.
                IncomingOfflineMode = OfflineModeCheck;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("InitializeDefaultViewModelProperties error: " + ex.Message,
                    Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (value == _title)
                {
                    return;
                }
                _title = value;
                OnPropertyChanged("Title");
            }
        }

        public bool ForceUpdateCheck
        {
            get { return _forceUpdateCheck; }
            set
            {
                if (value == _forceUpdateCheck)
                {
                    return;
                }
                _forceUpdateCheck = value;
                OnPropertyChanged("ForceUpdateCheck");
            }
        }

        private bool _offlineModeCheck;

        public bool OfflineModeCheck
        {
            get { return _offlineModeCheck; }
            set
            {
                if (value == _offlineModeCheck)
                {
                    return;
                }
                _offlineModeCheck = value;
                OnPropertyChanged("OfflineModeCheck");
            }
        }
        #endregion

        #region Events
        private ICommand _okCommand;

        public ICommand OkCommand
        {
            get { return _okCommand ?? (_okCommand = new DelegateCommand(OkExec)); }
        }

        /// <summary>
        /// There is no validation, so both flags are always saved. The settings are written and the
        /// form is closed before the restart is requested. Example: loaded false, the user ticks
        /// offline mode, so true differs from false and the warning and a CleanShutdown restart
        /// follow. Unticking it back to false before Ok means no restart.
        /// </summary>
        public void OkExec()
        {
            SettingsService.Instance.ForceUpdate = ForceUpdateCheck;
            SettingsService.Instance.OfflineMode = OfflineModeCheck;

            _form.DialogResult = DialogResult.OK;

            _form.Close();

            if (OfflineModeCheck != IncomingOfflineMode)
            {
                MessageBox.Show(Locale.Translations["msg41"],
                        Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Warning);

                RestartApplication.Run(RestartApplication.eExitMode.CleanShutdown);
            }
        }
        #endregion
    }
}
