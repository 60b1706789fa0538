using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Commissining.App.Views;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: AssemblyFixture(typeof(Pelritro.Jaltelio.Commissining.App.Tests.Support.TestApp))]

namespace Pelritro.Jaltelio.Commissining.App.Tests.Support
{
    /// <summary>
    /// The program as the tests see it: the configuration server and the drive stand-ins, the
    /// settings.ini pointing at them, and the main window running on its own UI thread. A timer on
    /// that thread records and answers the message boxes, and answers a file dialog with
    /// <see cref="FileToChoose"/>.
    /// </summary>
    public sealed class TestApp : IDisposable
    {
        public const string Port = "COM10";
        private const string DriveLink = "/dev/ttyS9";
        private const BindingFlags AnyInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        public static readonly string ExeDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
        public static readonly string Repo = Path.GetFullPath(Path.Combine(ExeDir, "..", "..", "..", ".."));
        public static readonly string SettingsIni = Path.Combine(ExeDir, "settings.ini");

        private readonly List<string> _boxes = new List<string>();
        private Process _server;
        private Process _drive;
        private int _httpPort;
        private readonly BlockingCollection<bool> _windowRequests = new BlockingCollection<bool>();
        private readonly ManualResetEventSlim _windowCreated = new ManualResetEventSlim();
        private readonly ManualResetEventSlim _windowClosed = new ManualResetEventSlim();
        private Thread _uiThread;
        private volatile bool _closeRequested;

        public TestApp()
        {
            WorkDir = Path.Combine(Path.GetTempPath(), "commissioning-tests-" + Process.GetCurrentProcess().Id);
            Directory.CreateDirectory(WorkDir);
            // The eXM upload keeps its working copies in .\BinFiles of the current folder.
            Environment.CurrentDirectory = WorkDir;
            ServerDir = Path.Combine(WorkDir, "server");
            MemoryFile = Path.Combine(WorkDir, "drive-memory.bin");
            BuildServer(ServerDir, null);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _httpPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // Written before the first use of Locale, which reads the language from it once.
            File.Delete(SettingsIni);
            File.WriteAllText(SettingsIni,
                "[Communication]\nPortCom=" + Port + "\n" +
                "[Repository]\nUrl=http://127.0.0.1:" + _httpPort + "/\nPingAddress=127.0.0.1\n");

            StartServer();
            StartDrive(0);
            Open();
            WaitForStart(T("msg39"));
            StartLog = Log;
        }

        public string WorkDir { get; }
        public string ServerDir { get; }
        public string MemoryFile { get; }

        /// <summary>The log of the first start, taken once the pump list was filled.</summary>
        public string StartLog { get; }

        public MainView View { get; private set; }

        /// <summary>The path typed into the next file dialog, which is then confirmed.</summary>
        public string FileToChoose { get; set; }

        public static string T(string key) => Locale.Translations[key];

        #region Stand-ins

        /// <summary>
        /// Builds the served files into <paramref name="outDir"/> with a copy of stubs/configdb whose
        /// database lists one more pump, <paramref name="extraItem"/> (on P101_esm_main.mot), when given.
        /// </summary>
        public void BuildServer(string outDir, string extraItem)
        {
            string configDb = Path.Combine(WorkDir, "configdb");
            Run("cp", "-rT " + Quote(Path.Combine(Repo, "stubs", "configdb")) + " " + Quote(configDb));
            if (extraItem != null)
            {
                string database = Path.Combine(configDb, "database.json");
                string text = File.ReadAllText(database);
                File.WriteAllText(database, text.Insert(text.IndexOf('[') + 1, "\n  {\"DataType\": \"ESM\", \"Item\": \"" + extraItem +
                    "\", \"Description\": \"New pump\", \"ConfFile\": \"P101_esm_main.mot\", \"Drive\": \"DRV-NEW\", \"ChkSum\": 0},"));
            }
            Run("python3", Quote(Path.Combine(configDb, "build.py")) + " " + Quote(outDir));
        }

        public void StartServer()
        {
            _server = Start("python3", "-m http.server " + _httpPort + " --bind 127.0.0.1 --directory " + Quote(ServerDir));
            WaitFor(() =>
            {
                try { using (new TcpClient("127.0.0.1", _httpPort)) return true; }
                catch (SocketException) { return false; }
            }, 10000, "the configuration server");
        }

