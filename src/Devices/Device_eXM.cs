using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Pelritro.Jaltelio.Commissining.App.Service;
using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Communication;
using Pelritro.Jaltelio.Protocols;

namespace Pelritro.Jaltelio.Devices
{
    /// <summary>
    /// Firmware upload into an eXM drive. The conf files (Intel HEX) are copied into a working folder,
    /// then written into the drive flash: a Modbus message switches the drive to its bootloader
    /// (Renesas R8C/M16C standard serial I/O), the 4 KiB blocks that each file touches are erased and
    /// its 256-byte pages programmed, and the bootloader is left. Progress and log lines go to the
    /// caller through the callbacks, which may be raised from a worker thread.
    /// </summary>
    public class Device_eXM : IDisposable
    {
        #region Return codes

        /// <summary>Result of CopyBinFiles and UploadFirmware.</summary>
        public enum eDevice_eXM_ReturnCode
        {
            eDevice_eXM_ReturnCode_OK = 0,
            eDevice_eXM_ReturnCode_BIN_FILES_CANT_REPLACE,
            eDevice_eXM_ReturnCode_BIN_FILE_NOT_FOUND,
            eDevice_eXM_ReturnCode_SERIAL_PORT_ERROR,
            eDevice_eXM_ReturnCode_MODBUS_TIMEOUT,
            eDevice_eXM_ReturnCode_BOOTLOADER_TIMEOUT,
            eDevice_eXM_ReturnCode_ID_CHECK_ERROR,
            eDevice_eXM_ReturnCode_ERASE_ERROR,
            eDevice_eXM_ReturnCode_PROGRAM_ERROR,
            eDevice_eXM_ReturnCode_HEX_FILE_ERROR,
            eDevice_eXM_ReturnCode_STOPPED
        }

        #endregion

        #region Constants

        /// <summary>Address space of the drive (1 MiB), the HexFile buffer size.</summary>
        private const uint MemorySize = 0x100000;
        private const int BlockSize = 0x1000;
        private const int PageSize = 0x100;

        /// <summary>SRD bit 7: the flash sequencer is ready.</summary>
        private const byte SrdReadyBit = 0x80;
        private const int VersionAnswerLength = 8;
        private const int StatusAnswerLength = 2;
        private const byte ExitAcknowledge = 0x06;

        /// <summary>
        /// Longest wait for the Modbus echo (8 bytes, under 10 ms each way at 9600 baud, plus the
        /// drive's own answer time).
        /// </summary>
        private const int ModbusAnswerTimeoutMs = 1000;

        /// <summary>Time the drive takes to restart into its bootloader after the echo (as the ESM flow).</summary>
        private const int BootloaderStartDelayMs = 500;

        /// <summary>Longest wait for a bootloader answer once the first wait is over.</summary>
        private const int AnswerTimeoutMs = 1000;

        /// <summary>Longest busy time of a 4 KiB block erase (typically a few hundred ms).</summary>
        private const int EraseTimeoutMs = 5000;

        /// <summary>Longest busy time of a page program (typically 10..15 ms).</summary>
        private const int ProgramTimeoutMs = 1000;

        /// <summary>Pause between two lines of a simulated capture.</summary>
        private const int CaptureLineDelayMs = 50;

        #endregion

        #region Members

        private readonly string _portCom;
        private readonly string _baudRate;
        private readonly string _dataBits;
        private readonly string _parity;
        private readonly string _stopBits;
        private readonly string _slaveAddress;
        private readonly string _binFolder;
        private readonly bool _forceUpdate;

        private readonly SerialComm _serialComm = new SerialComm();

        /// <summary>Conf files copied by CopyBinFiles, in upload order.</summary>
        private List<string> _binFiles;

        /// <summary>Text of the log line that shows the progress of the file being programmed.</summary>
        private string _progressLine;

        private volatile bool _formIsClosing;
        private volatile bool _stopFirmwareUpload;

        #endregion

        #region Callbacks

