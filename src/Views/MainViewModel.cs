using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Input;
using Pelritro.Jaltelio.Commissining.App.Events;
using Pelritro.Jaltelio.Commissining.App.Model;
using Pelritro.Jaltelio.Commissining.App.Service;
using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Commissining.App.Utils.Commands;
using Pelritro.Jaltelio.Commissining.App.Utils.Views;
using Pelritro.Jaltelio.Crypto.Rijndael;

using Pelritro.Jaltelio.Communication;
using Pelritro.Jaltelio.Commissining.App.Utils.SerialPortUtils;
using Pelritro.Jaltelio.Protocols;
using Pelritro.Jaltelio.Devices;

namespace Pelritro.Jaltelio.Commissining.App.Views
{
   

    /// <summary>
    /// View model behind the main form; OnPropertyChanged and Post come from ViewModelBase, and
    /// Post is how the background tasks below hand log lines, progress and events back for the UI
    /// to consume.
    /// </summary>
    public class MainViewModel : ViewModelBase
    {
        //declare handler
        Device_eXM Device_eXM_handler;

        /// <summary>
        /// Assigned first thing in ViewReady; InitializeUserInterfaceSizeAndPosition,
        /// SaveMdiMainParameterToFileIni and ViewClosing dereference it, so none of them may run
        /// before ViewReady.
        /// </summary>
        private System.Windows.Forms.Form _form;

        //Firmware Upload UploadStep 
        eFirmwareUploadStepEnum UploadStep;

        //-------------------------------------------------------------
        //gestione startPanel
        private bool _isBusy;
        /// <summary>
        /// Backing field for the form title, filled by InitializeDefaultViewModelProperties from
        /// the translated application title plus the assembly version.
        /// </summary>
        private string _title;

        /// <summary>
        /// Text shown as the current program file: a translated placeholder at start, then the full
        /// path of each S-record file while an "ESM" upload runs.
        /// </summary>
        private string _programPath;
        private Color _programPathColor;
        /// <summary>
        /// Backing fields for the enable flags of the form's groups and buttons;
        /// StartFirmwareUpload clears and restores them around every upload so the user can't start
        /// other work meanwhile.
        /// </summary>
        private bool _firmwareUploadStartEnabled;
        private bool _dataUploadStartEnabled;
        private bool _programGroupEnabled;
        private bool _dataGroupEnabled;
        private bool _menuGroupEnabled;

        private bool _cboPumpCodesEnabled;
        /// <summary>
        /// Full pump-code list bound to the combo box; replaced as a whole by
        /// InitializePumpCodesList.
        /// </summary>
        private List<PumpCodeBinding> _pumpCodes;
        /// <summary>
        /// Filtered pump-code list for the searchable combo; UpdatePumpListOnArgs replaces it while
        /// the user types.
        /// </summary>
        private List<PumpCodeBinding> _PumpCodesSearcheable;

        /// <summary>
        /// Master list rebuilt by InitializePumpCodesList, with a blank first entry followed by one
        /// entry per distinct pump code; the filter always starts from this list.
        /// </summary>
        private List<PumpCodeBinding> PumpCodesList { get; set; } = new List<PumpCodeBinding>();
        /// <summary>
        /// Working result of the last filter; it is pushed to PumpCodesSearcheable so the binding
        /// sees a change.
        /// </summary>
        public List<PumpCodeBinding> PumpCodesSearcheableList { get; set; } = new List<PumpCodeBinding>();

        /// <summary>
        /// Item code of the chosen pump; its setter looks up the matching drive code.
        /// </summary>
        private string _pumpCodeSelected;
        /// <summary>
        /// Padded "item  -  description" text of the chosen pump, used only in the upload start log
        /// line.
        /// </summary>
        private string _pumpCodeSelectedFullDex;
        /// <summary>
        /// Drive code copied from the selected PumpCodeBinding; an empty value makes
        /// StartFirmwareUpload refuse to start.
        /// </summary>
        private string _driveCode;
        private Color _driveCodeBackColor;

        private bool _btnStartEnabled;
        /// <summary>
        /// The field initializer runs at construction, so Locale.Translations must already hold
        /// this key when the view model is created.
        /// </summary>
        private string _btnStartCaption = Locale.Translations["btnStartFirmwareUpload"];
         
        /// <summary>
        /// HTML hex colors turned into Color by ColorTranslator.FromHtml; the start color marks the
        /// idle button and the stop color marks a running non-"ESM" upload the button can cancel.
        /// </summary>
        private const string BTN_START_COLOR = "#C0FFC0";
        private const string BTN_STOP_COLOR = "#FF9999";
         
        /// <summary>
        /// Current back color of the start button, switched between the two constants above.
        /// </summary>
        private Color _btnStartBackColor;

        //-------------------------------------------------------------

        private bool _lblLogVisible;
        /// <summary>
        /// The two log-link getters below compute their values from the log length and IsBusy
        /// rather than reading these fields.
        /// </summary>
        private bool _lnkSaveLogVisible;
        private bool _lnkSaveLogEnabled;
        /// <summary>
        /// Progress percentages for the program and data uploads; only the program value is driven
        /// by the code below.
        /// </summary>
        private int _programUploadProgress;
        private int _dataUploadProgress;

        /// <summary>
        /// Local catalogue model read from disk by InitializeSettingsData; the synchronization
        /// methods replace its CnfDb or FwDb lists, stamp LastSynchronizationUtc and write it back
        /// through SettingsDataService.WriteFile.
        /// </summary>
        private SettingsData SettingsData { get; set; }

        /// <summary>
        /// Single in-memory log behind the Log property; readonly, so Clear empties it in place,
        /// and AppendLogEntryToReplaceCallBack edits its text in place.
        /// </summary>
        private readonly StringBuilder _logStringBuilder = new StringBuilder();
        /// <summary>
        /// Verification option flags bound to the form; FlashVerifyAlso defaults to true in
        /// InitializeDefaultViewModelProperties.
        /// </summary>
        private bool _flashVerifyAlso;
        private bool _eepromVerifyAlso;

        /// <summary>
        /// Shows the offline marker; set once in ViewReady from SettingsService.OfflineMode.
        /// </summary>
        private bool _lblOfflineVisible;

        /// <summary>
        /// Names and folder of the S-record file currently being flashed, assigned once per
        /// catalogue entry inside the "ESM" upload loop.
        /// </summary>
        private string FileNameBin { get; set; }
        private string FileNameMot { get; set; }
        private string FileNameMotWithoutExt { get; set; }
        /// <summary>
        /// Folder that holds the catalogue files, built the same way as the path check in
        /// StartFirmwareUpload.
        /// </summary>
        private string PathFileNameMot {get; set;}

        private delegate void ProcessingString(string input);

        /// <summary>
        /// Raised through RaiseOnSynchronizedDatabase with the result and message of a catalogue
        /// sync; ViewReady subscribes OnSynchronizedDatabase, which rebuilds the pump-code lists.
        /// </summary>
        public event OnSynchronizedDatabaseEventHandler SynchronizedDatabaseEvent;
        /// <summary>
        /// Raised after the background port scan with every port friendly name found; ViewReady
        /// subscribes OnRS485ConverterAvailability.
        /// </summary>
        public event OnRs485ConverterAvailabilityEventHandler RS485ConvertAvailabilityEvent;

        /// <summary>
        /// Startup sequence, whose order matters: the form reference is stored before sizing uses
        /// it, both event handlers are subscribed before any sync can complete, and SettingsData is
        /// loaded before SynchronizeConfigurationDatabase reads LastSynchronizationUtc.
        /// </summary>
        public override void ViewReady(System.Windows.Forms.Form form)
        {
            // Stored first because the sizing step and every later window operation use this
            // reference.
            _form = form;
            // The settings path sits next to the entry executable and is only written to the log
            // here.
            string settingsPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "settings.ini");

            InitializeUserInterfaceSizeAndPosition();
            AppendLogEntry(settingsPath);
            // Version of the executing assembly, formatted by Version.ToString as four
            // dot-separated numbers.
            string Version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            AppendLogEntry(Locale.Translations["appTitle"] + " - v" + Version);
            // Subscribed before any sync starts, so even a sync that completes quickly still
            // reaches InitializePumpCodesList.
            SynchronizedDatabaseEvent += OnSynchronizedDatabase;
            RS485ConvertAvailabilityEvent += OnRS485ConverterAvailability;

            // Defaults first, then local data: InitializeSettingsData must have filled
            // SettingsData before the sync below runs.
            InitializeDefaultViewModelProperties();
            InitializeSettingsData();
            // Mirrors the offline setting in the UI once; later changes to the setting don't
            // update this label.
            LblOfflineVisible = SettingsService.Instance.OfflineMode;

            //check first if configurationdatabase file is present with correct CRC
            CheckingDatabaseIntegrity();

            // Starts a thread-pool scan and returns at once; the port result reaches the UI later
            // through Post, possibly after the sync below has begun.
            CheckForRs485ConverterAvailability();
            
            // Online start: download with a reachability ping first. The returned Task isn't
            // awaited, so ViewReady returns while the sync is still running.
            if(!SettingsService.Instance.OfflineMode)
            {
                SynchronizeConfigurationDatabase(false, true, string.Empty);
            }
                      

            // Offline start: rebuild the catalogue from the encrypted file in DataFolder, without
            // a ping or a download; only one of the two branches can run because both test the
            // same flag.
            if (SettingsService.Instance.OfflineMode)
            {
                SynchronizeConfigurationDatabase(true, false, string.Empty);
            }
            

        }

        /// <summary>
        /// On close, records the window geometry in SettingsService and raises FormIsClosing on an
        /// existing upload handler so it can react to the shutdown.
        /// </summary>
        public override void ViewClosing()
        {
            // Only hands the values to SettingsService; persisting them is left to that service.
            SaveMdiMainParameterToFileIni();
            _form.Refresh();

            // The handler exists only after a non-"ESM" upload has started, hence the null check.
            if (Device_eXM_handler != null)
            {
                Device_eXM_handler.FormIsClosing = true;
            }
            

        }

        /// <summary>
        /// Sizes the form to the primary screen: height is screen height / 1.25 and width keeps the
        /// screen's aspect ratio, then the form is centered. For 1920x1080 the ratio is 1.777…,
        /// height 864 and width 1536, placed at (192, 108).
        /// </summary>
        private void InitializeUserInterfaceSizeAndPosition()
        {

            //Inizializzo Mdi Parent Form
            int SchermoLunghezza = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;
            int SchermoLarghezza = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;

            // Width-to-height ratio in floating point; integer division would truncate it to 1.
            double rapporto = (double)SchermoLarghezza / SchermoLunghezza;

            // Integer cast truncates, e.g. 1080 / 1.25 = 864 exactly, but 1050 / 1.25 = 840.
            int defaultHeight = (int)(SchermoLunghezza / 1.25);

            int defaultWidth = (int)(defaultHeight * rapporto);

            // Manual start position is required, otherwise WinForms ignores the Location set
            // below.
            _form.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            _form.Height = defaultHeight;
            _form.Width = defaultWidth;
            // Centering uses integer halves of the leftover space on each axis.
            _form.Location = new System.Drawing.Point((SchermoLarghezza - _form.Width) / 2, (SchermoLunghezza - _form.Height) / 2);


        }


        /// <summary>
        /// Copies the current height, width and top-left corner into SettingsService as strings,
        /// the format those settings are stored in.
        /// </summary>
        private void SaveMdiMainParameterToFileIni()
        {
            //---------------------------------------------
            //Mdi Form posizione
            //---------------------------------------------
            SettingsService.Instance.Height = _form.Height.ToString();
            SettingsService.Instance.Width = _form.Width.ToString();
            SettingsService.Instance.PosX = _form.Location.X.ToString();
            SettingsService.Instance.PosY = _form.Location.Y.ToString();

        }

        private void CheckingDatabaseIntegrity()
        {

        }


        private void GenerateSomeExampleFiles()
        {
        }


        /// <summary>
        /// Looks for the configured port name as a substring of any friendly name, so "COM3"
        /// matches an entry such as "USB Serial Port (COM3)"; an exception shows its message and
        /// the method returns false.
        /// </summary>
        private bool CheckIfRs485IsAvailable(string port)
        {
            try
            {
                // Friendly names come from SerialPortUtils and include the COM name, which is why
                // a substring test is used here.
                string[] foundList = SerialPortUtils.GetPortFriendlyNames();

                // Any, so the first matching name is enough; an empty list gives false.
                return foundList.Any(x => x.Contains(port));
            }
            catch (System.Exception EError)
            {
                // Errors are shown immediately because CommunicationMenu runs this check on the UI
                // thread right after the dialog closes.
                MessageBox.Show(
                     "CheckIfRs485IsAvailable error: " + EError.Message
                     );
                return false;
            }
        }


        /// <summary>
        /// Logs the search, enumerates ports on the thread pool and posts the result back; any port
        /// at all counts as a converter, and the configured port is checked afterwards by
        /// OnRS485ConverterAvailability.
        /// </summary>
        private void CheckForRs485ConverterAvailability()
        {
            AppendLogEntry(Locale.Translations["msg03"]);//"Ricerca connessione con RS485."
            // The enumeration can be slow, so it runs off the UI thread; nothing else waits on
            // this task.
            Task.Run(() =>
            {
                // Captured in the closure and read later inside the posted delegate.
                string[] coms = SerialPortUtils.GetPortFriendlyNames();

                string comlist = string.Join(" | ", coms);


                // Post moves the log writes and property changes off the pool thread, since they
                // drive bound controls.
                Post(delegate (object c)
                {
                    // A non-empty list enables programming and raises the availability event,
                    // whose handler may open the communication dialog.
                    if (coms.Length != 0)
                    {
                        AppendLogEntry(Locale.Translations["msg04"]); //"Convertitore di rete RS485 rilevato."
                        ProgramGroupEnabled = true;
                        BtnStartEnabled = true;

                        // Raised only when at least one port exists, so the communication dialog
                        // is never opened from here for an empty list.
                        RaiseRS485ConvertAvailability(coms);

                        return;
                    }
                    // With no ports the program group is still enabled, but the start button stays
                    // disabled until CommunicationMenu finds the port.
                    AppendLogEntry(Locale.Translations["msg05"]); //"Convertitore di rete RS485 non rilevato."
                    ProgramGroupEnabled = true;
                    BtnStartEnabled = false;

                });

            });
        }



