/*
 * Drives the running application's main window end to end through the shared TestApp fixture. Each
 * test clicks menus, buttons or combo boxes on the UI thread, then waits for message boxes, log
 * text, dialogs or pump list contents, and finally checks the settings INI, the log, the pump list
 * or the drive memory. Tests that change shared state (settings singletons, the server's contents,
 * the selected pump, the language, the conf file) put it back in finally blocks, so the next test
 * again finds the blank item plus three server pumps. Boxes and Log keep growing over the run, so
 * most checks first take a count or length mark and only look at what came after it.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Pelritro.Jaltelio.Commissining.App.Model;
using Pelritro.Jaltelio.Commissining.App.Service;
using Pelritro.Jaltelio.Commissining.App.Tests.Support;
using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Commissining.App.Views;
using Xunit;

namespace Pelritro.Jaltelio.Commissining.App.Tests
{
    /// <summary>The jobs of the main window, driven through its menus and controls.</summary>
    public class MainWindowTests
    {
        /// <summary>
        /// Upper bound for an upload to reach its result box: 120000 ms, two minutes.
        /// </summary>
        private const int UploadTimeoutMs = 120000;
        private readonly TestApp _app;

        public MainWindowTests(TestApp app)
        {
            _app = app;
            // Called for each test because Closing_SavesTheWindowSizeAndPosition closes the window
            // and Start_WhenThePingFails reopens it.
            _app.EnsureOpen();
        }

        [Fact]
        public void Start_LogsTheSteps_AndListsThePumpsOfTheServer()
        {
            // StartLog is the log captured at start-up, so this test does not depend on what other
            // tests appended to Log.
            string log = _app.StartLog;

            Assert.Contains(TestApp.SettingsIni, log);
            Assert.Contains(TestApp.T("appTitle") + " - v", log);
            Assert.Contains(TestApp.T("msg31"), log);
            // IndexOf gives -1 when a key is missing, so the check needs msg03 present and msg04
            // found at a later position.
            int search = log.IndexOf(TestApp.T("msg03"));
            Assert.True(search >= 0 && log.IndexOf(TestApp.T("msg04")) > search, "msg03 then msg04");
            Assert.Contains(TestApp.T("msg39"), log);
            // The leading empty item is the blank choice, so four items means blank plus the
            // server's three pumps; other tests wait for Count == 4 to restore this.
            Assert.Equal(new[] { "", "E1000123", "E1000124", "E2000456" }, _app.PumpItems().Select(x => x.Item));
        }

        [Fact]
        public void General_ForceUpdate_IsSavedByOk()
        {
            try
            {
                // The click is posted, not run through Ui, and WaitForDialog then polls until the
                // dialog is visible.
                _app.Post(() => Menu("generalToolStripMenuItem").PerformClick());
                GeneralParamView dialog = WaitForDialog<GeneralParamView>();
                _app.Ui(() =>
                {
                    Find<CheckBox>(dialog, "chkForceUpdate").Checked = true;
                    Find<Button>(dialog, "btnOk").PerformClick();
                });
                // The INI is read only after the dialog has gone, so the save done by OK has
                // happened.
                _app.WaitFor(() => _app.OpenForm<GeneralParamView>() == null, 5000, "the General dialog to close");

                Assert.Equal("True", Ini("General", "ForceUpdate"));
            }
            finally
            {
                // ForceUpdate is reset on the singleton whether or not the asserts passed, so
                // later uploads run without it.
                SettingsService.Instance.ForceUpdate = false;
            }
        }

        [Fact]
        public void Language_Italian_RecaptionsTheWindow_AndIsSaved()
        {
            // Expected captions come from the language file itself rather than from text written
            // into the test.
            var italian = new IniFile(Path.Combine(TestApp.ExeDir, "Languages", "Italian.lang.ini"));
            try
            {
                _app.Ui(() => LanguageItem("Italian").PerformClick());

                // IniFile.Read takes the key first and the section second: key mnuConfig in
                // section Menu.
                Assert.Equal(italian.Read("mnuConfig", "Menu"), _app.Ui(() => Menu("configToolStripMenuItem").Text));
                Assert.Equal(italian.Read("mnuSynch", "Menu"), _app.Ui(() => Menu("synchronizeWithJaltelioRepositoryToolStripMenuItem").Text));
                Assert.Equal("Italian", Ini("Language", "SelectedLanguage"));
            }
            finally
            {
                // Switching back happens in finally, and the INI check after the block shows that
                // choosing English is saved too.
                _app.Ui(() => LanguageItem("English").PerformClick());
            }
            Assert.Equal("English", Ini("Language", "SelectedLanguage"));
        }

        [Fact]
        public void Communication_ListsThePort_RequiresTheLineSettings_AndSavesThem()
        {
            // Only boxes raised after this count are searched for the error text.
            int boxes = _app.Boxes.Count;
            _app.Post(() => Menu("communicationToolStripMenuItem").PerformClick());
            ComParamView dialog = WaitForDialog<ComParamView>();
            try
            {
                var ports = _app.Ui(() => Find<ComboBox>(dialog, "cboPortCom").Items
                    .Cast<ComParamViewModel.PortComInfo>().Select(x => x.DisplayMember).ToList());
                // Only the port name in parentheses at the end of each display string is checked.
                Assert.Contains(ports, x => x.EndsWith("(" + TestApp.Port + ")"));

                // The error box is answered while the click runs.
                _app.Ui(() =>
                {
                    // The advanced group is shown first because the line settings are not
                    // validated while it is hidden; stop bits at index 0 must then give the
                    // required-field error.
                    Find<Button>(dialog, "btnAdvancedShow").PerformClick();
                    Find<ComboBox>(dialog, "cboStopBits").SelectedIndex = 0;
                    Find<Button>(dialog, "btnOk").PerformClick();
                });
                Assert.Contains(TestApp.T("scomStopBitsRequired"), string.Concat(_app.Boxes.Skip(boxes)));
                // A failed validation leaves the dialog open.
                Assert.NotNull(_app.OpenForm<ComParamView>());

                _app.Ui(() =>
                {
                    Find<ComboBox>(dialog, "cboStopBits").SelectedItem = "2";
                    Find<Button>(dialog, "btnOk").PerformClick();
                });
                _app.WaitFor(() => _app.OpenForm<ComParamView>() == null, 5000, "the Communication dialog to close");

                // Both the changed stop bits and the port, which was not touched, are written on
                // OK.
                Assert.Equal("2", Ini("Communication", "StopBits"));
                Assert.Equal(TestApp.Port, Ini("Communication", "PortCom"));
            }
            finally
            {
                SettingsService.Instance.StopBits = "1";
                // The dialog is closed only if a failed assert left it open.
                _app.Ui(() => { if (!dialog.IsDisposed) dialog.Close(); });
            }
        }

        [Fact]
        public void Synchronize_WithTheServer_ListsItsNewPump_AndWithTheServerStopped_KeepsThePumpList()
        {
            // The server is rebuilt with one extra pump, E3000789; passing null in the outer
            // finally rebuilds it with only its own three pumps.
            _app.BuildServer(_app.ServerDir, "E3000789");
            try
            {
                // The Synchronize helper waits for the given key in the new log text: msg39 after
                // a run against the live server, msg38 once the server is stopped.
                Synchronize("msg39");
                WaitForPump("E3000789");

                _app.StopServer();
                try
                {
                    Synchronize("msg38");
                    // Five items are blank, the three original pumps and E3000789, which is kept
                    // from the last successful run.
                    Assert.Equal(5, _app.PumpItems().Count);
                }
                finally
                {
                    _app.StartServer();
                }
            }
            finally
            {
                _app.BuildServer(_app.ServerDir, null);
                Synchronize("msg39");
                _app.WaitFor(() => _app.PumpItems().Count == 4, 10000, "the server's pumps");
            }
        }

        [Fact]
        public void Start_WhenThePingFails_KeepsTheOldDatabaseWithTheWarnings()
        {
            // The data file's last synchronization is moved two days back and the ping target is
            // set to a host under .invalid, a top-level domain that never resolves, before
            // reopening.
            SettingsData data = SettingsDataService.Instance.ReadFile();
            data.LastSynchronizationUtc = DateTime.UtcNow.AddDays(-2);
            SettingsDataService.Instance.WriteFile(data);
            SettingsService.Instance.PingAddress = "no-such-host.invalid";
            try
            {
                int boxes = _app.Boxes.Count;
                // Open restarts the application so that start-up runs with these settings.
                _app.Open();
                _app.WaitForBox(TestApp.T("msg30"), boxes, 30000);

                string msg32 = TestApp.T("msg32");
                // msg32 is a format string; only its text before {0} is matched, in the first new
                // box containing msg30.
                Assert.Contains(msg32.Substring(0, msg32.IndexOf("{0}")), _app.Boxes.Skip(boxes).First(x => x.Contains(TestApp.T("msg30"))));
                _app.WaitForStart(TestApp.T("msg40"));
            }
            finally
            {
                SettingsService.Instance.PingAddress = "127.0.0.1";
            }
        }

        [Fact]
        public void SynchronizeOffline_WithTheZip_ListsItsNewPump_AndCopiesTheConfFiles_AndADamagedZipIsNoSuccess()
        {
            // Deleted first so that the later File.Exists check shows the offline run copied it.
            string confFile = Path.Combine(SettingsDataService.Instance.DataFolder, "X201_exm_main.hex");
            File.Delete(confFile);
            string offline = Path.Combine(_app.WorkDir, "offline");
            // The offline repository is built in its own folder with the extra pump E4000999, and
            // its zip is taken from that folder.
            _app.BuildServer(offline, "E4000999");
            string zip = Path.Combine(offline, "smart_pump_configuration_file.zip");
            // A conf file that differs from its CRC in the database: offline it is only reported.
            ReplaceInZip(zip, "X201_exm_main.hex", File.ReadAllBytes(Path.Combine(offline, "X201_exm_main.hex")).Concat(new byte[] { 0x0A }).ToArray());
            int boxes = _app.Boxes.Count;
            // The log length is kept so that only lines logged from here on are searched.
            int mark = _app.Log.Length;
            try
            {
                SynchronizeOffline(zip);
                _app.WaitForBox(TestApp.T("msg40"), boxes, 30000);
                WaitForPump("E4000999");

                Assert.True(File.Exists(confFile), "conf file copied into the data folder");
                // msg36, formatted with the file name, is the line that reports the CRC mismatch.
                Assert.Contains(string.Format(TestApp.T("msg36"), "X201_exm_main.hex"), _app.Log.Substring(mark));

                // The archive's .bin entry is replaced with 64 zero bytes, so this second offline
                // run must not report success.
                ReplaceInZip(zip, "smart_pump_configuration_file.bin", new byte[64]);
                boxes = _app.Boxes.Count;
                mark = _app.Log.Length;
                SynchronizeOffline(zip);
                _app.WaitFor(() => _app.Log.Substring(mark).Contains(TestApp.T("msg38")), 30000, "msg38");
                // A second is allowed after msg38 appears so that a late msg40 box would still be
                // caught.
                Thread.Sleep(1000);
                Assert.DoesNotContain(_app.Boxes.Skip(boxes), x => x.Contains(TestApp.T("msg40")));
            }
            finally
            {
                // The live server is synchronized again to bring back its own four-item list.
                Synchronize("msg39");
                _app.WaitFor(() => _app.PumpItems().Count == 4, 10000, "the server's pumps");
            }
        }

        [Fact]
        public void PumpCombo_EnterFiltersOnTheTypedText_AndTheChosenPumpShowsItsDrive()
        {
            var combo = _app.Field<ComboBox>("cboPumpCodes");
            try
            {
                _app.Ui(() =>
                {
                    combo.Text = "E1000";
                    // OnKeyDown is protected, so Enter is raised through TestApp.Raise; the text
                    // E1000 keeps only the two pumps starting with it and drops both E2000456 and
                    // the blank item.
                    TestApp.Raise(combo, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                });
                Assert.Equal(new[] { "E1000123", "E1000124" }, _app.PumpItems().Select(x => x.Item));
                Assert.Equal(Color.LightGreen, _app.Ui(() => combo.BackColor));

                // Selecting by value fills the drive code from that pump's record: E1000124 gives
                // DRV-ESM-05.
                _app.Ui(() => combo.SelectedValue = "E1000124");
                Assert.Equal("DRV-ESM-05", _app.Ui(() => _app.Field<TextBox>("txtDriveCode").Text));
            }
            finally
            {
                _app.Ui(() =>
                {
                    // Empty text plus Enter removes the filter; the green background has to be
                    // reset by hand.
                    combo.Text = string.Empty;
                    TestApp.Raise(combo, "OnKeyDown", new KeyEventArgs(Keys.Enter));
                    combo.SelectedIndex = 0;
                    combo.BackColor = Color.White;
                });
            }
        }

        [Fact]
        public void EsmUpload_WritesTheMotFilesIntoTheDrive_AndReportsAnIncompatibleHwCode()
        {
            SelectPump("E1000123");
            int boxes = _app.Boxes.Count;
            _app.Post(() => _app.Field<Button>("btnStartFirmwareUpload").PerformClick());
            _app.WaitForBox(TestApp.T("mvFwUpUploadFileSuccess"), boxes, UploadTimeoutMs);
            // The first box after the click must be the drive-code confirmation for E1000123's
            // drive, DRV-ESM-04.
            Assert.Contains(string.Format(TestApp.T("mvFwUpDriveCodeConfirm"), "DRV-ESM-04"), _app.Boxes[boxes]);

            byte[] memory = _app.Memory();
            foreach (string name in new[] { "P101_esm_main.mot", "P102_esm_param.mot" })
            {
                var mot = Firmware.ReadMot(Path.Combine(_app.ServerDir, name));
                // An address is ignored when it lies in [Start, Start + Size) of any of the file's
                // ignored ranges.
                Func<int, bool> ignored = address => mot.Ignored.Any(x => address >= x.Start && address < x.Start + x.Size);
                // Every data byte outside those ranges must match the drive memory, and every byte
                // inside them must still read FFh.
                Assert.DoesNotContain(mot.Data, x => !ignored(x.Key) && memory[x.Key] != x.Value);
                Assert.All(mot.Ignored, x => Assert.All(memory.Skip(x.Start).Take(x.Size), b => Assert.Equal(0xFF, b)));
            }

            // With the drive started as 0x12, the upload must end in the incompatible hardware
            // code box, which shows the code as a short; StartDrive(0) in finally restores the
            // drive.
            _app.StartDrive(0x12);
            try
            {
                boxes = _app.Boxes.Count;
                _app.Post(() => _app.Field<Button>("btnStartFirmwareUpload").PerformClick());
                _app.WaitForBox(string.Format(TestApp.T("mvFwUpIncompatibleHwCode"), (short)0x12), boxes, UploadTimeoutMs);
            }
            finally
            {
                _app.StartDrive(0);
            }
        }

        [Fact]
        public void StartUpload_WithoutAPump_AsksToSelectOne()
        {
            // An empty value leaves no pump selected.
            SelectPump(string.Empty);
            int boxes = _app.Boxes.Count;
            _app.Post(() => _app.Field<Button>("btnStartFirmwareUpload").PerformClick());
            _app.WaitForBox(TestApp.T("mvMsgBoxSelectPump"), boxes, 10000);
        }

        [Fact]
        public void ExmUpload_StoppedByTheUser_ThenRunAgain_ErasesAndWritesTheHexFileIntoTheDrive()
        {
            string confFile = Path.Combine(SettingsDataService.Instance.DataFolder, "X201_exm_main.hex");
            HexFile hex = HexFile.Parse(Path.Combine(_app.ServerDir, "X201_exm_main.hex"), 0x100000);
            // EndAddress is the last byte, hence the +1: a range from 0x10 to 0x1F gives a length
            // of 16.
            int start = (int)hex.StartAddress, length = (int)(hex.EndAddress - hex.StartAddress) + 1;
            byte[] other = Firmware.Pattern(0x8000, 3);
            SelectPump("E2000456");

            // Other data at the same address, stopped after its first pages: the run that follows
            // can only write its own data over them once their blocks are erased.
            File.WriteAllLines(confFile, Firmware.IntelHex(start, other));
            try
            {
                int stopBoxes = _app.Boxes.Count;
                _app.Post(() => _app.Field<Button>("btnStartFirmwareUpload").PerformClick());
                _app.WaitFor(() => _app.Ui(() => _app.ViewModel.ProgramUploadProgress) > 0, UploadTimeoutMs, "the upload progress");
                // A second click on the same button, made once progress is above zero, stops the
                // running upload.
                _app.Post(() => _app.Field<Button>("btnStartFirmwareUpload").PerformClick());
                _app.WaitForBox(TestApp.T("mvStopUpload"), stopBoxes, 10000);
                // MenuGroupEnabled turning back on marks the end of the stopped run, and only then
                // is the memory read.
                _app.WaitFor(() => _app.Ui(() => _app.ViewModel.MenuGroupEnabled), UploadTimeoutMs, "the end of the stopped upload");

                byte[] stopped = _app.Memory();
                // The first byte of the other data was written but its last byte still reads FFh,
                // so the stop came before the end.
                Assert.Equal(other[0], stopped[start]);
                Assert.Equal(0xFF, stopped[start + other.Length - 1]);
            }
            finally
            {
                // The real conf file is put back for the second run even if the stopped run
                // failed.
                File.Copy(Path.Combine(_app.ServerDir, "X201_exm_main.hex"), confFile, true);
            }

            // The stopped upload left the drive in its bootloader: Force update goes on without the Modbus echo.
            SettingsService.Instance.ForceUpdate = true;
            // A folder in the way of the working copy fails the first copy, as a file that another program
            // holds open does (Mono copies into a folder of the file's name, so it holds one more): the
            // folder is cleared and the copy made again.
            string binFile = Path.Combine(_app.WorkDir, "BinFiles", "X201_exm_main.hex");
            File.Delete(binFile);
            // CreateDirectory on the nested path creates binFile itself as a folder, with a second
            // folder of the same name inside it.
            Directory.CreateDirectory(Path.Combine(binFile, "X201_exm_main.hex"));
            try
            {
                int boxes = _app.Boxes.Count;
                _app.Post(() => _app.Field<Button>("btnStartFirmwareUpload").PerformClick());
                _app.WaitForBox(TestApp.T("mvFwUpUploadFileSuccess"), boxes, UploadTimeoutMs);
                // Only [start, start + length) is compared; bytes outside the hex file's range are
                // not checked.
                Assert.Equal(hex.RawImage.Skip(start).Take(length), _app.Memory().Skip(start).Take(length));
            }
            finally
            {
                SettingsService.Instance.ForceUpdate = false;
            }
        }

        [Fact]
        public void SaveLog_WritesTheLogFile_AndClearLog_EmptiesIt()
        {
            string path = Path.Combine(_app.WorkDir, "saved-log.txt");
            string log = _app.Log;
            int boxes = _app.Boxes.Count;

            // FileToChoose answers the save dialog with this path, and the saved file must equal
            // the log taken before the click.
            _app.FileToChoose = path;
            _app.Post(() => TestApp.Raise(_app.Field<LinkLabel>("lnkSaveLog"), "OnClick", EventArgs.Empty));
            _app.WaitForBox(TestApp.T("LogFileSaved"), boxes, 15000);
            Assert.Equal(log, File.ReadAllText(path));

            var txtLog = _app.Field<TextBox>("txtLog");
            Assert.NotEmpty(_app.Ui(() => txtLog.Text));
            // Ui runs the click before returning, so the text can be checked right after it.
            _app.Ui(() => TestApp.Raise(_app.Field<LinkLabel>("lnkClearLog"), "OnClick", EventArgs.Empty));
            Assert.Empty(_app.Ui(() => txtLog.Text));
        }

        [Fact]
        public void About_OpensFromTheHelpMenu_AndClosesWithOk()
        {
            _app.Post(() => Menu("aboutToolStripMenuItem").PerformClick());
            AboutView about = WaitForDialog<AboutView>();
            Assert.Equal(TestApp.T("appTitle"), _app.Ui(() => about.Text));

            _app.Ui(() => Find<Button>(about, "btnOk").PerformClick());
            _app.WaitFor(() => _app.OpenForm<AboutView>() == null, 5000, "the About window to close");
        }

        [Fact]
        public void Closing_SavesTheWindowSizeAndPosition()
        {
            _app.Ui(() =>
            {
                // Values chosen so that each saved key can be told apart: height 410, width 620, x
                // 30, y 40.
                _app.View.Location = new Point(30, 40);
                _app.View.Size = new Size(620, 410);
            });
            _app.Close();

            Assert.Equal(new[] { "410", "620", "30", "40" },
                new[] { Ini("Window", "Height"), Ini("Window", "Width"), Ini("Window", "PosX"), Ini("Window", "PosY") });
        }

        private ToolStripMenuItem Menu(string field) => _app.Field<ToolStripMenuItem>(field);

        /// <summary>Tools > Synchronize with repository, until the log tells the result.</summary>
        private void Synchronize(string resultKey)
        {
            // Only log text written after the click is searched, so an earlier result of the same
            // key does not count.
            int mark = _app.Log.Length;
            _app.Ui(() => Menu("synchronizeWithJaltelioRepositoryToolStripMenuItem").PerformClick());
            _app.WaitFor(() => _app.Log.Substring(mark).Contains(TestApp.T(resultKey)), 30000, resultKey);
        }

        /// <summary>Tools > Synchronize with offline repository, choosing that zip.</summary>
        private void SynchronizeOffline(string zip)
        {
            // Set before posting so that the file dialog opened by the menu gets this zip; no wait
            // here, and the callers wait for the outcome.
            _app.FileToChoose = zip;
            _app.Post(() => Menu("synchronizeWithOfflineRepositoryToolStripMenuItem").PerformClick());
        }

        private static void ReplaceInZip(string zip, string name, byte[] content)
        {
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Update))
            {
                // GetEntry returns null for a name that is not in the archive, so the entry has to
                // exist already.
                archive.GetEntry(name).Delete();
                // In Update mode the new entry is written into the zip file when the archive is
                // disposed.
                using (Stream stream = archive.CreateEntry(name).Open()) stream.Write(content, 0, content.Length);
            }
        }

        private void WaitForPump(string item)
        {
            _app.WaitFor(() => _app.PumpItems().Any(x => x.Item == item), 10000, item + " in the pump list");
        }

        private ToolStripMenuItem LanguageItem(string language) =>
            (ToolStripMenuItem)Menu("languageToolStripMenuItem").DropDownItems[language.ToLower() + "ToolStripMenuItem"];

        private static string Ini(string section, string key) => new IniFile(TestApp.SettingsIni).Read(key, section);

        /// <summary>
        /// The search covers all descendants, and Single throws unless exactly one control has the
        /// name.
        /// </summary>
        private static TControl Find<TControl>(Control parent, string name) where TControl : Control =>
            (TControl)parent.Controls.Find(name, true).Single();

        private TForm WaitForDialog<TForm>() where TForm : Form
        {
            // The check runs on the UI thread because Application.OpenForms belongs to the UI.
            _app.WaitFor(() => _app.Ui(() => Application.OpenForms.OfType<TForm>().Any(x => x.Visible)), 10000, typeof(TForm).Name);
            return _app.OpenForm<TForm>();
        }

        private void SelectPump(string item)
        {
            _app.Ui(() => _app.Field<ComboBox>("cboPumpCodes").SelectedValue = item);
        }
    }
}
