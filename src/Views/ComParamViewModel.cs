/*
 * Backs the communication-parameters dialog. When the view is ready, it builds the serial port
 * list from the ports' friendly names, then fills the bound properties from SettingsService,
 * keeping the saved port only if it is still listed. Each setter raises PropertyChanged only when
 * the value really changes, so the form's bindings see every update. Opening the port drop-down
 * rebuilds the list. The Ok command validates the entries, writes them all back to SettingsService
 * and closes the form with DialogResult.OK. Validation failures are gathered into one message box
 * and leave the dialog open.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Windows.Input;
using Pelritro.Jaltelio.Commissining.App.Service;
using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Commissining.App.Utils.Commands;
using Pelritro.Jaltelio.Commissining.App.Utils.SerialPortUtils;
using Pelritro.Jaltelio.Commissining.App.Utils.Views;

namespace Pelritro.Jaltelio.Commissining.App.Views
{
    public class ComParamViewModel : ViewModelBase
    {
        #region Form field and button

        /// <summary>
        /// The hosting form, set by ViewReady. OkExec closes it, so ViewReady has to run before
        /// OkExec.
        /// </summary>
        private Form _form;

        /// <summary>
        /// Starts empty. A saved port that is not in the current list therefore leaves nothing
        /// selected, and validation then reports the port as required.
        /// </summary>
        private string _portComSelected = "";
        private List<PortComInfo> _portComList;
        private string _title = "Communication parameters...";

        private bool _advancedGroupVisible;
        private bool _logVerboseVisible;
        private bool _logVerboseCheck;
        private string _slaveAddressText;

        private string _baudRateText;
        private string _dataBitsText;
        private string _parityText;
        private string _stopBitsText;

        public override void ViewReady(Form form)
        {
            _form = form;
            // The port list is built before the defaults are loaded.
            // InitializeDefaultViewModelProperties checks the saved port against PortComList,
            // which stays null until Rs485ConverterAvailability assigns it.
            Rs485ConverterAvailability();
            InitializeDefaultViewModelProperties();
        }

        public override void ViewClosing()
        {
        }

        private void InitializeDefaultViewModelProperties()
        {
            // An exception stops the remaining assignments. Properties set before it keep their
            // new values, the others keep their old ones, and the message is shown rather than
            // rethrown.
            try
            {

                LogVerboseVisible = false;
                LogVerboseCheck = false;

                SlaveAddressText = SettingsService.Instance.SlaveAddress;

                // Example: with COM1 and COM3 listed and COM5 saved, no ValueMember matches, so
                // PortComSelected keeps its current value.
                if (PortComList.Any(x => x.ValueMember.Equals(SettingsService.Instance.PortCom)))
                {
                    PortComSelected = SettingsService.Instance.PortCom;
                }

                // The advanced values below are loaded even though the group starts hidden. They
                // are validated only while AdvancedGroupVisible is true.
                AdvancedGroupVisible = false;

                BaudRateText = SettingsService.Instance.BaudRate;
                DataBitsText = SettingsService.Instance.DataBits;
                ParityText = SettingsService.Instance.Parity;
                StopBitsText = SettingsService.Instance.StopBits;


            }
            catch (System.Exception ex)
            {
                MessageBox.Show("InitializeDefaultViewModelProperties error: " + ex.Message,
                    Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public List<PortComInfo> PortComList
        {
            get { return _portComList; }
            set
            {
                // This compares references. Assigning the same list object raises nothing, but
                // Rs485ConverterAvailability always assigns a new list, so every rebuild notifies
                // the view even when the contents match.
                if (value == _portComList)
                {
                    return;
                }
                _portComList = value;
                OnPropertyChanged("PortComList");
            }
        }

        public string PortComSelected
        {
            get { return _portComSelected; }
            set
            {
                // Strings compare by value here, so setting the same text again raises no
                // PropertyChanged. The other setters follow the same pattern.
                if (value == _portComSelected)
                {
                    return;
                }
                _portComSelected = value;
                OnPropertyChanged("PortComSelected");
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

        public bool AdvancedGroupVisible
        {
            get { return _advancedGroupVisible; }
            set
            {
                if (value == _advancedGroupVisible)
                {
                    return;
                }
                _advancedGroupVisible = value;
                OnPropertyChanged("AdvancedGroupVisible");
            }
        }

        public bool LogVerboseVisible
        {
            get { return _logVerboseVisible; }
            set
            {
                if (value == _logVerboseVisible)
                {
                    return;
                }
                _logVerboseVisible = value;
                OnPropertyChanged("LogVerboseVisible");
            }
        }

        public bool LogVerboseCheck
        {
            get { return _logVerboseCheck; }
            set
            {
                if (value == _logVerboseCheck)
                {
                    return;
                }
                _logVerboseCheck = value;
                OnPropertyChanged("LogVerboseCheck");
            }
        }

        public string SlaveAddressText
        {
            get { return _slaveAddressText; }
            set
            {
                if (value == _slaveAddressText)
                {
                    return;
                }
                _slaveAddressText = value;
                OnPropertyChanged("SlaveAddressText");
            }
        }

        /// <summary>
        /// The leading empty entry gives an unselected choice. An empty value fails validation only
        /// while AdvancedGroupVisible is true, and the same holds for the data bits, parity and
        /// stop bits lists.
        /// </summary>
        public string[] BaudRateList { get; } =
            {"", "300","1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200", "230400", "460800", "921600"};

        public string BaudRateText
        {
            get { return _baudRateText; }
            set
            {
                if (value == _baudRateText)
                {
                    return;
                }
                _baudRateText = value;
                OnPropertyChanged("BaudRateText");
            }
        }

        public string[] DataBitsList { get; } = {"", "7", "8"};

        public string DataBitsText
        {
            get { return _dataBitsText; }
            set
            {
                if (value == _dataBitsText)
                {
                    return;
                }
                _dataBitsText = value;
                OnPropertyChanged("DataBitsText");
            }
        }

        public string[] ParityList { get; } = { "", "None", "Odd", "Even", "Mark", "Space" };

        public string ParityText
        {
            get { return _parityText; }
            set
            {
                if (value == _parityText)
                {
                    return;
                }
                _parityText = value;
                OnPropertyChanged("ParityText");
            }
        }

        public string[] StopBitsList { get; } = { "", "1", "2" };

        public string StopBitsText
        {
            get { return _stopBitsText; }
            set
            {
                if (value == _stopBitsText)
                {
                    return;
                }
                _stopBitsText = value;
                OnPropertyChanged("StopBitsText");
            }
        }
        #endregion

        #region Events

        private ICommand _cboPortComDropDownCommand;

        public ICommand CboPortComDropDownCommand
        {
            get { return _cboPortComDropDownCommand ?? (_cboPortComDropDownCommand = new DelegateCommand(CboPortComDropDown)); }
        }

        /// <summary>
        /// Runs each time the port combo box drops down, so ports attached after the dialog opened
        /// appear in the list. The current selection is not checked again against the new list.
        /// </summary>
        public void CboPortComDropDown()
        {
            Rs485ConverterAvailability();
        }

        private ICommand _okCommand;

        public ICommand OkCommand
        {
            get { return _okCommand ?? (_okCommand = new DelegateCommand(OkExec)); }
        }

        /// <summary>
        /// When validation fails, nothing is written and the dialog stays open.
        /// </summary>
        public void OkExec()
        {
            if (!ValidateDataEntry())
            {
                return;
            }

            // All seven values are written, including the advanced ones while their group is
            // hidden. Verbose receives LogVerboseCheck, which InitializeDefaultViewModelProperties
            // resets to false each time the view becomes ready.
            SettingsService.Instance.Verbose = LogVerboseCheck;
            SettingsService.Instance.SlaveAddress = SlaveAddressText;
            SettingsService.Instance.PortCom = PortComSelected;
            SettingsService.Instance.BaudRate = BaudRateText;
            SettingsService.Instance.DataBits = DataBitsText;
            SettingsService.Instance.Parity = ParityText;
            SettingsService.Instance.StopBits = StopBitsText;

            // DialogResult is set before Close so that the caller of ShowDialog sees OK rather
            // than Cancel.
            _form.DialogResult = DialogResult.OK;
            _form.Close();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Takes the text between the last "(COM" and the last ")" and drops the parentheses.
        /// Example: for "USB Serial Port (COM3)", startIndex is 16 and the last ")" is at 21, so
        /// length is 5 and Substring(17, 4) returns "COM3".
        /// </summary>
        private string ExtractComFromFriendlyName(string friendlyName)
        {
            int startIndex = friendlyName.LastIndexOf("(COM");
            int length = friendlyName.LastIndexOf(")")- startIndex;
            return friendlyName.Substring(startIndex + 1, length - 1);
        }

        /// <summary>
        /// Builds a new PortComInfo for each friendly name that SerialPortUtils reports, showing
        /// the full name and keeping the extracted port name as the value. With no ports,
        /// PortComList becomes an empty list rather than null.
        /// </summary>
        private void Rs485ConverterAvailability()
        {
            var list = new List<PortComInfo>();
            string[] friendlyNames = SerialPortUtils.GetPortFriendlyNames();
            if (friendlyNames.Length != 0)
            {
                foreach (string friendlyName in friendlyNames)
                {
                    var valueMember = ExtractComFromFriendlyName(friendlyName);
                    list.Add(new PortComInfo
                    {
                        DisplayMember = friendlyName,
                        ValueMember = valueMember
                    });
                }
            }
            PortComList = list;
        }

        #region Validation

        /// <summary>
        /// Returns true when GetDataEntryErrors finds nothing. Otherwise a single error box lists
        /// every problem: a heading and a blank line, then each message followed by ";" and a
        /// newline, then one more newline. Two errors A and B give the heading, a blank line, "A;",
        /// "B;" and a blank line.
        /// </summary>
        private bool ValidateDataEntry()
        {
            var errors = GetDataEntryErrors();

            if (errors.Count > 0)
            {
                StringBuilder builder = new StringBuilder();
                builder.Append(Locale.Translations["scomWrongData"] + "\n\n");
                foreach (var error in errors)
                {
                    builder.Append(error);
                    builder.Append(";\n");
                }

                builder.Append("\n");

                MessageBox.Show(
                    builder.ToString(),
                    Locale.Translations["scomTitle"], MessageBoxButtons.OK, MessageBoxIcon.Error);

                return false;
            }
            return true;
        }

        /// <summary>
        /// Collects localized messages in a fixed order: slave address, then port, then baud rate,
        /// data bits, parity and stop bits, the last four only while AdvancedGroupVisible is true.
        /// Null and empty count as missing, text made only of spaces passes, and no value is
        /// checked against its list.
        /// </summary>
        private List<string> GetDataEntryErrors()
        {
            var errorList = new List<string>();

            if (string.IsNullOrEmpty(SlaveAddressText))
            {
                errorList.Add(Locale.Translations["scomSlaveAddrRequired"]);
            }

            if (string.IsNullOrEmpty(PortComSelected))
            {
                errorList.Add(Locale.Translations["scomPortComRequired"]);
            }

            if (AdvancedGroupVisible == true)
            {

                if (string.IsNullOrEmpty(BaudRateText))
                {
                    errorList.Add(Locale.Translations["scomBaudRateRequired"]);
                }

                if (string.IsNullOrEmpty(DataBitsText))
                {
                    errorList.Add(Locale.Translations["scomDataBitsRequired"]);
                }

                if (string.IsNullOrEmpty(ParityText))
                {
                    errorList.Add(Locale.Translations["scomParityRequired"]);
                }

                if (string.IsNullOrEmpty(StopBitsText))
                {
                    errorList.Add(Locale.Translations["scomStopBitsRequired"]);
                }
            }

            return errorList;
        }
        #endregion
        #endregion

        /// <summary>
        /// One port entry. DisplayMember holds the friendly name shown in the combo box, and
        /// ValueMember holds the extracted port name, which is matched against and saved as
        /// SettingsService.PortCom.
        /// </summary>
        public class PortComInfo
        {
            public string DisplayMember { get; set; } = string.Empty;
            public string ValueMember { get; set; } = string.Empty;
        }
    }
}