        /// <summary>
        /// Firmware-registry sync: checks connectivity with a ping, then on a pool thread downloads
        /// a JSON list of firmware descriptors, downloads each file whose local CRC32 differs,
        /// stores the registry in FwDb, stamps the UTC time and writes SettingsData.
        /// </summary>
        private void SynchronizeFirmwareDatabase()
        {
            AppendLogEntry(Locale.Translations["msg26"]); //"Sincronizzazione database di firmware (be patient)..."
            // DoEvents lets the log line paint before the blocking ping below.
            System.Windows.Forms.Application.DoEvents();


            // Prima di effettuare una sincronizzazione e' opportunio testare la connessione ad internet
            bool success;

            // A PingException counts as no connection; any other reply status than Success also
            // sets success to false.
            try
            {
                using (Ping ping = new Ping())
                {
                    // Synchronous Send blocks the UI thread until a reply or timeout.
                    PingReply reply = ping.Send("8.8.8.8");
                    success = (reply.Status == IPStatus.Success);
                }
            }
            catch (PingException)
            {
                AppendLogEntry(Locale.Translations["msg30"]); //"Sincronizzazione fallita. Connessione a internet assente o bloccata dal firewall."
                success = false;
            }

            // Without connectivity nothing is downloaded and the stored FwDb stays as it was.
            if (!success)
            {
                AppendLogEntry(Locale.Translations["msg30"]); //"Sincronizzazione fallita. Connessione a internet assente o bloccata dal firewall."
                return;//sync is failed.

            }
            else
            {
                // The download work runs on a pool thread; every log line from it goes through
                // Post.
                Task.Run(async () =>
                {
                    WebClient client = new WebClient();

                    try
                    {
                        string registryContent = await client.DownloadStringTaskAsync("https://fwstore.example/registry/fw-registry.json");

                        // Deserialization errors land in the catch below, which logs a generic
                        // failure.
                        List<FirmwareFileDescriptor> registry = Newtonsoft.Json.JsonConvert.DeserializeObject<List<FirmwareFileDescriptor>>(
                            registryContent);

                        foreach (FirmwareFileDescriptor desc in registry)
                        {
                            bool attemptDownload = true;

                            // Rejects descriptor names that would resolve outside DataFolder, such
                            // as "..\x.bin"; such entries are only logged and skipped.
                            if (!IsInsideFolder(SettingsDataService.Instance.DataFolder, desc.Name))
                            {
                                Post(delegate (object p)
                                {
                                    AppendLogEntry("The file name " + desc.Name + " is invalid.");
                                });
                                continue;
                            }

                            // Local copy path that the CRC comparison below reads.
                            string localFilePath = System.IO.Path.Combine(SettingsDataService.Instance.DataFolder, desc.Name);
                            // Skips the download when a local copy exists and its CRC32 equals the
                            // descriptor's, so unchanged files aren't fetched again.
                            if (File.Exists(localFilePath) && Force.Crc32.Crc32Algorithm.Compute(File.ReadAllBytes(localFilePath)) == desc.Crc32)
                            {
                                attemptDownload = false;
                            }

                            if (attemptDownload)
                            {
                                // A failed download throws into the catch, which ends the whole
                                // loop for the remaining descriptors.
                                byte[] fileContents = await client.DownloadDataTaskAsync(desc.Uri);

                                // Downloaded bytes are checked against the descriptor CRC before
                                // writing, so a corrupt download never overwrites the local file.
                                if (Force.Crc32.Crc32Algorithm.Compute(fileContents) != desc.Crc32)
                                {
                                    Post(delegate (object p)
                                    {
                                        AppendLogEntry("The CRC32 of the " + desc.Name + " file is invalid.");
                                    });
                                    continue;
                                }

                                // Overwrites any existing file of the same name in DataFolder.
                                File.WriteAllBytes(System.IO.Path.Combine(SettingsDataService.Instance.DataFolder, desc.Name), fileContents);

                                Post(delegate (object p)
                                {
                                    AppendLogEntry("The " + desc.Name + " has been synchronized succesfully.");
                                });
                            }
                        }

                        //Update the right model and write to file system
                        SettingsData.FwDb.Clear();
                        // The deserialized registry becomes FwDb and the UTC timestamp is set
                        // before the model is written back to disk.
                        SettingsData.FwDb = registry;
                        SettingsData.LastSynchronizationUtc = DateTime.UtcNow;
                        SettingsDataService.Instance.WriteFile(SettingsData);

                        Post(delegate (object p)
                        {
                            AppendLogEntry(Locale.Translations["msg27"]); //"Sincronizzazione avvenuta con succeso!"
                        });
                        // The client is disposed on both the success and the failure path.
                        client.Dispose();
                    }
                    catch (Exception)
                    {
                        Post(delegate (object p)
                        {
                            AppendLogEntry(
                                "Sychronization failed (firmware). Please retry later."); //"Sincronizzazione fallita. Riprovare piu' tardi."
                        });
                        client.Dispose();
                    }
                });
            }
        }

