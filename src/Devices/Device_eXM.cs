/*
 * Uploads firmware files into a drive in a fixed order of steps. CopyBinFiles must run first: it
 * refills the working folder and remembers the file list that UploadFirmware later parses into
 * block and page lists. The upload then runs on a pool thread. A Modbus message on the program's
 * line settings switches the drive, and the port is reopened at the bootloader settings. The
 * version and ID are checked, each file's blocks are erased and its non-blank pages programmed,
 * and the bootloader is left. Failures end the upload with a code and text in the returned tuple,
 * and the stop flags, set from other threads, are polled between steps.
 */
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
    /// Firmware upload into an eXM drive: the conf files (Intel HEX) are copied into a working folder,
    /// the drive is switched to its bootloader over Modbus, the 4 KiB blocks of each file are erased
    /// and its 256-byte pages programmed. The callbacks may be raised from a worker thread.
    /// </summary>
    public class Device_eXM : IDisposable
    {
        #region Return codes

        /// <summary>
        /// Result codes carried in the first item of each tuple returned here; OK is 0 and the
        /// others follow as 1, 2 and 3.
        /// </summary>
        public enum eDevice_eXM_ReturnCode
        {
            eDevice_eXM_ReturnCode_OK = 0,
            /// <summary>
            /// Returned only by CopyBinFiles, when an IOException or UnauthorizedAccessException
            /// stops the folder refresh.
            /// </summary>
            eDevice_eXM_ReturnCode_BIN_FILES_CANT_REPLACE,
            eDevice_eXM_ReturnCode_UPLOAD_ERROR,
            /// <summary>
            /// Returned when a stop flag was seen; unlike the other failures it raises no message
            /// box.
            /// </summary>
            eDevice_eXM_ReturnCode_STOPPED
        }

        #endregion

        #region Constants

        /// <summary>
        /// Address space given to HexFile.Parse, 0x100000 bytes (1 MiB); page addresses are used
        /// directly as offsets into the parsed RawImage.
        /// </summary>
        private const uint MemorySize = 0x100000;
        /// <summary>
        /// Erase unit of 4096 bytes; every block address in FirmwareImage is a multiple of it.
        /// </summary>
        private const int BlockSize = 0x1000;
        /// <summary>
        /// Program unit of 256 bytes; each ProgramPage call sends exactly one such page.
        /// </summary>
        private const int PageSize = 0x100;

        /// <summary>
        /// Bit 7 of the first status byte (SRD); WaitReady polls until it is set.
        /// </summary>
        private const byte SrdReadyBit = 0x80;
        private const int VersionAnswerLength = 8;
        private const int StatusAnswerLength = 2;
        private const byte ExitAcknowledge = 0x06;

        /// <summary>
        /// Timeouts in milliseconds count from the start of the read, so they include the first
        /// delay: a 1000 ms timeout after a 120 ms first delay leaves about 880 ms of polling.
        /// </summary>
        private const int ModbusAnswerTimeoutMs = 1000;
        /// <summary>
        /// Wait after reopening the port at the bootloader settings, before the first bootloader
        /// message.
        /// </summary>
        private const int BootloaderStartDelayMs = 500;
        private const int AnswerTimeoutMs = 1000;
        private const int EraseTimeoutMs = 5000;
        private const int ProgramTimeoutMs = 1000;

        #endregion

        #region Members

        /// <summary>
        /// Line settings kept as strings and passed as they are to SerialComm.Open.
        /// </summary>
        private readonly string _portCom;
        private readonly string _baudRate;
        private readonly string _dataBits;
        private readonly string _parity;
        private readonly string _stopBits;
        private readonly string _slaveAddress;
        /// <summary>
        /// Working folder, emptied and refilled by CopyBinFiles and read back by LoadImages.
        /// </summary>
        private readonly string _binFolder;
        private readonly bool _forceUpdate;

        /// <summary>
        /// One port object serves both the Modbus line and the bootloader line; it is closed and
        /// reopened with other settings between the two.
        /// </summary>
        private readonly SerialComm _serialComm = new SerialComm();

        /// <summary>Conf files copied by CopyBinFiles, in upload order.</summary>
        private List<string> _binFiles;

        /// <summary>Text of the log line that shows the progress of the file being programmed.</summary>
        private string _progressLine;

        /// <summary>
        /// Volatile because the setters run on the UI thread while Upload reads the flags on a pool
        /// thread.
        /// </summary>
        private volatile bool _formIsClosing;
        private volatile bool _stopFirmwareUpload;

        #endregion

        #region Callbacks

        public event Action<string> MessageBoxErrorCallBack;
        public event Action<string> AppendLogEntryCallBack;
        /// <summary>
        /// Receives the old and the new text of the progress line.
        /// </summary>
        public event Action<string, string> AppendLogEntryToReplaceCallBack;
        /// <summary>
        /// Receives the overall percent, 0 to 100, only when it changes.
        /// </summary>
        public event Action<int> ProgramUploadProgressCallBack;
        public event Action<string> OnPropertyChangedCallBack;

        #endregion

        #region Init

        /// <summary>The Modbus line uses the baud rate given and the line settings of the program.</summary>
        public Device_eXM(string portCom, string baudRate, string slaveAddress, string binFolder, bool forceUpdate)
        {
            _portCom = portCom;
            _baudRate = baudRate;
            _slaveAddress = slaveAddress;
            _binFolder = binFolder;
            _forceUpdate = forceUpdate;

            // Data bits, parity and stop bits are read once here, so later changes to the settings
            // do not reach this instance.
            _dataBits = SettingsService.Instance.DataBits;
            _parity = SettingsService.Instance.Parity;
            _stopBits = SettingsService.Instance.StopBits;
        }

        /// <summary>No line: for SimulateCaptureByReadingFromFile only.</summary>
        public Device_eXM()
        {
        }

        #endregion

        #region Properties

        /// <summary>Set when the main window closes: a running upload or capture ends.</summary>
        public bool FormIsClosing
        {
            set { _formIsClosing = value; }
        }

        /// <summary>Set by the Stop button: a running upload ends with STOPPED.</summary>
        public bool StopFirmwareUpload
        {
            set { _stopFirmwareUpload = value; }
        }

        /// <summary>
        /// Either flag stops an upload at its next ThrowIfStopped and ends a capture simulation
        /// before its next line.
        /// </summary>
        private bool IsStopRequested => _stopFirmwareUpload || _formIsClosing;

        #endregion

        #region Bin files

        /// <summary>Empties the working folder and copies the conf files into it.</summary>
        public Tuple<eDevice_eXM_ReturnCode, string> CopyBinFiles(string sourceFolder, List<string> confFiles)
        {
            // Tracks the path being handled so the error text names the item that failed; it is
            // the folder itself until the first file.
            string current = _binFolder;
            try
            {
                Directory.CreateDirectory(_binFolder);

                // Every file in the folder is removed, not only earlier conf files.
                foreach (var file in Directory.GetFiles(_binFolder))
                {
                    current = file;
                    // Clears attributes such as read-only so File.Delete can remove the file.
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }

                foreach (var name in confFiles)
                {
                    current = Path.Combine(_binFolder, name);
                    // Overwrites a file of the same name; each name is relative to both folders.
                    File.Copy(Path.Combine(sourceFolder, name), current, true);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                string text = "Cannot replace " + current + ": " + ex.Message;
                AppendLog(text);
                return Result(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_BIN_FILES_CANT_REPLACE, text);
            }

            // Recorded only after every copy succeeded, so a failed refresh leaves the earlier
            // list in place even though the folder may already be emptied.
            _binFiles = confFiles;

            string copied = string.Format("{0} firmware file(s) ready in {1}: {2}", confFiles.Count, _binFolder, string.Join(", ", confFiles));
            AppendLog(copied);
            return Result(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_OK, copied);
        }

        #endregion

        #region Firmware upload

        /// <summary>Writes the copied files into the drive, off the calling thread.</summary>
        public Task<Tuple<eDevice_eXM_ReturnCode, string>> UploadFirmware()
        {
            // Returns at once; the tuple arrives when Upload ends, and the callbacks raised during
            // it come from the pool thread.
            return Task.Run(() => Upload());
        }

        private Tuple<eDevice_eXM_ReturnCode, string> Upload()
        {
            // Counters for the overall percent and for the stop message.
            int pagesDone = 0;
            int totalPages = 0;
            // Starts at -1 so that the first Progress(0) call always reports.
            int lastPercent = -1;

            try
            {
                // Clears a progress line left from an earlier run, so ReplaceProgressLine does
                // nothing until BeginProgressLine.
                _progressLine = null;
                Progress(0, ref lastPercent);

                List<FirmwareImage> images = LoadImages();
                // Total of non-blank pages over all files, the denominator of the overall percent.
                totalPages = images.Sum(x => x.Pages.Count);

                ThrowIfStopped(pagesDone, totalPages);

                // Convert.ToByte throws on an address that is not a number or lies outside 0 to
                // 255, e.g. "300"; the general catch turns that into UPLOAD_ERROR.
                SwitchToBootloader(Convert.ToByte(_slaveAddress));

                ThrowIfStopped(pagesDone, totalPages);

                // SwitchToBootloader closed the Modbus line; the same port is reopened with the
                // bootloader's own line settings.
                OpenLine(Bootloader.SERIAL_BAUD_RATE, Bootloader.SERIAL_DATA_BITS, Bootloader.SERIAL_PARITY, Bootloader.SERIAL_STOP_BIT);
                Thread.Sleep(BootloaderStartDelayMs);

                // The version read and the ID check come before any erase or program message.
                ReadVersion();
                CheckId();

                // A block shared by two files is erased only once, before the first of them is programmed.
                var erasedBlocks = new HashSet<int>();

                foreach (var image in images)
                {
                    ThrowIfStopped(pagesDone, totalPages);
                    // Erases before programming, skipping blocks already erased for an earlier
                    // file.
                    EraseBlocks(image, erasedBlocks, pagesDone, totalPages);

                    BeginProgressLine(ProgressText(image.Name, 0));
                    for (int i = 0; i < image.Pages.Count; i++)
                    {
                        ThrowIfStopped(pagesDone, totalPages);

                        ProgramPage(image, image.Pages[i]);

                        pagesDone++;
                        // Per-file percent, e.g. 3 pages give 33, 66 and 100; the log line changes
                        // only when this text changes.
                        ReplaceProgressLine(ProgressText(image.Name, (i + 1) * 100 / image.Pages.Count));
                        // Overall percent in integer steps: 37 of 120 pages gives 30. totalPages
                        // is at least 1 here, since this loop runs only for a page.
                        Progress(pagesDone * 100 / totalPages, ref lastPercent);
                    }
                    // Replaces the last percent text with a summary and closes the line, so later
                    // replaces do nothing.
                    EndProgressLine(string.Format("Programming {0}: {1} pages written", image.Name, image.Pages.Count));
                }

                // Exit runs only after all files are written; a stop or an error skips it.
                ExitBootloader();
                _serialComm.Close();

                // Reports 100 even when no page had to be programmed.
                Progress(100, ref lastPercent);

                return Result(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_OK,
                    string.Format("Firmware upload completed: {0} pages in {1} file(s).", pagesDone, images.Count));
            }
            catch (UploadException ex)
            {
                // Stops and bootloader failures keep their own code and text.
                return EndWithError(ex.Code, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other exception, such as a failed conversion of the slave address, is
                // reported as UPLOAD_ERROR with the port name.
                return EndWithError(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR,
                    string.Format("Firmware upload error on {0}: {1}", _portCom, ex.Message));
            }
            finally
            {
                // Closes the port on every path, a successful return included.
                _serialComm.Close();
            }
        }

        /// <summary>Closes the line; a failure (not a stop) is shown in a message box.</summary>
        private Tuple<eDevice_eXM_ReturnCode, string> EndWithError(eDevice_eXM_ReturnCode code, string text)
        {
            _serialComm.Close();

            if (code != eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_STOPPED)
            {
                MessageBoxErrorCallBack?.Invoke(text);
            }
            return Result(code, text);
        }

        private List<FirmwareImage> LoadImages()
        {
            var images = new List<FirmwareImage>();
            // Requires CopyBinFiles to have succeeded; with _binFiles still null the foreach
            // throws, and the general catch in Upload returns UPLOAD_ERROR.
            foreach (var name in _binFiles)
            {
                HexFile hex;
                try
                {
                    // Every file is parsed before the drive is touched, so a bad file ends the
                    // upload while the drive is still in its normal mode.
                    hex = HexFile.Parse(Path.Combine(_binFolder, name), MemorySize);
                }
                catch (Exception ex)
                {
                    // Prefixes the file name so the message says which file failed to parse.
                    throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR, name + ": " + ex.Message);
                }

                images.Add(new FirmwareImage(name, hex));
            }
            return images;
        }

        /// <summary>
        /// Modbus switch on the program's line settings; the drive echoes the message and restarts
        /// into its bootloader. No (or a wrong) echo is an error, unless force update.
        /// </summary>
        private void SwitchToBootloader(byte slave)
        {
            // Opens with the line settings given at construction; OpenLine throws when the port
            // cannot be opened.
            OpenLine(_baudRate, _dataBits, _parity, _stopBits);
            AppendLog(string.Format("Switching the drive (slave {0}) to its bootloader on {1}...", slave, _portCom));

            byte[] message = Modbus.SwitchToBootloaderMessage(slave);
            // Discards leftover bytes so they cannot be taken for the echo.
            Drain();
            _serialComm.Write(message);

            // Waits for as many bytes as were sent; a shorter read yields a partial array that
            // fails the comparison.
            byte[] echo = ReadAnswer(message.Length, Device_eSM_Ex.LongDelayMs, ModbusAnswerTimeoutMs);
            // The echo must match byte for byte, length included.
            if (!echo.SequenceEqual(message))
            {
                string text = echo.Length == 0
                    ? string.Format("No answer from the drive (slave {0}) on {1} at {2} baud.", slave, _portCom, _baudRate)
                    : string.Format("Unexpected answer from the drive (slave {0}) on {1}: {2}.", slave, _portCom, BitConverter.ToString(echo));

                // With force update, a missing or wrong echo is only logged and the upload goes on
                // to the bootloader steps.
                if (!_forceUpdate)
                {
                    throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR, text);
                }
                AppendLog(text + " Force update: going on with the bootloader.");
            }

            // Closed here so Upload can reopen the port at the bootloader settings.
            _serialComm.Close();
        }

        private void OpenLine(string baudRate, string dataBits, string parity, string stopBits)
        {
            // Open reports failure through its return value; the localized text is filled with the
            // port name.
            if (!_serialComm.Open(_portCom, baudRate, dataBits, parity, stopBits))
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR,
                    string.Format(Locale.Translations["mvSerialPortOpenError"], _portCom));
            }
        }

        private void ReadVersion()
        {
            // Clears bytes left on the line so they are not read as part of the version answer.
            Drain();
            _serialComm.Write(Bootloader.VersionInformationMessage());

            byte[] answer = ReadAnswer(VersionAnswerLength, Device_eSM_Ex.LongDelayMs, AnswerTimeoutMs);
            // Fewer than 8 bytes within the timeout counts as no bootloader on the line.
            if (answer.Length < VersionAnswerLength)
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR,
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
            // The state of the last attempt is the one logged or put into the error text.
            if (!IsIdAccepted(state))
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR,
                    string.Format("The drive bootloader refused the ID check (state {0}).", state));
            }
            AppendLog("ID check: " + state);
        }

        private eBootloaderIdCheckStatus SendIdCheck(byte[] message)
        {
            // Any bytes that the ID check returns are discarded by the Drain inside ReadStatus.
            _serialComm.Write(message);
            Thread.Sleep(Device_eSM_Ex.ShortDelayMs);
            byte[] status = ReadStatus(Device_eSM_Ex.LongDelayMs);
            // The second status byte (SRD1) carries the ID check state; ReadStatus guarantees two
            // bytes.
            return Bootloader.IdCheckRegStatus(status[1]);
        }

        private static bool IsIdAccepted(eBootloaderIdCheckStatus state)
        {
            // Only BLANK or VERIFIED lets the upload go on.
            return state == eBootloaderIdCheckStatus.BLANK || state == eBootloaderIdCheckStatus.VERIFIED;
        }

        /// <summary>Erases the 4 KiB blocks of the image not erased yet in this session.</summary>
        private void EraseBlocks(FirmwareImage image, HashSet<int> erasedBlocks, int pagesDone, int totalPages)
        {
            // Keeps the image's ascending block order and skips blocks already in erasedBlocks.
            var blocks = image.Blocks.Where(x => !erasedBlocks.Contains(x)).ToList();
            // All blocks were erased earlier, so nothing is logged or sent.
            if (blocks.Count == 0)
            {
                return;
            }

            // The logged range runs from the first block to the end of the last, e.g. blocks
            // 0x1000 and 0x2000 give 0x001000 to 0x002FFF.
            AppendLog(string.Format("Erasing {0}: {1} block(s) of 4 KiB from 0x{2:X6} to 0x{3:X6}",
                image.Name, blocks.Count, blocks.First(), blocks.Last() + BlockSize - 1));

            foreach (var block in blocks)
            {
                ThrowIfStopped(pagesDone, totalPages);

                // The status register is cleared before every erase, and WaitReady then polls the
                // status of this erase.
                _serialComm.Write(Bootloader.ClearStatusRegisterMessage());
                _serialComm.Write(Bootloader.BlockEraseMessage(block));

                // Long first delay, then polling for the ready bit for up to 5000 ms in total.
                byte[] status = WaitReady(Device_eSM_Ex.LongDelayMs, EraseTimeoutMs, string.Format("the erase of block 0x{0:X6}", block));
                if (Bootloader.EraseStatusRegStatus(status[0]) == eBootloaderEraseStatus.ERROR)
                {
                    throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR,
                        string.Format("Erase error at block 0x{0:X6} ({1}).", block, image.Name));
                }
                // Added only after a successful erase, so a block that failed is never marked as
                // erased.
                erasedBlocks.Add(block);
            }
        }

        private void ProgramPage(FirmwareImage image, int page)
        {
            var data = new byte[PageSize];
            // The page address doubles as the offset into RawImage; a full 256 bytes are always
            // sent.
            Buffer.BlockCopy(image.Hex.RawImage, page, data, 0, PageSize);

            _serialComm.Write(Bootloader.ClearStatusRegisterMessage());
            _serialComm.Write(Bootloader.PageProgramMessage(page, data));

            // Medium first delay, then polling for the ready bit for up to ProgramTimeoutMs in
            // total.
            byte[] status = WaitReady(Device_eSM_Ex.MediumDelayMs, ProgramTimeoutMs, string.Format("the program of page 0x{0:X6}", page));
            // Checked on the first status byte (SRD) once it reports ready.
            if (Bootloader.ProgramStatusRegStatus(status[0]) == eBootloaderProgramStatus.ERROR)
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR,
                    string.Format("Program error at page 0x{0:X6} ({1}).", page, image.Name));
            }
        }

        /// <summary>Exit message; a missing acknowledge is only logged, the flash being written.</summary>
        private void ExitBootloader()
        {
            Drain();
            _serialComm.Write(Bootloader.BootloaderExitMessage());

            // Only one byte is awaited; anything other than ExitAcknowledge, or nothing at all, is
            // logged as no acknowledge, and the upload still returns OK.
            byte[] answer = ReadAnswer(1, Device_eSM_Ex.LongDelayMs, AnswerTimeoutMs);
            AppendLog(answer.Length == 1 && answer[0] == ExitAcknowledge
                ? "Bootloader exit: the drive restarts."
                : "Bootloader exit: no acknowledge from the drive.");
        }

        /// <summary>
        /// Called between steps; pagesDone and totalPages serve only the message.
        /// </summary>
        private void ThrowIfStopped(int pagesDone, int totalPages)
        {
            if (!IsStopRequested)
            {
                return;
            }
            // When both flags are set, the closing reason is reported.
            string reason = _formIsClosing ? "the program is closing" : "stopped by the user";
            throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_STOPPED,
                string.Format("Firmware upload stopped ({0}): {1} of {2} pages written.", reason, pagesDone, totalPages));
        }

        #endregion

        #region Bootloader exchanges

        /// <summary>Read status register: SRD, SRD1.</summary>
        private byte[] ReadStatus(int firstDelayMs)
        {
            // Drain clears older bytes so the two bytes read are the answer to this request.
            Drain();
            _serialComm.Write(Bootloader.ReadStatusRegisterMessage());

            byte[] answer = ReadAnswer(StatusAnswerLength, firstDelayMs, AnswerTimeoutMs);
            // A short answer throws here, so callers may index status[0] and status[1] freely.
            if (answer.Length < StatusAnswerLength)
            {
                throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR,
                    string.Format("No answer from the drive bootloader on {0} (read status).", _portCom));
            }
            return answer;
        }

        /// <summary>Reads the status until SRD tells ready.</summary>
        private byte[] WaitReady(int firstDelayMs, int timeoutMs, string operation)
        {
            // The watch starts before the first read, so the timeout covers the first delay and
            // every poll.
            var watch = Stopwatch.StartNew();
            byte[] status = ReadStatus(firstDelayMs);
            // Busy while bit 7 of SRD is clear; a ready status returns at once, even one read
            // after the timeout has passed.
            while ((status[0] & SrdReadyBit) == 0)
            {
                if (watch.ElapsedMilliseconds > timeoutMs)
                {
                    throw new UploadException(eDevice_eXM_ReturnCode.eDevice_eXM_ReturnCode_UPLOAD_ERROR,
                        "The drive bootloader stayed busy after " + operation + ".");
                }
                // Later polls wait only the short delay before reading.
                status = ReadStatus(Device_eSM_Ex.ShortDelayMs);
            }
            return status;
        }

        /// <summary>Reads up to length bytes until they are all there or the time is over; returns what arrived.</summary>
        private byte[] ReadAnswer(int length, int firstDelayMs, int timeoutMs)
        {
            var answer = new List<byte>(length);
            var watch = Stopwatch.StartNew();

            Thread.Sleep(firstDelayMs);
            while (true)
            {
                // The buffer is sized to the bytes still missing, so the reads never collect more
                // than length bytes in total.
                var buffer = new byte[length - answer.Count];
                int count = _serialComm.Read(buffer);
                // Only the first count bytes of the buffer are kept.
                answer.AddRange(buffer.Take(count));

                // Returns on a full answer or once the timeout has passed; callers check the
                // length of what came back.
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
            // Up to 64 reads of 1024 bytes, stopping at the first empty read, so at most 64 KiB
            // are discarded per call.
            for (int i = 0; i < 64 && _serialComm.Read(buffer) > 0; i++)
            {
            }
        }

        #endregion

        #region Capture simulation

        /// <summary>Gives each line of a capture file to AppendLogEntryCallBack, off the calling thread.</summary>
        public Task<string> SimulateCaptureByReadingFromFile(string path)
        {
            return Task.Run(() =>
            {
                string fileName = Path.GetFileName(path);
                int count = 0;
                try
                {
                    // Lines are read one at a time, so a stop takes effect between two lines.
                    foreach (string line in File.ReadLines(path))
                    {
                        // A stop ends the read quietly; the result counts the lines given so far.
                        if (IsStopRequested)
                        {
                            break;
                        }
                        AppendLog(line);
                        count++;
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Read errors are shown in a message box and returned as text; any other
                    // exception faults the returned task.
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
            // Remembers the text so ReplaceProgressLine can name the line to change.
            _progressLine = text;
            AppendLog(text);
        }

        /// <summary>The caller replaces the text in its whole log, so each progress text appears once.</summary>
        private void ReplaceProgressLine(string text)
        {
            // With no open progress line, or the same text, nothing is replaced, which keeps
            // repeated percents off the UI.
            if (_progressLine == null || _progressLine == text)
            {
                return;
            }
            AppendLogEntryToReplaceCallBack?.Invoke(_progressLine, text);
            // Raises a change of Log after the replace.
            OnPropertyChangedCallBack?.Invoke("Log");
            _progressLine = text;
        }

        private void EndProgressLine(string text)
        {
            ReplaceProgressLine(text);
            // Closes the line: later ReplaceProgressLine calls do nothing until the next
            // BeginProgressLine.
            _progressLine = null;
        }

        private void Progress(int percent, ref int lastPercent)
        {
            // Reports only changes, so many pages within one percent raise a single callback.
            if (percent != lastPercent)
            {
                lastPercent = percent;
                ProgramUploadProgressCallBack?.Invoke(percent);
            }
        }

        private static Tuple<eDevice_eXM_ReturnCode, string> Result(eDevice_eXM_ReturnCode code, string text)
        {
            return new Tuple<eDevice_eXM_ReturnCode, string>(code, text);
        }

        #endregion

        #region Dispose

        /// <summary>Stops a running upload or capture and closes the serial port.</summary>
        public void Dispose()
        {
            // Setting the flag makes a running upload end with STOPPED at its next ThrowIfStopped.
            _stopFirmwareUpload = true;
            _serialComm.Close();
        }

        #endregion

        #region Nested types

        /// <summary>
        /// One file to upload: the 4 KiB blocks from StartAddress to EndAddress, and the 256-byte pages
        /// of that range that hold something else than FFh.
        /// </summary>
        private class FirmwareImage
        {
            public FirmwareImage(string name, HexFile hex)
            {
                Name = name;
                Hex = hex;

                // Addresses from HexFile are cast to int; start and end are both inclusive.
                int start = (int)hex.StartAddress;
                int end = (int)hex.EndAddress;

                Blocks = new List<int>();
                // Rounds the start down to a 4 KiB boundary: start 0x1234 and end 0x2100 give
                // blocks 0x1000 and 0x2000.
                for (int block = start & ~(BlockSize - 1); block <= end; block += BlockSize)
                {
                    Blocks.Add(block);
                }

                Pages = new List<int>();
                // Same rounding for pages: from 0x1200 up to 0x2100, every page whose start is at
                // most end.
                for (int page = start & ~(PageSize - 1); page <= end; page += PageSize)
                {
                    // All-FFh pages are never programmed, though the erase still covers their
                    // blocks.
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
            /// <summary>
            /// The code travels with the message so Upload's catch can return both unchanged.
            /// </summary>
            public UploadException(eDevice_eXM_ReturnCode code, string message) : base(message)
            {
                Code = code;
            }

            public eDevice_eXM_ReturnCode Code { get; }
        }

        #endregion
    }
}