        /// <summary>An error to show in a message box.</summary>
        public event Action<string> MessageBoxErrorCallBack;

        /// <summary>A new log line.</summary>
        public event Action<string> AppendLogEntryCallBack;

        /// <summary>Replaces the text of a log line (old text, new text); OnPropertyChangedCallBack("Log") follows.</summary>
        public event Action<string, string> AppendLogEntryToReplaceCallBack;

        /// <summary>Upload progress, 0..100 over all the pages of all the files.</summary>
        public event Action<int> ProgramUploadProgressCallBlack;

        /// <summary>A property of the caller to refresh ("Log").</summary>
        public event Action<string> OnPropertyChangedCallBack;

        #endregion

        #region Init

        /// <summary>
        /// Upload through <paramref name="portCom"/>. The Modbus line uses <paramref name="baudRate"/>
        /// and the data bits, parity and stop bits of the program settings (the ones the ESM flow
        /// uses on the same line); the bootloader line uses Bootloader.SERIAL_*.
        /// </summary>
        /// <param name="binFolder">Working folder that receives the conf files to upload.</param>
        /// <param name="forceUpdate">Go on to the bootloader when the drive does not answer over Modbus.</param>
        public Device_eXM(string portCom, string baudRate, string slaveAddress, string binFolder, bool forceUpdate)
        {
            _portCom = portCom;
            _baudRate = baudRate;
            _slaveAddress = slaveAddress;
            _binFolder = binFolder;
            _forceUpdate = forceUpdate;

            _dataBits = SettingsService.Instance.DataBits;
            _parity = SettingsService.Instance.Parity;
            _stopBits = SettingsService.Instance.StopBits;
        }

        /// <summary>No line: for SimulateCaptureByReadingFromFile only.</summary>
        public Device_eXM()
        {
            _portCom = string.Empty;
            _baudRate = string.Empty;
            _dataBits = string.Empty;
            _parity = string.Empty;
            _stopBits = string.Empty;
            _slaveAddress = string.Empty;
            _binFolder = string.Empty;
        }

        #endregion

        #region Properties

        /// <summary>Set when the main window closes: a running upload or capture ends at the next page or line.</summary>
        public bool FormIsClosing
        {
            get { return _formIsClosing; }
            set { _formIsClosing = value; }
        }

        /// <summary>Set by the Stop button: a running upload ends at the next page with STOPPED.</summary>
        public bool StopFirmwareUpload
        {
            get { return _stopFirmwareUpload; }
            set { _stopFirmwareUpload = value; }
        }

        private bool IsStopRequested => _stopFirmwareUpload || _formIsClosing;

        #endregion

        #region Bin files