        /// <summary>
        /// Rebuilds CnfDb. Online and reachable, it downloads the encrypted catalogue, decrypts it
        /// and fetches changed configuration files by CRC32. Offline, it decrypts offlineInputFile
        /// or the default .bin in DataFolder. Online but unreachable, it reads the plain JSON an
        /// earlier successful sync left in DataFolder. Returns true only when CnfDb was replaced
        /// and saved.
        /// </summary>
        private Task<bool> SynchronizeConfigurationDatabase(bool isOfflineMode, bool doPing, string offlineInputFile)
        {
            // Cleared only in the fallback branch taken when a previous sync exists; it picks the
            // final message between msg39 (remote) and msg40 (local update).
            bool syncFromRemoteDatabase = true;

            // Starts true online, where the ping below may lower it, and false offline; when
            // doPing is false and the mode is online, it stays true and the download is attempted
            // directly.
            bool success = !isOfflineMode;


            //specify the location stating from build solution
                
            string url_db = "https://configdb.example/";//default
            // The catalogue file name (urn_json) and the base location (url_db) are kept
            // separately because configuration files are later fetched from url_db and stored
            // under the urn's .bin and .json names.
            string urn_json = "smart_pump_configuration_file.json";//default

            // Path.Combine adds a backslash only when the base doesn't already end in a separator;
            // '/' counts as one, so a base ending in '/' joins cleanly.
            string uri_json =  Path.Combine("https://configdb.example/", "smart_pump_configuration_file.json"); //default

            // Settings override table: only Url set → custom base with the default file name; only
            // Urn set → default base with the custom file name; both set → both custom; neither
            // set → all defaults.
            if (!isOfflineMode)
            {
                // Url alone: the file name keeps its default value.
                if (!string.IsNullOrEmpty(SettingsService.Instance.Url) && string.IsNullOrEmpty(SettingsService.Instance.Urn))
                {
                    url_db = SettingsService.Instance.Url;
                    uri_json = Path.Combine(SettingsService.Instance.Url, "smart_pump_configuration_file.json");
                }
                else
                {
                    // Urn alone: url_db keeps its default, so configuration files are still
                    // fetched from the default base.
                    if (string.IsNullOrEmpty(SettingsService.Instance.Url) && !string.IsNullOrEmpty(SettingsService.Instance.Urn))
                    {
                        urn_json = SettingsService.Instance.Urn;
                        uri_json = Path.Combine("https://configdb.example/", SettingsService.Instance.Urn);
                    }
                    else
                    {
                        // Both set: base and file name both come from settings.
                        if (!string.IsNullOrEmpty(SettingsService.Instance.Url) && !string.IsNullOrEmpty(SettingsService.Instance.Urn))
                        {
                            url_db = SettingsService.Instance.Url;
                            urn_json = SettingsService.Instance.Urn;
                            uri_json = Path.Combine(SettingsService.Instance.Url, SettingsService.Instance.Urn);
                        }
                    }
                }
            }


            // Prima di effettuare una sincronizzazione e' opportunio testare la connessione ad internet
            
            if (!isOfflineMode)
            {
                // The ping target comes from settings; only PingException and SocketException are
                // turned into success = false, other exception types are not caught here.
                AppendLogEntry(Locale.Translations["msg26"]);//"Sincronizzazione database Firmware in corso..."

                // Synchronize passes doPing = false, so a manual sync skips this check and relies
                // on the download failing instead.
                if (doPing)
                {
                    try
                    {
                        using (Ping ping = new Ping())
                        {
                            // Any status other than Success counts as unreachable.
                            PingReply reply = ping.Send(SettingsService.Instance.PingAddress);
                            success = (reply.Status == IPStatus.Success);
                        }
                    }
                    catch (Exception e) when (e is PingException || e is SocketException)
                    {
                        // Unreachable: the code below warns and the task reads the local plain
                        // JSON instead of downloading.
                        success = false;
                    }
                }
            }


            // Fallback branch for offline mode or a failed ping: it tells the user whether an
            // older catalogue exists and how old it is before the task runs.
            if (!success || isOfflineMode)
            {
                // A default LastSynchronizationUtc means no sync has ever stored a catalogue on
                // this PC.
                bool isFirstTimeSync = SettingsData.LastSynchronizationUtc == DateTime.MinValue;
                string msg = string.Empty;
                string message = string.Empty;

                //Connessione a internet assente o bloccata dal firewall.
                //Impossibile sincronizzare il catalogo pompe. Verra' utilizzato il vecchio catalogo presente su questo PC.
                //o
                //Impossibile sincronizzare il catalogo pompe e non risulata presente nessuna versione del catalogo su questo PC.

                //last synchronization was at the (**lastSyncDateHere**)

                if (isFirstTimeSync)
                {
                    //Impossibile sincronizzare il catalogo pompe e non risulata presente nessuna versione del catalogo su questo PC. Riprovare piu' tardi.
                    msg = isOfflineMode ? string.Empty : Locale.Translations["msg30"] + " " + Locale.Translations["msg33"];
                    // Offline gives an empty msg, which AppendLogEntry still writes as a bare
                    // blank line; the dialog text always includes msg33.
                    var text = isOfflineMode ? Locale.Translations["msg33"] : Locale.Translations["msg30"] + "\n\n" + Locale.Translations["msg33"];

                    // The log gets the two messages on one line; the dialog below gets them
                    // separated by a blank line.
                    AppendLogEntry(msg);

                    // Modal on the UI thread; the task below starts only after the user closes it.
                    MessageBox.Show(text,
                        Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Warning
                    );

                }
                else
                {
                    // A catalogue exists, so the result is reported as a local update (msg40)
                    // instead of a remote sync.
                    syncFromRemoteDatabase = false;

                    // The date is formatted in Italian only when the Language setting equals
                    // "Italian" exactly; every other value uses en-US.
                    System.Globalization.CultureInfo ci = new System.Globalization.CultureInfo(SettingsService.Instance.Language.Equals("Italian") ? "it-IT" : "en-US");
                    string lastSyncDateMessage = SettingsData.LastSynchronizationUtc.ToString("D", ci);
                    // Age of the stored catalogue in fractional days, measured in UTC on both
                    // sides.
                    double diffInDays = (DateTime.UtcNow - SettingsData.LastSynchronizationUtc).TotalDays;


                    // Truncation means anything under one full day warns nothing: 0.9 days gives 0
                    // and no dialog, while 3.7 days reports 3.
                    if ((int)diffInDays > 0)
                    {
                        // msg32 receives the long date and the whole-day count, e.g. the stored
                        // date and 3.
                        msg = Locale.Translations["msg30"] + " " + String.Format(Locale.Translations["msg32"], lastSyncDateMessage, (int)diffInDays);
                        var text = Locale.Translations["msg30"] + "\n\n" + String.Format(Locale.Translations["msg32"], lastSyncDateMessage, (int)diffInDays);

                        AppendLogEntry(msg);

                        MessageBox.Show(text,
                            Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Warning
                        );
                    }
                }
            }


            // All file and network work runs on the thread pool; results reach the UI only through
            // Post, and the bool result is what SynchronizeFirmwareDatabaseOffline awaits.
            return Task.Run(async () =>
            {
                // Disposed in the finally block, which also runs on every early return.
                WebClient client = new WebClient();

                try
                {
                    string registryContent = string.Empty;

                    // Encrypted source: online and reachable downloads it, offline reads it
                    // locally; the else branch handles online but unreachable, using the plain
                    // JSON from a previous sync.
                    if (success || isOfflineMode)
                    {

                        // path_file_Download is the encrypted input and path_file_Temp the
                        // decrypted JSON output, both decided below.
                        string path_file_Download =  string.Empty;
                        string path_file_Temp = string.Empty;

                        // Online: the .bin beside the configured JSON name is downloaded, e.g.
                        // "smart_pump_configuration_file.json" becomes
                        // "smart_pump_configuration_file.bin" in both the name and the URI.
                        if (!isOfflineMode)
                        {
                            //we need to download the file smart_pump_configuration_file.bin 
                            //
                            string fileName = Path.ChangeExtension(urn_json, ".bin");

                            // The same extension swap on the full URI gives the download address
                            // of the encrypted catalogue.
                            string uri_bin = Path.ChangeExtension(uri_json, ".bin");

                            // A download error throws into the catch below: msg38, event with
                            // false, result false.
                            byte[] fileContents = await client.DownloadDataTaskAsync(uri_bin);

                            //create file path for temp
                            System.IO.File.WriteAllBytes(
                                Path.Combine(System.IO.Path.GetTempPath(), fileName), fileContents);

                            // Both paths are in the user's temp folder; the decrypted JSON is
                            // later copied into DataFolder when success is true.
                            path_file_Download = Path.Combine(System.IO.Path.GetTempPath(), fileName);
                            path_file_Temp = Path.Combine(System.IO.Path.GetTempPath(), urn_json);

                        }
                        else
                        {
                            // An explicit file from the ZIP import wins over the default .bin name
                            // in DataFolder.
                            if (!string.IsNullOrEmpty(offlineInputFile))
                            {
                                path_file_Download = offlineInputFile;
                            }
                            else
                            {
                                // Default offline source: the .bin twin of the urn name inside
                                // DataFolder.
                                path_file_Download = Path.Combine(SettingsDataService.Instance.DataFolder, Path.ChangeExtension(urn_json, ".bin"));
                                
                            }

                            //create file path for temp
                            path_file_Temp = Path.Combine(System.IO.Path.GetTempPath(), urn_json);

                        }
                        
                        
                        // Decryption returns a tuple: on failure Item2 is the error text, thrown
                        // as InvalidDataException into the catch; on success Item2 is the JSON
                        // text that gets parsed.
                        if (File.Exists(path_file_Download))
                        {
                            
                            //decript file
                            var retCheck = RijndaelAlgorithm.DecryptFile(path_file_Download, path_file_Temp);
                            // A failed decryption aborts the whole sync through the catch.
                            if (!retCheck.Item1)
                                throw new InvalidDataException(retCheck.Item2);

                            //decrypted file has been created successfully. Use it
                            registryContent = retCheck.Item2;

                        }
                        else
                        {
                            // A missing encrypted file is reported to the log and to subscribers,
                            // then the task returns false without touching CnfDb.
                            string msgE = Locale.Translations["msg34"];// "Errore nella sincronizzazione: file database di firmware non trovato.";
                            Post(delegate (object p)
                            {
                                AppendLogEntry(msgE);
                            });

                            Post(delegate (object p)
                            {
                                RaiseOnSynchronizedDatabase(false, msgE);
                            });

                            // Returning here still runs the finally block that disposes the
                            // client.
                            return false;
                        }

                    }
                    else
                    {
                        // Plain JSON that an earlier successful sync copied into DataFolder.
                        string path_file_Local = Path.Combine(SettingsDataService.Instance.DataFolder, urn_json);

                        // Without it there is nothing to fall back on, so the same msg34 failure
                        // is reported.
                        if (File.Exists(path_file_Local))
                        {
                            using (StreamReader sr = new StreamReader(path_file_Local))
                            {
                                registryContent = sr.ReadToEnd();
                            }
                        }
                        else
                        {
                            string msgE = Locale.Translations["msg34"];
                            Post(delegate (object p)
                            {
                                AppendLogEntry(msgE);
                            });

                            Post(delegate (object p)
                            {
                                RaiseOnSynchronizedDatabase(false, msgE);
                            });

                            return false;
                        }

                    }

                        // Newtonsoft parse; malformed JSON ends in the catch with msg38.
                        List<ConfigurationFileDescriptor> registry = Newtonsoft.Json.JsonConvert.DeserializeObject<List<ConfigurationFileDescriptor>>(
                        registryContent);

                    //Check duplicates
                    var dupleList = SettingsDataService.Instance.CheckDuplicates(registry);

                    // Any duplicate aborts the sync before CnfDb is touched: msg35 reports the
                    // count, the task returns false and no SynchronizedDatabaseEvent is raised on
                    // this path.
                    if (dupleList.Count() > 0)
                    {
                        Post(delegate (object p)
                        {
                            AppendLogEntry(
                               string.Format(Locale.Translations["msg35"], dupleList.Count()
                           )); //The master db contains {0} duplicated items (plase check System.Out for further details).
                        });
                        return false;
                    }

                    SettingsDataService.Instance.DistinctObjectsByPumpCode(registry);

                    // One descriptor per file name, so a configuration file shared by several pump
                    // codes is checked and downloaded only once.
                    List<ConfigurationFileDescriptor> download = SettingsDataService.Instance.DistinctObjectsByFileName(registry);

                    // Only after a real download: the decrypted JSON replaces the copy in
                    // DataFolder, which is what the unreachable fallback reads next time.
                    if (success)
                    {
                        string source = Path.Combine(Path.GetTempPath(), urn_json);
                        string destination = Path.Combine(SettingsDataService.Instance.DataFolder, urn_json);
                        // Overwrite is true, so an older copy is replaced.
                        File.Copy(source, destination, true);
                    }

                    // For each distinct file: the name must stay inside DataFolder, an existing
                    // file with a matching CRC32 is kept, and otherwise the file is downloaded
                    // only when success is true.
                    foreach (ConfigurationFileDescriptor desc in download)
                    {
                        bool attemptDownload = true;

                        // Blocks names such as "..\x" or absolute paths from writing outside
                        // DataFolder.
                        if (!IsInsideFolder(SettingsDataService.Instance.DataFolder, desc.ConfFile))
                        {
                            Post(delegate (object p)
                            {
                                AppendLogEntry("The file name " + desc.ConfFile + " is invalid.");
                            });
                            continue;
                        }

                        // Local path checked against the catalogue checksum.
                        string localFilePath = Path.Combine(SettingsDataService.Instance.DataFolder, desc.ConfFile);
                        // The CRC32 of the local bytes is compared with the catalogue's ChkSum;
                        // equal means the file is up to date.
                        if (File.Exists(localFilePath) && Force.Crc32.Crc32Algorithm.Compute(File.ReadAllBytes(localFilePath)) == desc.ChkSum)
                        {
                            attemptDownload = false;
                        }

                        if (attemptDownload)
                        {

                            // Offline or unreachable: a missing or changed file can't be fetched,
                            // so msg36 only tells the user to supply it.
                            if (!success)
                            {
                                Post(delegate (object p)
                                {
                                    AppendLogEntry(string.Format(
                                        Locale.Translations[
                                            "msg36"], //"The CRC32 of file {0} is invalid and the file wasn't updated since the client is in off line mode and user must select it manually."
                                        desc.ConfFile));
                                });
                            }
                            else
                            {
                                // Configuration files are fetched from url_db joined with the file
                                // name, not from the catalogue's own URI.
                                string file = Path.Combine(url_db, desc.ConfFile);
                                byte[] fileContents = await client.DownloadDataTaskAsync(file);

                                // A CRC mismatch skips writing, so the previous local file, if
                                // any, stays.
                                if (Force.Crc32.Crc32Algorithm.Compute(fileContents) != desc.ChkSum)
                                {
                                    Post(delegate (object p)
                                    {
                                        AppendLogEntry(string.Format(
                                            Locale.Translations[
                                                "msg36"]
                                            , desc.ConfFile)); //"The CRC32 of the file '{0}' is invalid."
                                    });
                                    continue;
                                }

                                // Written under the same name in DataFolder, replacing the old
                                // copy.
                                File.WriteAllBytes(Path.Combine(SettingsDataService.Instance.DataFolder, desc.ConfFile), fileContents);

                                Post(delegate (object p)
                                {
                                    AppendLogEntry(
                                        string.Format(
                                            Locale.Translations[
                                                "msg37"], //"The last version of the following file has been synchronized succesfully [ + {0} ]."
                                            desc.ConfFile));
                                });

                            }

                        }
                    }

                    //Update the right model and write to file system
                    SettingsData.CnfDb.Clear();
                    // The full registry, not the per-file list, becomes CnfDb, so every pump code
                    // keeps its own entry even when files are shared.
                    SettingsData.CnfDb = registry;

                    // Only a real download stamps the time, so offline or fallback rebuilds don't
                    // reset the age shown by the staleness warning.
                    if (success)
                    {
                        SettingsData.LastSynchronizationUtc = DateTime.UtcNow;
                    }

                    // Persists the new CnfDb and timestamp through SettingsDataService.
                    SettingsDataService.Instance.WriteFile(SettingsData);

                    string msg = "";

                    // Remote download, or offline use on a first run, reports msg39; the fallback
                    // branch with an older catalogue reports msg40.
                    if (syncFromRemoteDatabase)
                    {
                        msg = Locale.Translations["msg39"];
                    }// "Sincronizzazione avvenuta con successo!"
                    else
                    {
                        msg = Locale.Translations["msg40"];
                    }// "Il database e' stato aggiornato con successo."



                    // The log line is posted before the event, so it appears before the pump list
                    // is rebuilt.
                    Post(delegate (object p)
                    {
                        AppendLogEntry(msg);
                    });


                    // The event handler rebuilds the pump-code lists from the new CnfDb.
                    Post(delegate (object p)
                    {
                        RaiseOnSynchronizedDatabase(true, msg);
                    });

                    return true;
                }
                catch (Exception)
                {
                    // Any exception in the task, including download, decryption, parsing and file
                    // I/O errors, ends here with msg38, a false event and false.
                    string msg = Locale.Translations["msg38"];//"Sincronizzazione fallita. Riprovare piu' tardi.";

                    Post(delegate (object p)
                    {
                        AppendLogEntry(msg);
                    });

                    Post(delegate (object p)
                    {
                        RaiseOnSynchronizedDatabase(false, msg);
                    });

                    return false;
                }
                finally
                {
                    // Runs on every exit path of the task, including the early returns above.
                    client.Dispose();
                }
            });
        }

        /// <summary>
        /// Tests whether fileName, resolved against baseFolder, lands strictly inside it. Null or
        /// empty base means the current directory. A trailing separator is forced so "C:\Data"
        /// can't accept "C:\DataX\f". Example with root "C:\Data\": "sub\a.bin" →
        /// "C:\Data\sub\a.bin" gives true, while "..\a.bin" → "C:\a.bin" gives false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string fileName)
        {
            string folder = baseFolder ?? string.Empty;
            // GetFullPath also collapses ".." segments, which is what makes the prefix test
            // meaningful.
            string root = Path.GetFullPath(folder.Length == 0 ? "." : folder);
            // Without the separator, a sibling folder sharing the prefix would pass the StartsWith
            // test.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            // A rooted fileName makes Path.Combine return it unchanged, and the prefix test then
            // rejects it unless it already points inside root.
            string full = Path.GetFullPath(Path.Combine(root, fileName ?? string.Empty));
            // Case-insensitive to match Windows paths; the length test rejects names such as "" or
            // "." that resolve to root itself.
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
        }

        /// <summary>
        /// Offline import: the user picks a ZIP, which is extracted into a cleared temp folder; its
        /// top-level files are copied over DataFolder, the offline sync then runs on
        /// smart_pump_configuration_file.bin there, and the temp folder is emptied. It is async
        /// void, so callers can't await it or observe its exceptions.
        /// </summary>
        private async void SynchronizeFirmwareDatabaseOffline()
        {

            //01 - select smart_pump_configuration_file.Zip

            string result = string.Empty;
            // The dialog is disposed when the block ends; only the chosen path leaves it.
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Upload offline firmware database (smart_pump_configuration_file.bin)";
                // Only *.zip files can be chosen, whatever the title text says.
                dialog.Filter = "Txt Files (*.zip)|*.zip";
                dialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                dialog.CheckPathExists = true;
                dialog.CheckFileExists = true;
                dialog.RestoreDirectory = true;
                dialog.ReadOnlyChecked = true;
                dialog.Multiselect = false;

                // Cancel returns before any folder is touched.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                // Full path of the chosen archive; its directory and file name are split apart for
                // the unzip call.
                result = dialog.FileName;
            }

            //Definisci il path della cartella temporanea
            string tempPath = System.IO.Path.GetTempPath();
            // Fixed name under the user's temp path, shared by every import.
            string folderName = "XmgTempFolder";
            string tempFolderPath = System.IO.Path.Combine(tempPath, folderName);


            // Leftovers from an earlier import are deleted first so they aren't copied again.
            if (Directory.Exists(tempFolderPath))
            {
                DirectoryInfo folder = new DirectoryInfo(tempFolderPath);
                
                foreach (System.IO.FileInfo file in folder.GetFiles())
                {
                    file.Delete();
                }

                foreach (System.IO.DirectoryInfo subfolder in folder.GetDirectories())
                {
                    subfolder.Delete(true);
                }

                Console.WriteLine($"Contents of the folder '{tempFolderPath}' have been deleted.");

            }
            else
            {
                Console.WriteLine($"Folder '{tempFolderPath}' does not exist. Creating it.");
            }

            // CreateDirectory does nothing if the folder already exists, so it is safe on both
            // branches.
            Directory.CreateDirectory(tempFolderPath);
            Console.WriteLine("Folder created at: " + tempFolderPath);

            // Extracts the archive into the temp folder.
            Utils.UnzipFile.Unzip(Path.GetFileName(result), Path.GetDirectoryName(result), tempFolderPath);


            string sourceFolderPath = tempFolderPath;

            // Destination is the same DataFolder that the sync and the uploads read from.
            string destinationFolderPath = SettingsDataService.Instance.DataFolder;

            try
            {
                // Assicurati che la cartella di destinazione esista, altrimenti creala
                if (!Directory.Exists(destinationFolderPath))
                {
                    Directory.CreateDirectory(destinationFolderPath);
                }

                // Ottieni tutti i file nella cartella di origine
                string[] files = Directory.GetFiles(sourceFolderPath);

                // Copia ciascun file nella cartella di destinazione
                foreach (string file in files)
                {
                    // Only the top-level files of the temp folder are copied; files inside
                    // subfolders of the archive are not.
                    string fileName = Path.GetFileName(file);
                    string destinationFilePath = Path.Combine(destinationFolderPath, fileName);
                    // Overwrite is true, so imported files replace the local ones of the same
                    // name.
                    File.Copy(file, destinationFilePath, true);
                }

                Console.WriteLine("Files copied successfully.");
            }
            catch (Exception ex)
            {
                // A copy error is logged and the method stops before synchronizing; the temp
                // folder is left as it is.
                Console.WriteLine("An error occurred: " + ex.Message);
                AppendLogEntry("An error occurred: " + ex.Message);
                // No sync runs after a failed copy, so the current catalogue stays in use.
                return;
            }

            //check for binary file
            var path_file_ZipDecompresed = Path.Combine(SettingsDataService.Instance.DataFolder, "smart_pump_configuration_file.bin");