        public void StopServer()
        {
            Stop(_server);
        }

        /// <summary>(Re)starts the drive stand-in; its memory file starts full of FFh.</summary>
        public void StartDrive(int hwCode)
        {
            Stop(_drive);
            _drive = Start("python3", Quote(Path.Combine(Repo, "stubs", "drive", "drive.py")) + " --link " + DriveLink +
                " --memory " + Quote(MemoryFile) + " --hw-code " + hwCode);
            // The link appears once the memory file has been written.
            WaitFor(() => File.Exists(DriveLink), 10000, "the drive stand-in");
        }

        public byte[] Memory() => File.ReadAllBytes(MemoryFile);

        private static Process Start(string file, string args)
        {
            return Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });
        }

        private static void Run(string file, string args)
        {
            using (Process process = Start(file, args))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + args + " failed");
            }
        }

        /// <summary>SIGTERM, so that the drive stand-in removes its link.</summary>
        private static void Stop(Process process)
        {
            if (process == null || process.HasExited) return;
            Start("kill", "-TERM " + process.Id).WaitForExit();
            if (!process.WaitForExit(5000)) process.Kill();
        }

        private static string Quote(string path) => "\"" + path + "\"";

        #endregion

        #region Main window

        /// <summary>
        /// Starts a main window (closing the current one first). All the windows run one after the
        /// other on one UI thread: Mono's WindowsFormsSynchronizationContext posts to the thread
        /// that first used it.
        /// </summary>
        public void Open()
        {
            Close();
            if (_uiThread == null)
            {
                _uiThread = new Thread(() =>
                {
                    Application.ThreadException += (s, e) => UiError = e.Exception;
                    foreach (bool _ in _windowRequests.GetConsumingEnumerable()) RunWindow();
                });
                _uiThread.SetApartmentState(ApartmentState.STA);
                _uiThread.IsBackground = true;
                _uiThread.Start();
            }
            _windowCreated.Reset();
            _windowClosed.Reset();
            _windowRequests.Add(true);
            Assert.True(_windowCreated.Wait(30000), "the main window was not created");
        }

        private void RunWindow()
        {
            var context = new ApplicationContext();
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) => AnswerDialogs();
                // Under Mono, a window closed inside a nested message loop (the program runs
                // Application.DoEvents for each log line) posts its quit message to its own
                // destroyed handle, so Application.Run never returns: it is ended here.
                timer.Tick += (s, e) =>
                {
                    if (!_closeRequested || View.IsHandleCreated) return;
                    context.MainForm = null;
                    Application.ExitThread();
                };
                timer.Start();
                try
                {
                    _closeRequested = false;
                    View = new MainView();
                    View.HandleCreated += (s, e) => _windowCreated.Set();
                    context.MainForm = View;
                    IsOpen = true;
                    Application.Run(context);
                }
                catch (Exception ex)
                {
                    UiError = ex;
                }
                finally
                {
                    IsOpen = false;
                    _windowCreated.Set();
                    _windowClosed.Set();
                }
            }
        }

        /// <summary>Closes the main window (its closing handlers run) and waits until it has gone.</summary>
        public void Close()
        {
            if (!IsOpen) return;
            _closeRequested = true;
            View.BeginInvoke((MethodInvoker)View.Close);
            Assert.True(_windowClosed.Wait(30000), "the main window did not close; open: " + OpenFormNames());
        }

        /// <summary>Opens a main window again when a test has closed it.</summary>
        public void EnsureOpen()
        {
            if (IsOpen) return;
            Open();
            WaitForStart(T("msg39"));
        }

        /// <summary>Waits for the start synchronization to end with that log line and the 3 pumps listed.</summary>
        public void WaitForStart(string line)
        {
            WaitFor(() => Log.Contains(line) && PumpItems().Count == 4, 60000, "the start synchronization");
        }

        /// <summary>An exception that escaped the program on the UI thread.</summary>
        public Exception UiError { get; private set; }

        public bool IsOpen { get; private set; }

        /// <summary>Runs on the UI thread and waits for the result.</summary>
        public TResult Ui<TResult>(Func<TResult> func) => (TResult)View.Invoke(func);

        public void Ui(Action action) => View.Invoke(action);

        /// <summary>Runs on the UI thread without waiting: for clicks that open a modal window.</summary>
        public void Post(Action action) => View.BeginInvoke(action);

        /// <summary>A private field of the main window (controls, menu items).</summary>
        public TField Field<TField>(string name) => (TField)typeof(MainView).GetField(name, AnyInstance).GetValue(View);

        public MainViewModel ViewModel => (MainViewModel)typeof(MainView).GetProperty("ViewModel", AnyInstance).GetValue(View);

        public string Log => Ui(() => ViewModel.Log);

        /// <summary>The entries of the pump combo box.</summary>
        public List<PumpCodeBinding> PumpItems() =>
            Ui(() => Field<ComboBox>("cboPumpCodes").Items.Cast<PumpCodeBinding>().ToList());

        /// <summary>The open form of that type, or null.</summary>
        public TForm OpenForm<TForm>() where TForm : Form => Ui(() => Application.OpenForms.OfType<TForm>().FirstOrDefault());

        /// <summary>Raises a protected On... event method of a control (OnClick, OnKeyDown).</summary>
        public static void Raise(Control control, string method, EventArgs args)
        {
            MethodInfo info = control.GetType().GetMethod(method, AnyInstance, null, new[] { args.GetType() }, null);
            info.Invoke(control, new object[] { args });
        }

        #endregion

        #region Dialogs

        /// <summary>The texts of the message boxes shown so far.</summary>
        public List<string> Boxes
        {
            get { lock (_boxes) return _boxes.ToList(); }
        }

        /// <summary>Waits for a message box, shown after the first <paramref name="skip"/> ones, whose text contains <paramref name="text"/>.</summary>
        public void WaitForBox(string text, int skip, int timeoutMs)
        {
            WaitFor(() => Boxes.Skip(skip).Any(x => x.Contains(text)), timeoutMs, "a message box with \"" + text + "\"");
        }

        private bool _answering;

        private void AnswerDialogs()
        {
            if (_answering) return;
            _answering = true;
            try
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                {
                    Type type = form.GetType();
                    if (!form.Visible || form.DialogResult != DialogResult.None) continue;

                    if (type.Name == "MessageBoxForm")
                    {
                        lock (_boxes) _boxes.Add((string)type.GetField("msgbox_text", AnyInstance).GetValue(form));
                        var buttons = (MessageBoxButtons)type.GetField("msgbox_buttons", AnyInstance).GetValue(form);
                        form.DialogResult = buttons == MessageBoxButtons.YesNo || buttons == MessageBoxButtons.YesNoCancel
                            ? DialogResult.Yes : DialogResult.OK;
                    }
                    else if (type.Name == "DialogForm" && FileToChoose != null)
                    {
                        object dialog = type.GetField("owner", AnyInstance).GetValue(form);
                        Type dialogType = typeof(FileDialog);
                        ((ComboBox)dialogType.GetField("fileNameComboBox", AnyInstance).GetValue(dialog)).Text = FileToChoose;
                        FileToChoose = null;
                        ((Button)dialogType.GetField("openSaveButton", AnyInstance).GetValue(dialog)).PerformClick();
                    }
                }
            }
            finally
            {
                _answering = false;
            }
        }

        #endregion

        private static string OpenFormNames() =>
            string.Join(", ", Application.OpenForms.Cast<Form>().Select(x => x.GetType().Name + (x.IsDisposed ? " (disposed)" : "")));

        /// <summary>Polls the condition until it holds; fails with the log and the message boxes otherwise.</summary>
        public void WaitFor(Func<bool> condition, int timeoutMs, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    string log = IsOpen ? Log : "(no window)";
                    Assert.Fail("Timed out waiting for " + what + ".\nUI error: " + UiError + "\nLog:\n" + log + "\nMessage boxes:\n" + string.Join("\n---\n", Boxes));
                }
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            try
            {
                Close();
            }
            finally
            {
                Stop(_drive);
                Stop(_server);
                try { Directory.Delete(WorkDir, true); } catch (IOException) { }
            }
        }
    }
}