        /// <summary>
        /// Creates the working folder when absent, empties it and copies the listed conf files from
        /// <paramref name="sourceFolder"/> into it; the list order is the upload order.
        /// BIN_FILE_NOT_FOUND when a listed file is missing (logged), BIN_FILES_CANT_REPLACE when a
        /// file of the working folder cannot be deleted or replaced.
        /// </summary>
        public Tuple<eDevice_eXM_ReturnCode, string> CopyBinFiles(string sourceFolder, List<string> confFiles)
        {
            _binFiles = null;

            var names = (confFiles ?? new List<string>())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            var missing = names.Where(x => !File.Exists(Path.Combine(sourceFolder, x))).ToList();
            if (names.Count == 0 || missing.Count > 0)
            {
                string text = names.Count == 0
                    ? "No firmware file to upload."
                    : "Firmware file(s) not found in " + sourceFolder + ": " + string.Join(", ", missing);
                foreach (var name in missing)
                {
                    AppendLog("File not found: " + Path.Combine(sourceFolder, name));
                }
                if (names.Count == 0)
                {
                    AppendLog(text);
                }
                return Result(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BIN_FILE_NOT_FOUND, text);
            }

            string current = _binFolder;
            try
            {
                Directory.CreateDirectory(_binFolder);

                foreach (var file in Directory.GetFiles(_binFolder))
                {
                    current = file;
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
                foreach (var directory in Directory.GetDirectories(_binFolder))
                {
                    current = directory;
                    Directory.Delete(directory, true);
                }

                foreach (var name in names)
                {
                    current = Path.Combine(_binFolder, name);
                    File.Copy(Path.Combine(sourceFolder, name), current, true);
                }
            }
            catch (FileNotFoundException ex)
            {
                AppendLog(ex.Message);
                return Result(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BIN_FILE_NOT_FOUND, ex.Message);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                string text = "Cannot replace " + current + ": " + ex.Message;
                AppendLog(text);
                return Result(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BIN_FILES_CANT_REPLACE, text);
            }

            _binFiles = names;

            string copied = string.Format("{0} firmware file(s) ready in {1}: {2}", names.Count, _binFolder, string.Join(", ", names));
            AppendLog(copied);
            return Result(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_OK, copied);
        }

        #endregion

        #region Firmware upload

        /// <summary>
        /// Writes the files of the working folder (in CopyBinFiles order) into the drive, off the
        /// calling thread. All the files are read first, then one bootloader session programs them
        /// all. Returns OK and a summary, STOPPED when stopped, or the error code and its reason
        /// (also given to MessageBoxErrorCallBack). The serial port is closed at the end.
        /// </summary>
        public Task<Tuple<eDevice_eXM_ReturnCode, string>> UploadFirmware()
        {
            return Task.Run(() => Upload());
        }

        private Tuple<eDevice_eXM_ReturnCode, string> Upload()
        {
            bool inBootloader = false;
            int pagesDone = 0;
            int totalPages = 0;
            int lastPercent = -1;

            try
            {
                _progressLine = null;
                Progress(0, ref lastPercent);

                List<FirmwareImage> images = LoadImages();
                totalPages = images.Sum(x => x.Pages.Count);

                ThrowIfStopped(pagesDone, totalPages);

                SwitchToBootloader(ParseSlaveAddress());

                ThrowIfStopped(pagesDone, totalPages);

                OpenLine(Bootloader.SERIAL_BAUD_RATE, Bootloader.SERIAL_DATA_BITS, Bootloader.SERIAL_PARITY, Bootloader.SERIAL_STOP_BIT);
                inBootloader = true;
                Thread.Sleep(BootloaderStartDelayMs);

                ReadVersion();
                CheckId();

                // Blocks erased in this session: a block shared by two files is erased only once,
                // before the first of them is programmed.
                var erasedBlocks = new HashSet<int>();

                foreach (var image in images)
                {
                    ThrowIfStopped(pagesDone, totalPages);
                    EraseBlocks(image, erasedBlocks, pagesDone, totalPages);

                    BeginProgressLine(ProgressText(image.Name, 0));
                    for (int i = 0; i < image.Pages.Count; i++)
                    {
                        ThrowIfStopped(pagesDone, totalPages);

                        ProgramPage(image, image.Pages[i]);

                        pagesDone++;
                        ReplaceProgressLine(ProgressText(image.Name, (i + 1) * 100 / image.Pages.Count));
                        Progress(pagesDone * 100 / totalPages, ref lastPercent);
                    }
                    EndProgressLine(image.Pages.Count == 0
                        ? string.Format("Programming {0}: no data to write", image.Name)
                        : string.Format("Programming {0}: {1} pages written", image.Name, image.Pages.Count));
                }

                ExitBootloader();
                inBootloader = false;
                _serialComm.Close();

                Progress(100, ref lastPercent);

                return Result(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_OK,
                    string.Format("Firmware upload completed: {0} pages in {1} file(s).", pagesDone, images.Count));
            }
            catch (UploadException ex)
            {
                return EndWithError(ex.Code, ex.Message, inBootloader);
            }
            catch (Exception ex)
            {
                return EndWithError(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_SERIAL_PORT_ERROR,
                    string.Format("Firmware upload error on {0}: {1}", _portCom, ex.Message), inBootloader);
            }
            finally
            {
                _serialComm.Close();
            }
        }

        /// <summary>
        /// Ends a failed or stopped upload: the progress line tells where it stopped, the bootloader
        /// is left when it was entered (best effort), and a failure is shown in a message box.
        /// </summary>
        private Tuple<eDevice_eXM_ReturnCode, string> EndWithError(eDevice_eXM_ReturnCode code, string text, bool inBootloader)
        {
            bool stopped = code == eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_STOPPED;

            if (_progressLine != null)
            {
                int colon = _progressLine.LastIndexOf(": ", StringComparison.Ordinal);
                EndProgressLine(_progressLine.Substring(0, colon) + (stopped ? ": stopped at " : ": failed at ") + _progressLine.Substring(colon + 2));
            }

            if (inBootloader)
            {
                try
                {
                    Drain();
                    _serialComm.Write(Bootloader.BootloaderExitMessage());
                    ReadAnswer(1, Device_eSM_Ex.LongDelayMs, Device_eSM_Ex.LongDelayMs);
                }
                catch (Exception)
                {
                    // Best effort: the port may be the cause of the failure.
                }
            }
            _serialComm.Close();

            if (!stopped)
            {
                MessageBoxErrorCallBack?.Invoke(text);
            }
            return Result(code, text);
        }

        /// <summary>Parses the files to upload; a file that HexFile cannot read, or without data, is a HEX_FILE_ERROR.</summary>
        private List<FirmwareImage> LoadImages()
        {
            List<string> names = _binFiles;
            if (names == null)
            {
                names = Directory.Exists(_binFolder)
                    ? Directory.GetFiles(_binFolder).Select(Path.GetFileName).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList()
                    : new List<string>();
            }
            if (names.Count == 0)
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BIN_FILE_NOT_FOUND,
                    "No firmware file to upload in " + _binFolder + ".");
            }