            //procedi con la sincronizzazione
            bool synchronized = await SynchronizeConfigurationDatabase(true, false, path_file_ZipDecompresed);
                
            //Delete folder
            if (Directory.Exists(tempFolderPath))
            {
                // Reached only after the awaited offline sync has read the .bin from DataFolder;
                // the await resumes on the UI context, so the message box below runs on the UI
                // thread. The temp folder is emptied but not removed.
                DirectoryInfo folder = new DirectoryInfo(tempFolderPath);
                // Elimina tutti i file all'interno della cartella
                foreach (System.IO.FileInfo file in folder.GetFiles())
                {
                    file.Delete();
                }

                // Elimina tutte le sottocartelle all'interno della cartella
                foreach (System.IO.DirectoryInfo subfolder in folder.GetDirectories())
                {
                    subfolder.Delete(true); // Il parametro true indica che la sottocartella verra' eliminata ricorsivamente
                }

                Console.WriteLine($"Contents of the folder '{tempFolderPath}' have been deleted.");

            }

            // Only a successful sync shows the confirmation; failures were already logged by the
            // sync task.
            if (synchronized)
                MessageBox.Show(Locale.Translations["msg40"], Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Information); //"Il database e' stato aggiornato con successo."
        }


        /// <summary>
        /// Startup UI state: program group, combo box and start button stay disabled until the port
        /// scan and the pump-code load enable them.
        /// </summary>
        private void InitializeDefaultViewModelProperties()
        {
            // Same version source as the log line written in ViewReady.
            Title = Locale.Translations["appTitle"] + "  V" + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // Placeholder text in gray until a program file path replaces it.
            ProgramPath = Locale.Translations["msg29"];
            ProgramPathColor = Color.Gray;
            FirmwareUploadStartEnabled = true;
            // Re-enabled by the port scan result.
            ProgramGroupEnabled = false;
            MenuGroupEnabled = true;
            // Enabled by InitializePumpCodesList once the list is built.
            CboPumpCodesEnabled = false;
            BtnStartEnabled = false;
            // Flash verification is on by default.
            FlashVerifyAlso = true;

            PumpCodes = new List<PumpCodeBinding>();
            PumpCodesSearcheable = new List<PumpCodeBinding>();
            DriveCode = string.Empty;
            DriveCodeBackColor = Color.White;
            // The start button begins in its green start color.
            BtnStartBackColor = ColorTranslator.FromHtml(BTN_START_COLOR);
        }

        /// <summary>
        /// Prepares local storage and loads SettingsData; the offline path is logged for reference
        /// and folder numbers 1 and 2 are passed to CreateFolders as given.
        /// </summary>
        private void InitializeSettingsData()
        {
            // Only logged here; the offline sync itself reads from DataFolder.
            AppendLogEntry(SettingsService.Instance.PathOffline);
            // Both folders are created before Init checks the local database.
            SettingsDataService.Instance.CreateFolders(1);
            SettingsDataService.Instance.CreateFolders(2);

            //Check firmware database
            var retInit = SettingsDataService.Instance.Init(SettingsService.Instance.OfflineMode);

            // The log line appears only when Init reports that the folder was newly created.
            if (retInit == SettingsDataService.eCreateFolder.isFolderCreated)
            {
                AppendLogEntry(Locale.Translations["msg31"]);//"Database locale inizializzato."
            }
            // Must run before any sync, because the sync reads LastSynchronizationUtc and replaces
            // CnfDb on this object.
            SettingsData = SettingsDataService.Instance.ReadFile();
        }

        /// <summary>
        /// Builds the combo lists from CnfDb: one entry per pump code, Item padded to the longest
        /// item so the " - " separators line up, plus a blank first entry. Errors show a message
        /// box and leave the previous lists bound.
        /// </summary>
        private void InitializePumpCodesList()
        {
            
            try
            {
                // Deduplicated by pump code so the combo shows each pump once even if it has
                // several configuration files.
                List<ConfigurationFileDescriptor> DistinctList =
                SettingsDataService.Instance.DistinctObjectsByPumpCode(SettingsData.CnfDb);

                // Longest Item length, with 0 for an empty catalogue to avoid Max throwing on an
                // empty sequence.
                int maxItem = DistinctList.Count() == 0 ? 0 : DistinctList.Max(x => x.Item.Length);

                if (DistinctList.Count() != 0)
                {
                    int maxDescription = DistinctList.Max(x => x.Description.Length);
                }
                
                // The same list object is cleared and refilled, so earlier references to it see
                // the new contents.
                PumpCodesList.Clear();

                // Blank first entry with an empty Item; selecting it clears DriveCode and makes
                // StartFirmwareUpload refuse to start.
                PumpCodesList.Add(new PumpCodeBinding
                {
                    DataType = string.Empty,
                    Item = string.Empty,
                    Description = string.Empty,
                    ConfFile = string.Empty,
                    Drive = string.Empty,
                    FullItemDescription = string.Empty
                });

                // Example: items "AB" and "ABCDE" give maxItem 5, so "AB" becomes "AB     -  desc"
                // and lines up with "ABCDE  -  desc".
                foreach (ConfigurationFileDescriptor desc in DistinctList)
                {
                    PumpCodesList.Add(new PumpCodeBinding
                    {
                        DataType = desc.DataType,
                        Item = desc.Item,
                        Description = desc.Description,
                        ConfFile = desc.ConfFile,
                        Drive = desc.Drive,
                        FullItemDescription = desc.Item.PadRight(maxItem) +
                                              "  -  " +
                                              desc.Description
                    });
                }

                // A new list instance, so the filtered list starts as a copy of the master rather
                // than the same object.
                PumpCodesSearcheableList = new List<PumpCodeBinding>(PumpCodesList);
                PumpCodes = PumpCodesList;
                PumpCodesSearcheable = PumpCodesSearcheableList;
                // Enabling the combo comes last, after both lists are assigned.
                CboPumpCodesEnabled = true;
            }
            catch (Exception EError)
            {
                // The message box is shown from the sync event handler, on the thread that raised
                // the event.
                MessageBox.Show("InitializePumpCodesList: " + EError.Message, Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Busy flag set during uploads; it also notifies LnkSaveLogEnabled because that getter is
        /// computed as !IsBusy.
        /// </summary>
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (value != _isBusy)
                {
                    _isBusy = value;
                    // The second notification keeps the save-log link state in step with the busy
                    // flag.
                    OnPropertyChanged("IsBusy");
                    OnPropertyChanged("LnkSaveLogEnabled");
                }
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (value != _title)
                {
                    _title = value;
                    OnPropertyChanged("Title");
                }
            }
        }

        public string ProgramPath
        {
            get
            {           
                return _programPath;
            }
            set
            {
                if (value != _programPath)
                {
                    _programPath = value;
                    OnPropertyChanged("ProgramPath");
                }
            }
        }

        public System.Drawing.Color ProgramPathColor
        {
            get { return _programPathColor; }
            set
            {
                if (value != _programPathColor)
                {
                    _programPathColor = value;
                    OnPropertyChanged("ProgramPathColor");
                }
            }
        }
      
        public bool FirmwareUploadStartEnabled
        {
            get { return _firmwareUploadStartEnabled; }
            set
            {
                if (value != _firmwareUploadStartEnabled)
                {
                    _firmwareUploadStartEnabled = value;
                    OnPropertyChanged("FirmwareUploadStartEnabled");
                }
            }
        }
        
        public bool DataUploadStartEnabled
        {
            get { return _dataUploadStartEnabled; }
            set
            {
                if (value != _dataUploadStartEnabled)
                {
                    _dataUploadStartEnabled = value;
                    OnPropertyChanged("DataUploadStartEnabled");
                }
            }
        }
        
        public bool ProgramGroupEnabled
        {
            get { return _programGroupEnabled; }
            set
            {
                if (value != _programGroupEnabled)
                {
                    _programGroupEnabled = value;
                    OnPropertyChanged("ProgramGroupEnabled");
                }
            }
        }
        
        public bool DataGroupEnabled
        {
            get { return _dataGroupEnabled; }
            set
            {
                if (value != _dataGroupEnabled)
                {
                    _dataGroupEnabled = value;
                    OnPropertyChanged("DataGroupEnabled");
                }
            }
        }
        
        public bool MenuGroupEnabled
        {
            get { return _menuGroupEnabled; }
            set
            {
                if (value != _menuGroupEnabled)
                {
                    _menuGroupEnabled = value;
                    OnPropertyChanged("MenuGroupEnabled");
                }
            }
        }

        public bool CboPumpCodesEnabled
        {
            get { return _cboPumpCodesEnabled; }
            set
            {
                if (value != _cboPumpCodesEnabled)
                {
                    _cboPumpCodesEnabled = value;
                    OnPropertyChanged("CboPumpCodesEnabled");
                }
            }
        }

        /// <summary>
        /// The reference comparison means reassigning the same list object raises no notification;
        /// InitializePumpCodesList refills the master in place and then assigns it.
        /// </summary>
        public List<PumpCodeBinding> PumpCodes
        {
            get { return _pumpCodes; }
            set
            {
                if (value != _pumpCodes)
                {
                    _pumpCodes = value;
                    OnPropertyChanged("PumpCodes");
                }
            }
        }

        /// <summary>
        /// Same reference rule; UpdatePumpListOnArgs assigns new or different lists to trigger the
        /// refresh.
        /// </summary>
        public List<PumpCodeBinding> PumpCodesSearcheable
        {
            get { return _PumpCodesSearcheable; }
            set
            {
                if (value != _PumpCodesSearcheable)
                {
                    _PumpCodesSearcheable = value;
                    OnPropertyChanged("PumpCodesSearcheable");
                }
            }
        }

        /// <summary>
        /// Selecting a pump resets the drive code and its color, then copies Drive from the first
        /// PumpCodes entry whose Item equals the selection; the blank entry leaves DriveCode empty.
        /// </summary>
        public string PumpCodeSelected
        {
            get { return _pumpCodeSelected; }
            set
            {
                if (value != _pumpCodeSelected)
                {
                    _pumpCodeSelected = value;
                    OnPropertyChanged("PumpCodeSelected");
                    // Reset happens before the lookup so a non-matching or blank selection never
                    // leaves an old drive code shown.
                    DriveCode = string.Empty;
                    DriveCodeBackColor = Color.White;

                    // Blank selection (length 0) skips the lookup.
                    if (_pumpCodeSelected.Length > 0)
                    {
                        // The first match is taken; InitializePumpCodesList keeps one entry per
                        // pump code.
                        var selectedPumpCode = PumpCodes.Where(x => x.Item.Equals(_pumpCodeSelected)).FirstOrDefault();
                        DriveCode = selectedPumpCode.Drive;

                    }

                }
            }
        }

        /// <summary>
        /// Display text of the selection, used in the upload start log line.
        /// </summary>
        public string PumpCodeSelectedFullDex
        {
            get { return _pumpCodeSelectedFullDex; }
            set
            {
                if (value != _pumpCodeSelectedFullDex)
                {
                    _pumpCodeSelectedFullDex = value;
                    OnPropertyChanged("PumpCodeSelectedFullDex");
                }
            }
        }
       
        public string DriveCode
        {
            get { return _driveCode; }
            set
            {
                if (value != _driveCode)
                {
                    _driveCode = value;
                    OnPropertyChanged("DriveCode");
                }
            }
        }
        
        public Color DriveCodeBackColor
        {
            get { return _driveCodeBackColor; }
            set
            {
                if (value != _driveCodeBackColor)
                {
                    _driveCodeBackColor = value;
                    OnPropertyChanged("DriveCodeBackColor");
                }
            }
        }
        
        /// <summary>
        /// Enabled by the port scan or CommunicationMenu, disabled during "ESM" uploads and
        /// restored afterwards.
        /// </summary>
        public bool BtnStartEnabled
        {
            get { return _btnStartEnabled; }
            set
            {
                if (value != _btnStartEnabled)
                {
                    _btnStartEnabled = value;
                    OnPropertyChanged("BtnStartEnabled");
                }
            }
        }

        /// <summary>
        /// Switches between the translated start and stop captions during non-"ESM" uploads.
        /// </summary>
        public string BtnStartCaption
        {
            get { return _btnStartCaption; }
            set
            {
                if (value != _btnStartCaption)
                {
                    _btnStartCaption = value;
                    OnPropertyChanged("BtnStartCaption");
                }
            }
        }
        public Color BtnStartBackColor
        {
            get { return _btnStartBackColor; }
            set
            {
                if (value != _btnStartBackColor)
                {
                    _btnStartBackColor = value;
                    OnPropertyChanged("BtnStartBackColor");
                }
            }
        }

        /// <summary>
        /// Visible only while the log is empty; AppendLogEntry and Clear raise its change
        /// notification.
        /// </summary>
        public bool LblLogVisible
        {
            get { return _logStringBuilder.Length == 0; }
            set
            {
                if (value != _lblLogVisible)
                {
                    _lblLogVisible = value;
                    OnPropertyChanged("LblLogVisible");
                }
            }
        }

        /// <summary>
        /// True once the log has content, the reverse of LblLogVisible.
        /// </summary>
        public bool LnkSaveLogVisible
        {
            get { return _logStringBuilder.Length > 0; }
            set
            {
                if (value != _lnkSaveLogVisible)
                {
                    _lnkSaveLogVisible = value;
                    OnPropertyChanged("LnkSaveLogVisible");
                }
            }
        }

        /// <summary>
        /// Enabled whenever no upload is busy; the IsBusy setter raises its notification.
        /// </summary>
        public bool LnkSaveLogEnabled
        {
            get { return !IsBusy; }
            set
            {
                if (value != _lnkSaveLogEnabled)
                {
                    _lnkSaveLogEnabled = value;
                    OnPropertyChanged("LnkSaveLogEnabled");
                }
            }
        }

        /// <summary>
        /// Values above 100 wrap by modulo, e.g. 130 becomes 30 and 200 becomes 0; the change test
        /// uses the incoming value, not the stored one. It also refreshes the string form.
        /// </summary>
        public int ProgramUploadProgress
        {
            get { return _programUploadProgress; }
            set
            {
                if (value != _programUploadProgress)
                {
                    // Values of 100 or below are stored as given, including negative ones.
                    _programUploadProgress = value <= 100 ? value:value % 100;
                    OnPropertyChanged("ProgramUploadProgress");
                    OnPropertyChanged("ProgramUploadProgressString");
                }
            }
        }
        /// <summary>
        /// Rendered as e.g. "45 %".
        /// </summary>
        public string ProgramUploadProgressString
        {
            get { return string.Format("{0} %", ProgramUploadProgress); }       
        }
        /// <summary>
        /// Unlike the program progress, stored without wrapping.
        /// </summary>
        public int DataUploadProgress
        {
            get { return _dataUploadProgress; }
            set
            {
                if (value != _dataUploadProgress)
                {
                    _dataUploadProgress = value;
                    OnPropertyChanged("DataUploadProgress");
                    OnPropertyChanged("DataUploadProgressString");
                }
            }
        }

        public string DataUploadProgressString
        {
            get { return string.Format("{0} %", DataUploadProgress); }
        }

        /// <summary>
        /// Builds a new string from the StringBuilder on every read.
        /// </summary>
        public string Log
        {
            get
            {
                return _logStringBuilder.ToString();
            }
        }

        //overloading
        private void AppendLogEntry(string entry)
        {
            // Null is ignored; non-empty text gets a "DateTime.Now : " prefix in the current
            // culture's default format; an empty string writes a blank separator line. Callers on
            // background threads go through Post first.
            if (entry == null)
                return;

            // Example result: "<local time> : Database ready" followed by a newline.
            if (entry.Length > 0)
                _logStringBuilder.AppendLine(string.Format("{0} : {1}", DateTime.Now, entry));
            else
                _logStringBuilder.AppendLine(entry);

            // DoEvents processes queued window messages, including input, so the log repaints
            // while long UI-thread work such as the "ESM" loop is running.
            Application.DoEvents();
            OnPropertyChanged("Log");
            OnPropertyChanged("LblLogVisible");
            OnPropertyChanged("LnkSaveLogVisible");
        }

        /// <summary>
        /// Writes only when verbose is true; the uploads pass SettingsService.Verbose to keep
        /// detailed lines optional.
        /// </summary>
        private void AppendLogEntry(bool verbose, string entry)
        {
            if (verbose)
            {
                AppendLogEntry(entry);
            }
        }
           
        //--
        public bool FlashVerifyAlso
        {
            get { return _flashVerifyAlso; }
            set
            {
                if (value != _flashVerifyAlso)
                {
                    _flashVerifyAlso = value;
                    OnPropertyChanged("FlashVerifyAlso");
                }
            }
        }
        public bool EepromVerifyAlso
        {
            get { return _eepromVerifyAlso; }
            set
            {
                if (value != _eepromVerifyAlso)
                {
                    _eepromVerifyAlso = value;
                    OnPropertyChanged("EepromVerifyAlso");
                }
            }
        }

        public bool LblOfflineVisible
        {
            get { return _lblOfflineVisible; }
            set
            {
                if (value != _lblOfflineVisible)
                {
                    _lblOfflineVisible = value;
                    OnPropertyChanged("LblOfflineVisible");
                }
            }
        }

        /// <summary>
        /// Filters the searchable list for typed text. Empty text → full list and NoMatch. Exact
        /// full-description match → ExactMatch with the list unchanged. Otherwise a
        /// case-insensitive substring filter: hits → PartialMatch, no hits → full list and NoMatch.
        /// Typing "ab" keeps every entry containing "AB", "ab" or "Ab".
        /// </summary>
        public cmbSearchResult UpdatePumpListOnArgs(string e)
        {
            cmbSearchResult ret = cmbSearchResult.NoMatch;

            // Both the working list and the bound property go back to the master list.
            if (string.IsNullOrEmpty(e))
            {
                PumpCodesSearcheableList = PumpCodesList;
                PumpCodesSearcheable = PumpCodesSearcheableList;
                ret = cmbSearchResult.NoMatch;
                return ret;
            }

            // Ordinal, case-sensitive comparison against the padded "item  -  description" text,
            // i.e. a finished selection.
            bool exist = PumpCodesList.Exists(item => item.FullItemDescription.Equals(e));
            if (exist)
                ret = cmbSearchResult.ExactMatch;
            else
            {
                // Null descriptions are skipped; the blank first entry has an empty description,
                // which contains no non-empty text.
                PumpCodesSearcheableList = PumpCodesList.Where(code => (code.FullItemDescription != null) && (code.FullItemDescription.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0)).ToList();

                if (PumpCodesSearcheableList.Count > 0)
                {
                    ret = cmbSearchResult.PartialMatch;
                }
                else
                {
                    // No hits shows the whole list again rather than an empty drop-down.
                    PumpCodesSearcheableList = PumpCodesList;
                    ret = cmbSearchResult.NoMatch;
                }
                PumpCodesSearcheable = PumpCodesSearcheableList;
            }
            
            return ret;
            
        }


        /// <summary>
        /// Commands are created lazily on first get and cached, so bindings always receive the same
        /// instance.
        /// </summary>
        private ICommand _synchronizeCommand;
        public ICommand SynchronizeCommand
        {
            get
            {
                if (_synchronizeCommand == null)
                {
                    _synchronizeCommand = new DelegateCommand(Synchronize);
                }

                return _synchronizeCommand;
            }
        }
        /// <summary>
        /// Manual sync with the current offline setting and no ping; the Task isn't awaited, and
        /// results come through the log and the sync event.
        /// </summary>
        public void Synchronize()
        {
            // Online, success stays true because doPing is false, so the download is attempted
            // directly.
            SynchronizeConfigurationDatabase(SettingsService.Instance.OfflineMode, false, string.Empty);
        }


        private ICommand _synchronizeOfflineCommand;
        public ICommand SynchronizeOfflineCommand
        {
            get
            {
                if (_synchronizeOfflineCommand == null)
                {
                    _synchronizeOfflineCommand = new DelegateCommand(SynchronizeOffline);
                }

                return _synchronizeOfflineCommand;
            }
        }
        /// <summary>
        /// Starts the async void ZIP import; it returns as soon as the import reaches its first
        /// await.
        /// </summary>
        public void SynchronizeOffline()
        {
            SynchronizeFirmwareDatabaseOffline();
        }

        private ICommand _generalMenuCommand;
        public ICommand GeneralMenuCommand
        {
            get
            {
                if (_generalMenuCommand == null)
                {
                    _generalMenuCommand = new DelegateCommand(GeneralMenu);
                }
                return _generalMenuCommand;
            }
        }
        /// <summary>
        /// Opens the general parameters dialog modally; nothing here uses its result.
        /// </summary>
        public void GeneralMenu()
        {
            var frm = new GeneralParamView();
            frm.ShowDialog();
        }

        private ICommand _communicationMenuCommand;
        public ICommand CommunicationMenuCommand
        {
            get
            {
                if (_communicationMenuCommand == null)
                {
                    _communicationMenuCommand = new DelegateCommand(CommunicationMenu);
                }
                return _communicationMenuCommand;
            }
        }

        /// <summary>
        /// After the communication dialog closes with OK, the configured port is checked again; if
        /// found, programming is enabled, otherwise the UI state stays as it was.
        /// </summary>
        public void CommunicationMenu()
        {
            var frm = new ComParamView();

            // Cancel skips the port check entirely.
            if (frm.ShowDialog() == DialogResult.OK)
            {
                // Same substring test as the startup scan, now against the port just configured.
                if (CheckIfRs485IsAvailable(SettingsService.Instance.PortCom))
                {
                    AppendLogEntry(Locale.Translations["msg04"]); //"Convertitore di rete RS485 rilevato."
                    ProgramGroupEnabled = true;
                    BtnStartEnabled = true;
                }
            }

        }

        private ICommand _selectProgramFileCommand;
        public ICommand SelectProgramFileCommand
        {
            get
            {
                if (_selectProgramFileCommand == null)
                {
                    _selectProgramFileCommand = new DelegateCommand(SelectProgramFile);
                }
                return _selectProgramFileCommand;
            }
        }

        /// <summary>
        /// Replays a capture text file through a temporary Device_eXM: the callbacks are wired to
        /// this view model and the returned string is logged; the handler is disposed after the
        /// await.
        /// </summary>
        public async void SelectProgramFile()
        {
            
            using (System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog())
            {
                dialog.Title = "File cattura stringhe da dispositivo eXM";
                dialog.Filter = "Txt Files (*.txt)|*.txt";
                dialog.InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
                dialog.CheckPathExists = true;
                dialog.CheckFileExists = true;
                dialog.RestoreDirectory = true;
                dialog.ReadOnlyChecked = true;
                dialog.Multiselect = false;

                // The dialog result isn't read; a cancelled dialog leaves FileName empty, which
                // the check below catches.
                dialog.ShowDialog();

                // Only a chosen file creates the handler.
                if (!string.IsNullOrEmpty(dialog.FileName))
                {

                    // This handler is local and separate from Device_eXM_handler, so Stop and
                    // ViewClosing never see it.
                    using (Device_eXM handler = new Device_eXM())
                    {
                        handler.MessageBoxErrorCallBack += MessageBoxErrorCallBack;
                        handler.AppendLogEntryCallBack += AppendLogEntryCallBack;
                        handler.AppendLogEntryToReplaceCallBack += AppendLogEntryToReplaceCallBack;
                        handler.ProgramUploadProgressCallBack += ProgramUploadProgressCallBack;
                        handler.OnPropertyChangedCallBack += OnPropertyChangedCallBack;

                        // The await keeps the handler alive until the simulation finishes; the
                        // using block disposes it afterwards.
                        AppendLogEntry(await handler.SimulateCaptureByReadingFromFile(dialog.FileName));
                    }
                }
            }
        }

        private ICommand _startFirmwareUploadCommand;
        public ICommand StartFirmwareUploadCommand
        {
            get
            {
                if (_startFirmwareUploadCommand == null)
                {
                    _startFirmwareUploadCommand = new DelegateCommand(FirmwareUploadCommand);
                }
                return _startFirmwareUploadCommand;
            }
        }


        /// <summary>
        /// One button, two actions: while UploadStep is Started it stops the upload, otherwise it
        /// starts one. Neither call is awaited since both are async void.
        /// </summary>
        public async void FirmwareUploadCommand()
        {
            // Only FaiTuttoeMX sets Started, so "ESM" uploads never take the stop path.
            if (UploadStep == eFirmwareUploadStepEnum.Started)
            {
                StopFirmwareUpload();
            }
            else
            {
                StartFirmwareUpload();
            }

        }

        /// <summary>
        /// Asks for confirmation, then sets UploadStep to Stopped and the handler's
        /// StopFirmwareUpload flag, and restores the start caption and color; without a handler
        /// nothing happens.
        /// </summary>
        public async void StopFirmwareUpload()
        {

            // No handler means no non-"ESM" upload has started yet.
            if (Device_eXM_handler != null)
            {
                var result = MessageBox.Show(
                     Locale.Translations["mvStopUpload"], //"Hai chiesto di interrompere l'upload.\r\nSei sicuro di voler terminare l'operazione di upload?"
                     Locale.Translations["appTitle"],
                     MessageBoxButtons.YesNo,
                     MessageBoxIcon.Question
                     );

                // Comparing the enum's name string is equivalent to testing DialogResult.No.
                if (result.ToString() == "No")
                {
                    return;
                }

                //----------------------------------------------

                UploadStep = eFirmwareUploadStepEnum.Stopped;
                // Only raises the flag; the handler's running UploadFirmware reads it, and
                // FaiTuttoeMX then resets UploadStep.
                Device_eXM_handler.StopFirmwareUpload = true;

                BtnStartCaption = Locale.Translations["btnStartFirmwareUpload"];
                BtnStartBackColor = ColorTranslator.FromHtml(BTN_START_COLOR);
            }
           
        }

        /// <summary>
        /// Validates the selection, shows the drive code for confirmation, locks the UI, then
        /// branches on the data type of the first catalogue entry: non-"ESM" goes through
        /// FaiTuttoeMX, "ESM" runs the serial bootloader sequence below. Async void, so exceptions
        /// not caught here reach the UI context.
        /// </summary>
        public async void StartFirmwareUpload()      
        {
            // Read once, so a settings change during the upload doesn't change logging detail.
            bool verbose = SettingsService.Instance.Verbose;

            //allows program font to work with PumpCode selected and Drive selected
            var CnfDb = SettingsData.CnfDb.Where(x => x.Item.Equals(PumpCodeSelected)).OrderBy(x => int.Parse(x.ConfFile.Substring(1, 3))).ToList();

            // No catalogue entry for the selected code (e.g. the blank entry) shows a warning and
            // returns.
            if (CnfDb.Count() == 0)
            {
                MessageBox.Show(Locale.Translations["mvMsgBoxSelectPump"]//"Selezionare una pompa dall'elenco disponibile"
                    , Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }

            // Verbose trace of each file that will be used, in the sorted order.
            foreach (var item in CnfDb)
            {
                string ModeleDex = SettingsDataService.Instance.ConfFileToDex(item.ConfFile);
                AppendLogEntry(verbose, "Codice pompa: " + item.Item + "; file: " + item.ConfFile + "; codice hw: " + item.Drive + "; dex: " + ModeleDex);
            }


            //path to file 
            string path;

            // When DataFolder is an absolute path, Path.Combine returns it unchanged and
            // SettingsFolder is ignored.
            path = Path.Combine(SettingsDataService.Instance.SettingsFolder, SettingsDataService.Instance.DataFolder);

            // Missing files are collected so a single dialog lists all of them.
            StringBuilder notfoundfiles = new StringBuilder();

            // Every file must exist before any device traffic starts.
            foreach (var item in CnfDb)
            {
                if (!File.Exists(Path.Combine(path, item.ConfFile)))
                {
                    string ModeleDex = SettingsDataService.Instance.ConfFileToDex(item.ConfFile);
                    AppendLogEntry(verbose, "File: " + item.ConfFile + " - \"" + ModeleDex + "\" non trovato!");
                    notfoundfiles.Append(item.ConfFile + " - " + ModeleDex + "\n");
                }
            }
            //-------------------------------------------------

            if (notfoundfiles.Length > 0)
            {
                // Lists each missing file as "name - dex" on its own line, then returns before the
                // UI is locked.
                MessageBox.Show(string.Format(
                     Locale.Translations["mvFwUpFileMotNotFound"] + "\n\n", //"Il(i) file: \n\n{0}\n\nnon è(sono) stato(i) trovato(i) nella sua(loro) posizione abituale."
                     notfoundfiles.ToString()),
                     Locale.Translations["appTitle"],
                     MessageBoxButtons.OK,
                     MessageBoxIcon.Error
                     );
                notfoundfiles = null;
                return;
            }
            notfoundfiles = null;

            // The drive code comes from the bound list; a missing entry or an empty Drive aborts
            // with the same select-pump warning.
            var driveCode = PumpCodes.Where(x => x.Item.Equals(PumpCodeSelected)).FirstOrDefault();
            // The blank first entry has an empty Drive, so selecting it stops here.
            if (driveCode == null || driveCode.Drive.Length == 0)
            {
                MessageBox.Show(Locale.Translations["mvMsgBoxSelectPump"]//"Selezionare una pompa dall'elenco disponibile"
                    , Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                return;
            }

            //visual effects
            DriveCodeBackColor = Color.Yellow;

            // The drive code field is highlighted yellow while the user confirms the drive code
            // shown in the dialog, then reset to white.
            var result = MessageBox.Show(String.Format(Locale.Translations["mvFwUpDriveCodeConfirm"], driveCode.Drive)
          , Locale.Translations["appTitle"],
                 MessageBoxButtons.YesNo,
                 MessageBoxIcon.Warning);

            //visual effect
            DriveCodeBackColor = Color.White;

            // No cancels before anything is locked or sent.
            if (result.ToString() == "No")
            {
                return;
            }


            // Wait cursor for the duration; it is reset at the end of the "ESM" path.
            Cursor.Current = Cursors.WaitCursor;

            // Menus are locked during the upload and restored in the finally blocks.
            MenuGroupEnabled = false;
            ProgramGroupEnabled = true;
            DataGroupEnabled = false;

            // Progress is zeroed and the busy flag set, which also disables the save-log link.
            ProgramUploadProgress = 0;
            IsBusy = true;

            //if user selected an ESM pump, then disable the Begin button in order to avoid any operations
            BtnStartEnabled = CnfDb.First().DataType.ToUpper() != "ESM";

            // A non-"ESM" start turns the button into a red Stop button, but only when no upload
            // step is active.
            if (CnfDb.First().DataType.ToUpper() != "ESM" && UploadStep == eFirmwareUploadStepEnum.None)
            {
                BtnStartCaption = Locale.Translations["btnStopFirmwareUpload"];
                BtnStartBackColor = ColorTranslator.FromHtml(BTN_STOP_COLOR);

            }

            // A blank line separates this upload from earlier log output.
            AppendLogEntry(string.Empty);
            AppendLogEntry(
                String.Format(
                Locale.Translations["mvFwUpUploadingWait"], PumpCodeSelectedFullDex));

            //---------------------------------------------
            //Eeprom excluded : tested on drive: OK
            //Flash : tested on drive: OK
            //Softspeaker others: not tested 

            if (CnfDb.First().DataType.ToUpper() != "ESM")
            {
                // Failures of the handler-based upload are logged and shown; the finally block
                // restores the idle UI either way.
                try
                {
                    // The UI thread is free while this runs; handler callbacks arrive through
                    // Post.
                    await FaiTuttoeMX(CnfDb);
                }
                catch (System.Exception EError)
                {
                    AppendLogEntry(EError.Message);
                    MessageBox.Show(
                            EError.Message,
                            Locale.Translations["appTitle"],
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                    );
                }
                finally
                {
                    // Idle state: menus and program group on, data group off, progress reset,
                    // button back to Start.
                    MenuGroupEnabled = true;
                    ProgramGroupEnabled = true;
                    DataGroupEnabled = false;
                    ProgramUploadProgress = 0;
                    BtnStartEnabled = true;
                    IsBusy = false;
                    BtnStartCaption = Locale.Translations["btnStartFirmwareUpload"];
                    BtnStartBackColor = ColorTranslator.FromHtml(BTN_START_COLOR);
                }
            }
            //------------------------------------------------
            //-------------------------------------------------
            if (!CnfDb.First().DataType.ToUpper().Equals("ESM"))
            {
                // Non-"ESM" uploads end here; everything below is "ESM"-only and runs
                // synchronously on the UI thread, kept responsive by DoEvents.
                return;
            }

            // Serial sequence: switch the drive to the bootloader over Modbus, reopen at the
            // bootloader's fixed serial settings, query version, ID and status, then for each file
            // erase the sections and program 256-byte pages; exit the bootloader and poll the
            // drive's hardware check over Modbus.
            if (CnfDb.First().DataType.ToUpper().Equals("ESM"))
            {
                //create serialcom object
                SerialComm serialComm = new SerialComm();
                // The catch blocks need serialComm to close the port on failure.
                int AppendLogEntryCount = 1;
                // InvalidOperationException, TimeoutException and other exceptions are reported
                // differently by the catch blocks below.
                try
                {
                    //esempio di dimensione pagina
                    byte[] serialData = new byte[1024];

                    //first boot wait until drive is in boot-loader mode (waiting for rs485 packet)
                    //-------------------------

                    if (!serialComm.Open(
                        SettingsService.Instance.PortCom,
                        SettingsService.Instance.BaudRate,
                        SettingsService.Instance.DataBits,
                        SettingsService.Instance.Parity,
                        SettingsService.Instance.StopBits))
                    {
                        // A port that can't be opened is raised as a timeout, so the message gets
                        // the connection help text.
                        throw new TimeoutException(string.Format(Locale.Translations["mvSerialPortOpenError"], SettingsService.Instance.PortCom));
                    }

                    // Modbus request built for the configured slave address, which must fit in a
                    // byte for Convert.ToByte.
                    byte[] messageB = Modbus.SwitchToBootloaderMessage(Convert.ToByte(SettingsService.Instance.SlaveAddress));
                    serialComm.Write(messageB);

                    // Fixed wait before reading, so the reply has time to arrive.
                    Thread.Sleep(300);

                    // An empty read is treated as no response from the drive.
                    if ((serialComm.Read(serialData)) == 0)
                    {
                        throw new TimeoutException(Locale.Translations["mvModbusProtocolTimeout"]);
                    }

                    // The port is closed so it can be reopened with the bootloader's settings.
                    serialComm.Close();

                    //-------------------------

                    ProgramUploadProgress = 5;

                    // Bootloader traffic uses the constants defined on Bootloader, not the user's
                    // Modbus settings.
                    if (!serialComm.Open(
                        SettingsService.Instance.PortCom,
                        Bootloader.SERIAL_BAUD_RATE,
                        Bootloader.SERIAL_DATA_BITS,
                        Bootloader.SERIAL_PARITY,
                        Bootloader.SERIAL_STOP_BIT))
                    {
                        throw new TimeoutException(string.Format(Locale.Translations["mvSerialPortOpenError"], SettingsService.Instance.PortCom));
                    }

                    // Short settle time after reopening before the first bootloader command.
                    Thread.Sleep(500);

                    // The first reply must arrive, otherwise the bootloader is considered
                    // unreachable.
                    messageB = Bootloader.VersionInformationMessage();
                    serialComm.Write(messageB);

                    //-
                    Thread.Sleep(Device_eSM_Ex.LongDelayMs);

                    if ((serialComm.Read(serialData)) == 0)
                    {
                        throw new TimeoutException(Locale.Translations["mvBootloaderProtocolTimeout"]);
                    }
                    // Version text decoded from the reply buffer, logged only in verbose mode.
                    AppendLogEntry(verbose, "Version information: " + Bootloader.VersionInformationToString(serialData));

                    // ID check sent and its reply read; the status register read next is the one
                    // tested.
                    messageB = Bootloader.IdCheckMessage();
                    serialComm.Write(messageB);

                    Thread.Sleep(Device_eSM_Ex.ShortDelayMs);

                    serialComm.Read(serialData);

                    //-
                    messageB = Bootloader.ReadStatusRegisterMessage();
                    // Status is read right after the ID check; an empty reply aborts.
                    serialComm.Write(messageB);

                    Thread.Sleep(Device_eSM_Ex.LongDelayMs);

                    // Any reply length above 0 counts as a response.
                    if ((serialComm.Read(serialData)) == 0)
                    {
                        throw new TimeoutException(Locale.Translations["mvBootloaderProtocolTimeout"]);
                    }

                    //If the memory is not BLANK then Resend IdCheck message with 7 0xFFs (not really required)
                    if (Bootloader.IdCheckRegStatus(serialData[1]) != eBootloaderIdCheckStatus.BLANK)
                    {
                        // The tested status comes from byte 1 of the status reply; a non-blank
                        // result resends the ID check with 0xFF and requires a fresh status reply.
                        messageB = Bootloader.IdCheckMessageWithFF();
                        serialComm.Write(messageB);

                        Thread.Sleep(Device_eSM_Ex.ShortDelayMs);

                        serialComm.Read(serialData);

                        messageB = Bootloader.ReadStatusRegisterMessage();
                        serialComm.Write(messageB);

                        Thread.Sleep(Device_eSM_Ex.LongDelayMs);

                        if ((serialComm.Read(serialData)) == 0)
                        {
                            throw new TimeoutException(Locale.Translations["mvBootloaderProtocolTimeout"]);
                        }
                    }

                    //load mot file

                    ProgramUploadProgress = 10;

                    // Progress band per file: 20 × its 1-based index. The second file logs 41, 42
                    // and 45, then 51, 52… as sections are reached; a fifth file's values pass 100
                    // and wrap through the ProgramUploadProgress modulo.
                    int deltaProgress = 20;
                    int countMotFile = 1;
                    foreach (var item in CnfDb)
                    {
                        // Post-increment: the first file uses 20, the second 40.
                        deltaProgress = 20 * countMotFile++;

                        AppendLogEntry(verbose, string.Empty);
                        ProgramUploadProgress = deltaProgress + 1;

                        // Dex text for the log line; a null result is printed as an empty string.
                        string fileNameDex = SettingsDataService.Instance.ConfFileToDex(item.ConfFile);
                        AppendLogEntry(
                            String.Format(
                                Locale.Translations["mvFwUpUploadFile"],  //Caricamento file " + FileNameMot + " (" + fileNameDex + ")
                                fileNameDex ?? ""));

                        // Same folder rule as the existence check earlier, so every file found
                        // there is opened here.
                        PathFileNameMot = System.IO.Path.Combine(
                            SettingsDataService.Instance.SettingsFolder, SettingsDataService.Instance.DataFolder);
                        // One catalogue entry, one S-record file, processed in the sorted order.
                        FileNameMot = item.ConfFile;

                        //save file name
                        ProgramPath = System.IO.Path.Combine(PathFileNameMot, FileNameMot);

                        // Section list filled from this file's records; it decides which blocks
                        // are erased and which are skipped.
                        List<SectionMap> SectionsMap = new List<SectionMap>();

                        // The parser instance keeps state between records, so a new one is made
                        // for each file.
                        SRecord sRecord = new SRecord();
                        SRecordStructure srs;

                        // Base address of the binary image; buffer offset i maps to device address
                        // addr_min + i.
                        int addr_min = 0;

                        // Closed at end of stream inside the loop and again after it.
                        StreamReader readerMot = new StreamReader(ProgramPath);

                        AppendLogEntryCount = 1;

                        // Reads records until the parser returns null or the stream ends.
                        while ((srs = sRecord.Read(readerMot)) != null)
                        {
                            // Only type-0 records feed the start address and the section map;
                            // other record types are read and counted only.
                            if (srs.type == 0)
                            {
                                // A type-0 record at address 0 supplies the start address.
                                if (srs.address == 0)
                                {
                                    addr_min = sRecord.GetStartAddress(srs);
                                }

                                // Each type-0 record appends to the section map.
                                sRecord.GetSectionsMap(srs, SectionsMap);
                            }

                            AppendLogEntryCount++;

                            // End of stream ends the loop after the last record has been handled.
                            if (readerMot.EndOfStream)
                            {
                                readerMot.Close();
                                break;
                            }
                        }

                        // Second close after the loop; it follows the close inside the loop when
                        // the end of stream was reached.
                        readerMot.Close();

                        ProgramUploadProgress = deltaProgress + 2;
                        // Conversion to binary is done by an external tool.
                        AppendLogEntry(verbose, "Esecuzione srec2bin in corso...");

                        // Filled from the converted file, not from the parsed records.
                        byte[] binBuffer = null;
                        //Save Bin file
                        string directoryName = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                        // Expected in the entry assembly's folder; a missing tool makes
                        // Process.Start throw, which ends in the generic catch.
                        string program = @"srec2bin.exe";
                        string file = FileNameMot;
                        // ChangeExtension accepts "bin" without the dot, e.g. "name.mot" becomes
                        // "name.bin".
                        string converted = Path.ChangeExtension(file, "bin");

                        // Runs in the same folder as the source file, without a window or shell.
                        Process converte = new Process();
                        converte.StartInfo.FileName = Path.Combine(directoryName, program);
                        // Arguments are "-o <addr_min in hex>" plus the quoted input and output
                        // paths, e.g. addr_min 0x4000 gives "-o 4000 \"…\\name.mot\"
                        // \"…\\name.bin\"".
                        converte.StartInfo.Arguments = string.Format("-o {0} \"{1}\" \"{2}\"", addr_min.ToString("X"), Path.Combine(PathFileNameMot, file), Path.Combine(PathFileNameMot, converted));
                        converte.StartInfo.UseShellExecute = false;
                        converte.StartInfo.CreateNoWindow = true;
                        converte.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        // WaitForExit blocks the UI thread until the conversion ends.
                        converte.Start();
                        // The exit code is read before Close releases the process object.
                        converte.WaitForExit();
                        int status = converte.ExitCode;
                        converte.Close();

                        AppendLogEntry(verbose, "srec2bin eseguita con..." + (status == 0 ? "successo!" : "errore!"));
                        // A non-zero exit code aborts the whole upload as an
                        // InvalidOperationException.
                        if (status != 0)
                        {
                            throw new InvalidOperationException(Locale.Translations["mvConvertMotToBinError"]);  //Conversione del file robot.mot in file binario fallita
                        }

                        //read from file directly
                        binBuffer = File.ReadAllBytes(Path.Combine(PathFileNameMot, converted));

                        // Size logged in decimal and as eight hex digits, e.g. 4096 bytes
                        // (0x00001000).
                        AppendLogEntry(verbose, string.Format("binBuffer size = {0} bytes (0x{1})", binBuffer.Length, binBuffer.Length.ToString("X8")));

                        // Progress moves to the file's band + 5 before erasing.
                        ProgramUploadProgress = deltaProgress + 5;
                        Application.DoEvents();

                        // Erase pass: every ERASE section is erased and checked before any page is
                        // programmed; IGNORE sections are only logged. Sizes are logged in whole
                        // kilobytes, e.g. 65536 bytes → 64.
                        foreach (var section in SectionsMap)
                        {
                            string strout = string.Empty;

                            // Each erase is followed by a status read, and an ERROR status aborts.
                            if (section.type == eSectionType.ERASE)
                            {
                                // Log text for the erase of this block.
                                strout = string.Format("Erase block: address = 0x{0}; size = {1} kbyte", section.startAddr.ToString("X"), section.size / 1024);

                                // Erase command for the section's start address.
                                messageB = Bootloader.BlockEraseMessage(section.startAddr);
                                serialComm.Write(messageB);

                                Thread.Sleep(Device_eSM_Ex.LongDelayMs);

                                serialComm.Read(serialData);

                                Thread.Sleep(100);

                                messageB = Bootloader.ReadStatusRegisterMessage();
                                serialComm.Write(messageB);

                                Thread.Sleep(Device_eSM_Ex.LongDelayMs);

                                // An empty status reply aborts as a timeout.
                                if ((serialComm.Read(serialData)) == 0)
                                {
                                    throw new TimeoutException(Locale.Translations["mvBootloaderProtocolTimeout"]);
                                }

                                // Erase status is taken from byte 0 of the status reply.
                                if (Bootloader.EraseStatusRegStatus(serialData[0]) == eBootloaderEraseStatus.ERROR)
                                {
                                    throw new InvalidOperationException(Locale.Translations["mvBootloaderBlockEraseError"]);  //Errore durante la cancellazione del blocco
                                }
                            }

                            // Skipped sections are logged here and jumped over in the programming
                            // loop.
                            if (section.type == eSectionType.IGNORE)
                            {
                                strout = string.Format("Ignore block: address = 0x{0}; size = {1} kbyte", section.startAddr.ToString("X"), section.size / 1024);
                            }

                            AppendLogEntry(verbose, strout);
                            Application.DoEvents();
                        }

                        //Program the flash
                        byte[] psBuffer = new byte[256];
                        // Page size is 256 bytes; size is the loop step and is set to 0 after an
                        // ignored section so the jump isn't counted twice.
                        int size = 256; //The second parameter of BlockCopy must be 0-based index

                        // countProgram numbers pages for the log; countSection counts section
                        // starts and drives progress.
                        int countProgram = 1;
                        int countSection = 1;

                        // Page loop over the binary image. When a page start hits an IGNORE
                        // section, i jumps by section.size and size 0 stops the normal 256 step: a
                        // section at offset 0x1000 of size 0x2000 makes the next page start at
                        // offset 0x3000.
                        for (int i = 0; i < binBuffer.Length; i += size, countProgram++)
                        {
                            size = 256;
                            // Section lookups match only when a page start equals a section start
                            // exactly.
                            int addr = addr_min + i;

                            // Null when no section begins at this address, which is the normal
                            // case for most pages.
                            SectionMap section = SectionsMap.Find(sectionMap => sectionMap.startAddr == addr);
                            if (section != null)
                            {

                                // Progress = file band + 10 + sections reached so far, e.g. second
                                // file, third section → 53.
                                ProgramUploadProgress = deltaProgress + (10 + (countSection++));
                                Application.DoEvents();

                                // The ignored range is neither erased nor programmed.
                                if (section.type == eSectionType.IGNORE)
                                {
                                    string strout = string.Format("Ignore block: address = 0x{0}; size = {1} kbyte", section.startAddr.ToString("X"), section.size / 1024);
                                    AppendLogEntry(verbose, strout);
                                    // The skip length is the section size in bytes.
                                    i += section.size;
                                    size = 0;
                                    continue;
                                }

                                if (section.type == eSectionType.ERASE)
                                {
                                    string strout = string.Format("New block: address = 0x{0}; size = {1} kbyte", section.startAddr.ToString("X"), section.size / 1024);
                                    AppendLogEntry(verbose, strout);
                                }
                            }

                            // Bytes copied into this page.
                            int len;            //number of rows in SRec file

                            // Full 256 bytes, or the remainder on the last page: a 1000-byte image
                            // gives pages at 0, 256, 512 and 768, the last one 232 bytes long.
                            len = (i + 256) < binBuffer.Length ? 256 : binBuffer.Length - i;

                            // Clearing first zero-pads a short last page, so no bytes from the
                            // previous page are sent.
                            Array.Clear(psBuffer, 0, psBuffer.Length);
                            // Copies len bytes from offset i in the image to the start of the page
                            // buffer.
                            System.Buffer.BlockCopy(binBuffer, i, psBuffer, 0, len);


                            // The same address is logged and sent to the bootloader.
                            int true_addr = addr_min + i;

                            // The two returned bytes appear in the log next to the full address.
                            byte[] math = Bootloader.ConvertSRecordAddressToMiddleHighAddress(true_addr);

                            string strout2 = string.Format("cnt: {0:D3}; address: 0x{1:X8} (0x{2:X2}{3:X2}); [{4:X2} {5:X2}]", countProgram, true_addr, math[0], math[1], psBuffer[0], psBuffer[1]);
                            AppendLogEntry(verbose, strout2);
                            Application.DoEvents();

                            //Clear Status register before a Page Program Flash command operation
                            messageB = Bootloader.ClearStatusRegisterMessage();
                            // Each page: clear status, program the page, then read status; only
                            // the final status read is checked.
                            serialComm.Write(messageB);
                            Thread.Sleep(Device_eSM_Ex.MediumDelayMs);
                            serialComm.Read(serialData);

                            // The full 256-byte buffer is sent even when len is shorter.
                            messageB = Bootloader.PageProgramMessage(true_addr, psBuffer);
                            serialComm.Write(messageB);
                            Thread.Sleep(Device_eSM_Ex.MediumDelayMs);
                            serialComm.Read(serialData);


                            //Read Status register to check if any error occured in the previous operation (for example an UNEXPECTED error)
                            messageB = Bootloader.ReadStatusRegisterMessage();
                            // An empty status reply aborts as a timeout.
                            serialComm.Write(messageB);

                            Thread.Sleep(Device_eSM_Ex.LongDelayMs);

                            // No reply after programming aborts as a timeout.
                            if ((serialComm.Read(serialData)) == 0)
                            {
                                throw new TimeoutException(Locale.Translations["mvBootloaderProtocolTimeout"]);
                            }

                            // Program status is taken from byte 0 of the reply; ERROR aborts the
                            // whole upload.
                            if (Bootloader.ProgramStatusRegStatus(serialData[0]) == eBootloaderProgramStatus.ERROR)
                            {
                                throw new InvalidOperationException(Locale.Translations["mvBootloaderPageProgramError"]);  //Errore di programmazione della flash
                            }

                        }

                        // The converted .bin is deleted after its pages are programmed; on an
                        // earlier failure it stays in the data folder.
                        if (File.Exists(Path.Combine(PathFileNameMot, converted)))
                        {
                            File.Delete(Path.Combine(PathFileNameMot, converted));
                        }

                    }

                    // All files done: progress 90, exit the bootloader, close the port and wait 1
                    // s before verifying.
                    ProgramUploadProgress = 90;
                    AppendLogEntry(verbose, string.Empty);
                    AppendLogEntry(verbose, "Exit from bootloader");

                    // Wait before sending the exit command.
                    Thread.Sleep(Device_eSM_Ex.LongDelayMs);

                    // The reply is read but not checked.
                    messageB = Bootloader.BootloaderExitMessage();
                    serialComm.Write(messageB);

                    serialComm.Read(serialData);
                    // Closed so the port can be reopened at the Modbus settings.
                    serialComm.Close();

                    // Pause before the next step.
                    Thread.Sleep(1000);

                    ProgramUploadProgress = 100;

                    //verify
                    AppendLogEntry(verbose, "Drive HW version verification...");

                    // A further 2 s before the first verification request.
                    Thread.Sleep(2000);

                    // Loop until the drive answers or the user cancels the communication dialog;
                    // each pass reopens the port with the current settings, so changes made in the
                    // dialog are used on the retry.
                    bool okContinue = false;
                    // Each pass sends one hardware check request and reads the reply.
                    do
                    {
                        // The user's Modbus parameters are used again, not the bootloader
                        // constants.
                        if (!serialComm.Open(
                            SettingsService.Instance.PortCom,
                            SettingsService.Instance.BaudRate,
                            SettingsService.Instance.DataBits,
                            SettingsService.Instance.Parity,
                            SettingsService.Instance.StopBits))
                        {
                            throw new TimeoutException(string.Format(Locale.Translations["mvSerialPortOpenError"], SettingsService.Instance.PortCom));
                        }

                        // Hardware verification request to the configured slave address.
                        messageB = Modbus.CheckDriveHwVerificationMessage(Convert.ToByte(SettingsService.Instance.SlaveAddress));
                        serialComm.Write(messageB);

                        Thread.Sleep(Device_eSM_Ex.LongDelayMs);

                        // No reply logs a timeout and opens the communication dialog; Cancel ends
                        // the loop, any other result retries after 500 ms.
                        if ((serialComm.Read(serialData)) == 0)
                        {
                            AppendLogEntry(Locale.Translations["mvModbusProtocolTimeout"]);
                                
                            // The dialog is disposed after each attempt.
                            using (var frm = new ComParamView())
                            {
                                System.Windows.Forms.DialogResult dialogResult = frm.ShowDialog();

                                // Cancel is the only way out of the loop without a reply.
                                if (dialogResult == System.Windows.Forms.DialogResult.Cancel)
                                {
                                    okContinue = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Any reply ends the loop, whatever code it carries.
                            okContinue = true;

                            // A decoded code of 0 means success; any other value is reported as an
                            // incompatible hardware code.
                            short driveHwCode = Modbus.DecodeCheckDriveVerificationResponse(serialData);
                            // Non-zero: the update finished but the drive reports a code the
                            // firmware doesn't accept; log and a warning dialog show it.
                            if (driveHwCode != 0)
                            {
                                string testo1 = string.Format(Locale.Translations["mvFwUpIncompatibleHwCode"], //"Aggiornamento terminato, il drive non può funzionare in quanto non compatibile con il firmware aggiornato. Codice hw 0x{0}."
                                    driveHwCode);
                                string testo2 = Locale.Translations["mvFwUpCheckIt"]; //"Controllare i parametri di comunicazione e riprovare."

                                string testoComposto = string.Format("{0}\n\n{1}", testo1, testo2);
                                AppendLogEntry(testoComposto);
                                MessageBox.Show(
                                    testoComposto,
                                    Locale.Translations["appTitle"],
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning
                                );

                                    
                            }
                            else
                            {
                                // Zero: success message in the log and an information dialog.
                                string testo = Locale.Translations["mvFwUpUploadFileSuccess"]; //"Aggiornamento terminato con successo!"
                                AppendLogEntry(testo);
                                MessageBox.Show(
                                    testo,
                                    Locale.Translations["appTitle"],
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Information
                                );
                            }
                        }

                        // Closed at the end of every pass.
                        serialComm.Close();

                        // Delay only before a retry.
                        if (!okContinue)
                        {
                            Thread.Sleep(500);
                        }
                    }
                    while (!okContinue);
                        
                    // Progress stays at 100 until the finally block resets it to 0.
                    ProgramUploadProgress = 100;
                } //bootloader protocol
                catch (InvalidOperationException EError)
                {
                    // Conversion, erase and programming errors are shown as errors without the
                    // connection help text.
                    AppendLogEntry(EError.Message);

                    MessageBox.Show(
                        EError.Message,
                        Locale.Translations["appTitle"],
                        MessageBoxButtons.OK, MessageBoxIcon.Error
                    );
                }
                catch (TimeoutException EError)
                {
                    // Timeouts, including port open failures, add translated connection help text
                    // and show a warning.
                    var msg = EError.Message + "\n\r\n\r" + Locale.Translations["mvConnectionErrorHelp"];
                    AppendLogEntry(msg);
                    MessageBox.Show(
                        msg,
                        Locale.Translations["appTitle"],
                        MessageBoxButtons.OK, MessageBoxIcon.Warning
                    );

                    // Closed only if still open.
                    if (serialComm.IsOpen) 
                        serialComm.Close();
                }
                catch (System.Exception EError)
                {
                    // Anything else, such as file or parser errors, is logged and shown.
                    AppendLogEntry(EError.Message);
                    MessageBox.Show(EError.Message,
                        Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Error
                    );
                }
                finally
                {
                    // The finally block closes the port and restores the idle UI on every path.
                    serialComm.Close();

                    MenuGroupEnabled = true;
                    ProgramGroupEnabled = true;
                    DataGroupEnabled = false;
                    ProgramUploadProgress = 0;
                    BtnStartEnabled = true;
                    IsBusy = false;
                }
            }

            // Reached after the "ESM" path.
            Cursor.Current = Cursors.Default;
        }

        private ICommand _clearLogCommand;
        public ICommand ClearLogCommand
        {
            get
            {
                if (_clearLogCommand == null)
                {
                    _clearLogCommand = new DelegateCommand(Clear);
                }

                return _clearLogCommand;
            }
        }

        /// <summary>
        /// Empties the log in place and raises the same three notifications as AppendLogEntry, so
        /// the log text, the empty label and the save link all update.
        /// </summary>
        public async void Clear()
        {
            // Clearing in place keeps the readonly builder.
            _logStringBuilder.Clear();
            OnPropertyChanged("Log");
            OnPropertyChanged("LblLogVisible");
            OnPropertyChanged("LnkSaveLogVisible");
        }

        public async Task FaiTuttoeMX(List<ConfigurationFileDescriptor> CnfDb)
        {
            // Builds the handler from port, baud rate, slave address, a ".\BinFiles" folder
            // relative to the current working directory and ForceUpdate; copies the selected
            // configuration files there with up to three attempts, then runs UploadFirmware only
            // if the copy returned OK.
            Device_eXM_handler = new Device_eXM(
                                            SettingsService.Instance.PortCom,
                                            SettingsService.Instance.BaudRate,
                                            SettingsService.Instance.SlaveAddress,
                                            @".\BinFiles",
                                            SettingsService.Instance.ForceUpdate
                                          );

            // Every callback goes through Post, so the handler may invoke them from any thread.
            Device_eXM_handler.MessageBoxErrorCallBack += MessageBoxErrorCallBack;
            Device_eXM_handler.AppendLogEntryCallBack += AppendLogEntryCallBack;
            Device_eXM_handler.AppendLogEntryToReplaceCallBack += AppendLogEntryToReplaceCallBack;
            Device_eXM_handler.ProgramUploadProgressCallBack += ProgramUploadProgressCallBack;
            Device_eXM_handler.OnPropertyChangedCallBack += OnPropertyChangedCallBack;

            // The start button stays enabled so it can act as Stop.
            FirmwareUploadStartEnabled = true;
            ProgramUploadProgress = 0;

            Tuple<Device_eXM.eDevice_eXM_ReturnCode, string> ret = new Tuple<Device_eXM.eDevice_eXM_ReturnCode, string>(
                    (Device_eXM.eDevice_eXM_ReturnCode)(-1),
                    ""
                  );

            string result = string.Empty;

            // At most three attempts (i = 0, 1, 2).
            for (int i = 0; i <= 2; i++)
            {
                // Both branches use DataFolder, the folder the catalogue files were synced into.
                string path = SettingsService.Instance.OfflineMode ? SettingsDataService.Instance.DataFolder : SettingsDataService.Instance.DataFolder;

                // Only the ConfFile names are passed, in the order already sorted by
                // StartFirmwareUpload.
                ret = Device_eXM_handler.CopyBinFiles(path, CnfDb.Select(x => x.ConfFile).ToList());

                // When the bin files can't be replaced, the locking process is logged, the folder
                // is unlocked and deleted, and the copy is tried again.
                if (ret.Item1 == Device_eXM.eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BIN_FILES_CANT_REPLACE)
                {
                    // The process name comes from UnlockFile and is only logged.
                    string procName = UnlockFile.GetProcess(@".\BinFiles");
                    AppendLogEntry("The process '" + procName + "' is running, kill it!");
                    ret = new Tuple<Device_eXM.eDevice_eXM_ReturnCode, string>(
                                (Device_eXM.eDevice_eXM_ReturnCode)(-1),
                                ""
                  );

                    // The result string controls the loop: a non-empty result keeps the retries
                    // going.
                    result = UnlockFile.UnlockAndDeleteFile(@".\BinFiles");
                    continue;
                }

                // A result other than CANT_REPLACE ends the loop only when no unlock result string
                // is pending.
                if (ret.Item1 != Device_eXM.eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BIN_FILES_CANT_REPLACE && string.IsNullOrEmpty(result))
                {
                    break;
                }
            }

            // Any other copy result ends the method without starting the upload.
            if (ret.Item1 == Device_eXM.eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_OK)
            {
                // Started makes the start button call StopFirmwareUpload until the await
                // completes.
                UploadStep = eFirmwareUploadStepEnum.Started;
                // Awaited, so the UI thread stays free while the handler uploads.
                var ret2 = await Device_eXM_handler.UploadFirmware();
                AppendLogEntry(ret2.Item2);
                // Reset after the upload, whether it completed or was stopped.
                UploadStep = eFirmwareUploadStepEnum.None;

                // Only an OK result shows the success dialog; the handler's text is logged in
                // every case.
                if (ret2.Item1 == Device_eXM.eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_OK)
                {
                    var testo = Locale.Translations["mvFwUpUploadFileSuccess"];
                    AppendLogEntry(testo);
                    MessageBox.Show(
                        testo,
                        Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Information
                    ); //Aggiornamento terminato con successo!
                }

            }

        }

        private ICommand _saveLogCommand;
        public ICommand SaveLogCommand
        {
            get
            {
                if (_saveLogCommand == null)
                {
                    _saveLogCommand = new DelegateCommand(SaveLog);
                }

                return _saveLogCommand;
            }
        }
        /// <summary>
        /// Asks for a .txt path and writes the whole log there, overwriting an existing file;
        /// errors go to the log instead of a dialog.
        /// </summary>
        public void SaveLog()
        {
            try
            {
                // CheckFileExists false lets the user type a new file name.
                SaveFileDialog dialog = new SaveFileDialog
                {
                    Title = Locale.Translations["msg06"],//"Seleziona il log di firmware da salvare",
                    Filter = "Txt Files (*.txt)|*.txt",
                    InitialDirectory = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments),
                    CheckPathExists = true,
                    CheckFileExists = false,
                    RestoreDirectory = true
                };

                var result = dialog.ShowDialog();

                // A cancelled dialog leaves FileName empty, so nothing is written.
                if (string.IsNullOrEmpty(dialog.FileName))
                {
                    return;
                }

                // The current log text at the moment of saving.
                File.WriteAllText(dialog.FileName, _logStringBuilder.ToString());

                MessageBox.Show(Locale.Translations["LogFileSaved"],//"Salvataggio del file log avvenuto con successo."
                    Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Information
                );
            }
            catch (Exception EError)
            {
                // Write failures are logged only.
                AppendLogEntry(EError.Message);
            }
        }



        /// <summary>
        /// Dumps an S-record file as readable text: each record is printed to
        /// "&lt;name&gt;.mot.log" next to the source, records are collected in a list, the section
        /// map is built, and a final status line names the failing record if parsing stopped early.
        /// </summary>
        private void DecodeFileRecordToFileLog()
        {
            OpenFileDialog dialogSend = new OpenFileDialog();

            dialogSend.Title = Locale.Translations["msg06"];//"Seleziona il log di firmware da salvare",
            dialogSend.Filter = "Mot Files (*.mot)|*.mot";
            dialogSend.InitialDirectory = Path.Combine(SettingsDataService.Instance.SettingsFolder, SettingsDataService.Instance.DataFolder);
            dialogSend.CheckPathExists = true;
            dialogSend.CheckFileExists = true;
            dialogSend.RestoreDirectory = true;
            dialogSend.ReadOnlyChecked = true;
            dialogSend.Multiselect = false;

            var result = dialogSend.ShowDialog();

            // Cancel leaves FileName empty and returns.
            if (string.IsNullOrEmpty(dialogSend.FileName))
            {
                return;
            }

            // Collected copies of every record read.
            List<SRecordStructure> SRS = new List<SRecordStructure>();

            SRecord sRecord = new SRecord();
            SRecordStructure srs;

            // 1-based record counter, used in the printout and in the error line.
            int recordLen = 0;

            // SafeFileName is the name without its folder; the log file gets ".log" appended after
            // the full name.
            string sfilename = dialogSend.SafeFileName;
            string filename = Path.GetFileNameWithoutExtension(dialogSend.FileName);
            string path = Path.GetDirectoryName(dialogSend.FileName);

            string file = Path.Combine(path, sfilename);
            string fileLog = Path.Combine(path, sfilename + ".log");

            // Reads the file once just to report its line count.
            int rowlen = File.ReadLines(file).Count();
            AppendLogEntry(string.Format("Elaborazione file '{0}', {1} righe", sfilename, rowlen));

            // Reader and writer are closed at the end of the method.
            StreamReader readerMot = new StreamReader(file);
            StreamWriter writerLog = new StreamWriter(fileLog);

            List<SectionMap> SectionsMap = new List<SectionMap>();

            // Same record loop as the "ESM" upload, plus printing and copying.
            while ((srs = sRecord.Read(readerMot)) != null)
            {
                recordLen++;

                // Print receives the running record number for each line.
                writerLog.Write(sRecord.Print(recordLen, true));
                writerLog.Write(Environment.NewLine);

                //servono per una elaborazione a video
                SRecordStructure srsCopy = new SRecordStructure();
                // Each record is copied field by field; BlockCopy requires srsCopy.data to be
                // allocated at least srs.data.Length long by the constructor.
                srsCopy.sRecLine = srs.sRecLine;
                srsCopy.note = srs.note;
                srsCopy.address = srs.address;
                Buffer.BlockCopy(srs.data, 0, srsCopy.data, 0, srs.data.Length);
                srsCopy.dataLen = srs.dataLen;
                srsCopy.type = srs.type;
                srsCopy.checksum = srs.checksum;
                SRS.Add(srsCopy);

                // Same type-0 handling as the upload: start address and section map.
                if (srs.type == 0)
                {
                    if (srs.address == 0)
                    {
                        sRecord.GetStartAddress(srs);
                    }

                    sRecord.GetSectionsMap(srs, SectionsMap);
                }

                // Stops at end of stream.
                if (readerMot.EndOfStream)
                {
                    break;
                }
            }

            string strout = "";
            // Parser status 0 means success; anything else is reported with its text and the
            // number of the next record.
            if (sRecord.Status == 0)
            {
                strout = "Elaborazione conclusa con successo (" + sfilename + ".log)!\n";
            }
            else
            {
                // recordLen + 1 points at the record after the last one read.
                strout = string.Format("Elaborazione conclusa con errore ({0}): {1}, riga {2}\n", sRecord.Status, sRecord.StatusToString(sRecord.Status), recordLen + 1);
            }


            writerLog.Write(strout);

            AppendLogEntry(strout);

            readerMot.Close();
            writerLog.Close();

        }

       /// <summary>
       /// Raises SynchronizedDatabaseEvent with this as sender; without subscribers ?. makes it a
       /// no-op.
       /// </summary>
       public void RaiseOnSynchronizedDatabase(bool syncResult, string message)
        {
            //the default value of '?.' is null
            SynchronizedDatabaseEvent?.Invoke(
                this,
                new OnSynchronizedDatabaseEventArgs(syncResult, message)
            );
        }

        /// <summary>
        /// Raises RS485ConvertAvailabilityEvent with the found names; a no-op without subscribers.
        /// </summary>
        public void RaiseRS485ConvertAvailability(string[] foundList)
        {
            //the default value of '?.' is null
            RS485ConvertAvailabilityEvent?.Invoke(
                this,
                new OnRS485ConverterAvailabilityEventArgs(foundList)
            );
        }

        /// <summary>
        /// Rebuilds the pump lists after every raised sync result, success or failure; after a
        /// failure the lists show whatever CnfDb already held.
        /// </summary>
        public void OnSynchronizedDatabase(object sender, OnSynchronizedDatabaseEventArgs e)
        {
            InitializePumpCodesList();
        }

        /// <summary>
        /// Returns if any found name, upper-cased, contains the configured port name; otherwise
        /// opens the communication dialog modally.
        /// </summary>
        public void OnRS485ConverterAvailability(object sender, OnRS485ConverterAvailabilityEventArgs e)
        {
            // Only the found names are upper-cased; PortCom is compared as stored.
            if (e.FoundList.FirstOrDefault(stringToCheck => stringToCheck.ToUpper().Contains(SettingsService.Instance.PortCom)) != null)
            {
                return;
            }

            // The dialog result is ignored here.
            var frm = new ComParamView();

            frm.ShowDialog();
        }

        /// <summary>
        /// Error dialogs from the handler are shown through Post.
        /// </summary>
        private void MessageBoxErrorCallBack(string text)
        {
            Post(delegate (object s)
            {
                MessageBox.Show(text, Locale.Translations["appTitle"], MessageBoxButtons.OK, MessageBoxIcon.Error);
            });
        }

        /// <summary>
        /// Log lines from the handler go through Post into AppendLogEntry, so they get the same
        /// timestamp.
        /// </summary>
        private void AppendLogEntryCallBack(string logString)
        {
            Post(delegate (object s)
            {
                AppendLogEntry(logString);
            });
        }

        /// <summary>
        /// Replaces every occurrence of oldValue in the log with newValue; an empty or null
        /// oldValue does nothing. No change notification is raised, so the bound Log shows the
        /// replacement with the next AppendLogEntry.
        /// </summary>
        private void AppendLogEntryToReplaceCallBack(string oldValue, string newValue)
        {
            // Empty or null oldValue returns without posting anything.
            if (string.IsNullOrEmpty(oldValue))
            {
                oldValue = "?????";
                return;
            }

            // Posted like every other log update from the handler.
            Post(delegate (object s)
            {
                // StringBuilder.Replace changes all matches, not only the latest one.
                _logStringBuilder.Replace(oldValue, newValue);
            });
        }

        /// <summary>
        /// Progress from the handler is posted and then goes through the ProgramUploadProgress
        /// setter, so values above 100 wrap.
        /// </summary>
        private void ProgramUploadProgressCallBack(int step)
        {
            Post(delegate (object s)
            {
                ProgramUploadProgress = step;
            });
        }

        /// <summary>
        /// Lets the handler request a change notification for any property name; the notification
        /// is raised through Post.
        /// </summary>
        private void OnPropertyChangedCallBack(string property)
        {
            Post(delegate (object s)
            {
                OnPropertyChanged(property);
            });
        }

    }
}