            var images = new List<FirmwareImage>();
            foreach (var name in names)
            {
                HexFile hex;
                try
                {
                    hex = HexFile.Parse(Path.Combine(_binFolder, name), MemorySize);
                }
                catch (Exception ex)
                {
                    throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_HEX_FILE_ERROR, name + ": " + ex.Message);
                }

                if (hex.StartAddress > hex.EndAddress)
                {
                    throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_HEX_FILE_ERROR, name + ": the file holds no data.");
                }

                images.Add(new FirmwareImage(name, hex));
            }
            return images;
        }

        private byte ParseSlaveAddress()
        {
            byte slave;
            if (!byte.TryParse((_slaveAddress ?? string.Empty).Trim(), out slave))
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_SERIAL_PORT_ERROR,
                    "Invalid slave address: '" + _slaveAddress + "'.");
            }
            return slave;
        }

        /// <summary>
        /// Modbus switch on the program's line settings; the drive echoes the message and restarts
        /// into its bootloader. No (or a wrong) echo is a MODBUS_TIMEOUT, unless force update.
        /// </summary>
        private void SwitchToBootloader(byte slave)
        {
            OpenLine(_baudRate, _dataBits, _parity, _stopBits);
            AppendLog(string.Format("Switching the drive (slave {0}) to its bootloader on {1}...", slave, _portCom));

            byte[] message = Modbus.SwitchToBootloaderMessage(slave);
            Drain();
            _serialComm.Write(message);

            byte[] echo = ReadAnswer(message.Length, Device_eSM_Ex.LongDelayMs, ModbusAnswerTimeoutMs);
            if (!echo.SequenceEqual(message))
            {
                string text = echo.Length == 0
                    ? string.Format("No answer from the drive (slave {0}) on {1} at {2} baud.", slave, _portCom, _baudRate)
                    : string.Format("Unexpected answer from the drive (slave {0}) on {1}: {2}.", slave, _portCom, BitConverter.ToString(echo));

                if (!_forceUpdate)
                {
                    throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_MODBUS_TIMEOUT, text);
                }
                AppendLog(text + " Force update: going on with the bootloader.");
            }

            _serialComm.Close();
        }

        private void OpenLine(string baudRate, string dataBits, string parity, string stopBits)
        {
            if (!_serialComm.Open(_portCom, baudRate, dataBits, parity, stopBits))
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_SERIAL_PORT_ERROR,
                    string.Format("Cannot open the serial port {0} ({1} baud, {2} data bits, parity {3}, {4} stop bit(s)).",
                        _portCom, baudRate, dataBits, parity, stopBits));
            }
        }

        private void ReadVersion()
        {
            Drain();
            _serialComm.Write(Bootloader.VersionInformationMessage());

            byte[] answer = ReadAnswer(VersionAnswerLength, Device_eSM_Ex.LongDelayMs, AnswerTimeoutMs);
            if (answer.Length < VersionAnswerLength)
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BOOTLOADER_TIMEOUT,
                    string.Format("No answer from the drive bootloader on {0} (version information).", _portCom));
            }
            AppendLog("Bootloader version: " + Bootloader.VersionInformationToString(answer));
        }

        /// <summary>ID check with 00h, then with FFh when the state is neither BLANK nor VERIFIED.</summary>
        private void CheckId()
        {
            eBootloaderIdCheckStatus state = SendIdCheck(Bootloader.IdCheckMessage());
            if (!IsIdAccepted(state))
            {
                state = SendIdCheck(Bootloader.IdCheckMessageWithFF());
            }
            if (!IsIdAccepted(state))
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_ID_CHECK_ERROR,
                    string.Format("The drive bootloader refused the ID check (state {0}).", state));
            }
            AppendLog("ID check: " + state);
        }

        private eBootloaderIdCheckStatus SendIdCheck(byte[] message)
        {
            _serialComm.Write(message);
            Thread.Sleep(Device_eSM_Ex.ShortDelayMs);
            byte[] status = ReadStatus(Device_eSM_Ex.LongDelayMs);
            return Bootloader.IdCheckRegStatus(status[1]);
        }

        private static bool IsIdAccepted(eBootloaderIdCheckStatus state)
        {
            return state == eBootloaderIdCheckStatus.BLANK || state == eBootloaderIdCheckStatus.VERIFIED;
        }

        /// <summary>Erases the 4 KiB blocks of the image not erased yet in this session.</summary>
        private void EraseBlocks(FirmwareImage image, HashSet<int> erasedBlocks, int pagesDone, int totalPages)
        {
            var blocks = image.Blocks.Where(x => !erasedBlocks.Contains(x)).ToList();
            if (blocks.Count == 0)
            {
                return;
            }

            AppendLog(string.Format("Erasing {0}: {1} block(s) of 4 KiB from 0x{2:X6} to 0x{3:X6}",
                image.Name, blocks.Count, blocks.First(), blocks.Last() + BlockSize - 1));

            foreach (var block in blocks)
            {
                ThrowIfStopped(pagesDone, totalPages);

                _serialComm.Write(Bootloader.ClearStatusRegisterMessage());
                _serialComm.Write(Bootloader.BlockEraseMessage(block));

                byte[] status = WaitReady(Device_eSM_Ex.LongDelayMs, EraseTimeoutMs, string.Format("the erase of block 0x{0:X6}", block));
                if (Bootloader.EraseStatusRegStatus(status[0]) == eBootloaderEraseStatus.ERROR)
                {
                    throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_ERASE_ERROR,
                        string.Format("Erase error at block 0x{0:X6} ({1}).", block, image.Name));
                }
                erasedBlocks.Add(block);
            }
        }

        private void ProgramPage(FirmwareImage image, int page)
        {
            var data = new byte[PageSize];
            Buffer.BlockCopy(image.Hex.RawImage, page, data, 0, PageSize);

            _serialComm.Write(Bootloader.ClearStatusRegisterMessage());
            _serialComm.Write(Bootloader.PageProgramMessage(page, data));

            byte[] status = WaitReady(Device_eSM_Ex.MediumDelayMs, ProgramTimeoutMs, string.Format("the program of page 0x{0:X6}", page));
            if (Bootloader.ProgramStatusRegStatus(status[0]) == eBootloaderProgramStatus.ERROR)
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_PROGRAM_ERROR,
                    string.Format("Program error at page 0x{0:X6} ({1}).", page, image.Name));
            }
        }

        /// <summary>Exit message; a missing acknowledge is only logged, the flash being written.</summary>
        private void ExitBootloader()
        {
            Drain();
            _serialComm.Write(Bootloader.BootloaderExitMessage());

            byte[] answer = ReadAnswer(1, Device_eSM_Ex.LongDelayMs, AnswerTimeoutMs);
            AppendLog(answer.Length == 1 && answer[0] == ExitAcknowledge
                ? "Bootloader exit: the drive restarts."
                : "Bootloader exit: no acknowledge from the drive.");
        }

        private void ThrowIfStopped(int pagesDone, int totalPages)
        {
            if (!IsStopRequested)
            {
                return;
            }
            string reason = _formIsClosing ? "the program is closing" : "stopped by the user";
            throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_STOPPED,
                string.Format("Firmware upload stopped ({0}): {1} of {2} pages written.", reason, pagesDone, totalPages));
        }

        #endregion

        #region Bootloader exchanges

        /// <summary>Read status register: SRD, SRD1, read after <paramref name="firstDelayMs"/>.</summary>
        private byte[] ReadStatus(int firstDelayMs)
        {
            Drain();
            _serialComm.Write(Bootloader.ReadStatusRegisterMessage());

            byte[] answer = ReadAnswer(StatusAnswerLength, firstDelayMs, AnswerTimeoutMs);
            if (answer.Length < StatusAnswerLength)
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BOOTLOADER_TIMEOUT,
                    string.Format("No answer from the drive bootloader on {0} (read status).", _portCom));
            }
            return answer;
        }

        /// <summary>Reads the status until SRD tells ready (erase and program keep the sequencer busy).</summary>
        private byte[] WaitReady(int firstDelayMs, int timeoutMs, string operation)
        {
            var watch = Stopwatch.StartNew();
            byte[] status = ReadStatus(firstDelayMs);
            while ((status[0] & SrdReadyBit) == 0)
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BOOTLOADER_TIMEOUT,
                        "The drive bootloader stayed busy after " + operation + ".");
                }
                status = ReadStatus(Device_eSM_Ex.ShortDelayMs);
            }
            return status;
        }

        /// <summary>
        /// Reads up to <paramref name="length"/> bytes: first after <paramref name="firstDelayMs"/>,
        /// then every ShortDelayMs until they are all there or <paramref name="timeoutMs"/> has passed.
        /// Returns what arrived (possibly nothing).
        /// </summary>
        private byte[] ReadAnswer(int length, int firstDelayMs, int timeoutMs)
        {
            var answer = new List<byte>(length);
            var watch = Stopwatch.StartNew();

            Thread.Sleep(firstDelayMs);
            while (true)
            {
                var buffer = new byte[length - answer.Count];
                int count = _serialComm.Read(buffer);
                answer.AddRange(buffer.Take(count));

                if (answer.Count >= length || watch.ElapsedMilliseconds >= timeoutMs)
                {
                    return answer.ToArray();
                }
                Thread.Sleep(Device_eSM_Ex.ShortDelayMs);
            }
        }

        /// <summary>Discards what has arrived and not been asked for.</summary>
        private void Drain()
        {
            var buffer = new byte[1024];
            for (int i = 0; i < 64 && _serialComm.Read(buffer) > 0; i++)
            {
            }
        }

        #endregion

        #region Capture simulation

        /// <summary>
        /// Gives each line of a text file of strings sent by an eXM drive to AppendLogEntryCallBack,
        /// as a live capture would, off the calling thread. Returns a summary line.
        /// </summary>
        public Task<string> SimulateCaptureByReadingFromFile(string path)
        {
            return Task.Run(() =>
            {
                string fileName = Path.GetFileName(path);
                int count = 0;
                try
                {
                    using (var reader = new StreamReader(path))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null && !IsStopRequested)
                        {
                            if (line.Trim().Length == 0)
                            {
                                continue;
                            }
                            if (count > 0)
                            {
                                Thread.Sleep(CaptureLineDelayMs);
                            }
                            AppendLog(line);
                            count++;
                        }
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    string text = string.Format("Capture from {0}: read error after {1} lines: {2}", fileName, count, ex.Message);
                    MessageBoxErrorCallBack?.Invoke(text);
                    return text;
                }
                return string.Format("Capture from {0}: {1} lines", fileName, count);
            });
        }

        #endregion

        #region Log and progress

        private void AppendLog(string text)
        {
            AppendLogEntryCallBack?.Invoke(text);
        }

        private static string ProgressText(string fileName, int percent)
        {
            return string.Format("Programming {0}: {1} %", fileName, percent);
        }

        private void BeginProgressLine(string text)
        {
            _progressLine = text;
            AppendLog(text);
        }

        /// <summary>The caller replaces the text in its whole log, so each progress text appears once: a finished line gets a final text.</summary>
        private void ReplaceProgressLine(string text)
        {
            if (_progressLine == null || _progressLine == text)
            {
                return;
            }
            AppendLogEntryToReplaceCallBack?.Invoke(_progressLine, text);
            OnPropertyChangedCallBack?.Invoke("Log");
            _progressLine = text;
        }

        private void EndProgressLine(string text)
        {
            ReplaceProgressLine(text);
            _progressLine = null;
        }

        private void Progress(int percent, ref int lastPercent)
        {
            if (percent != lastPercent)
            {
                lastPercent = percent;
                ProgramUploadProgressCallBlack?.Invoke(percent);
            }
        }

        private static Tuple<eDevice_eXM_ReturnCode, string> Result(eDevice_eXM_ReturnCode code, string text)
        {
            return new Tuple<eDevice_eXM_ReturnCode, string>(code, text);
        }

        #endregion

        #region Dispose

        /// <summary>Stops a running upload or capture and closes the serial port if open.</summary>
        public void Dispose()
        {
            _stopFirmwareUpload = true;
            if (_serialComm.IsOpen)
            {
                _serialComm.Close();
            }
        }

        #endregion

        #region Nested types

        /// <summary>
        /// One file to upload: the 4 KiB blocks from StartAddress to EndAddress, and the 256-byte pages
        /// of that range that hold something else than FFh (an all-FFh page is left erased).
        /// </summary>
        private class FirmwareImage
        {
            public FirmwareImage(string name, HexFile hex)
            {
                Name = name;
                Hex = hex;

                int start = (int)hex.StartAddress;
                int end = (int)hex.EndAddress;

                Blocks = new List<int>();
                for (int block = start & ~(BlockSize - 1); block <= end; block += BlockSize)
                {
                    Blocks.Add(block);
                }

                Pages = new List<int>();
                for (int page = start & ~(PageSize - 1); page <= end; page += PageSize)
                {
                    if (!IsBlank(hex.RawImage, page))
                    {
                        Pages.Add(page);
                    }
                }
            }

            public string Name { get; }
            public HexFile Hex { get; }
            public List<int> Blocks { get; }
            public List<int> Pages { get; }

            private static bool IsBlank(byte[] image, int page)
            {
                for (int i = page; i < page + PageSize; i++)
                {
                    if (image[i] != 0xFF)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>A failure (or a stop) of the upload with its return code.</summary>
        private class UploadException : Exception
        {
            public UploadException(eDevice_eXM_ReturnCode code, string message) : base(message)
            {
                Code = code;
            }

            public eDevice_eXM_ReturnCode Code { get; }
        }

        #endregion
    }
}
