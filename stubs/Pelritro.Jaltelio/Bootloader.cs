// Stand-in for the maker's Pelritro.Jaltelio.Protocols library (not available here): messages of the
// Renesas R8C/M16C standard serial I/O flash bootloader and decoding of its status registers (SRD, SRD1).
using System;
using System.Text;

namespace Pelritro.Jaltelio.Protocols
{
    /// <summary>ID check state, SRD1 bits 3..2.</summary>
    public enum eBootloaderIdCheckStatus { NOT_VERIFIED, MISMATCH, BLANK, VERIFIED }

    /// <summary>Block erase result, SRD bit 5.</summary>
    public enum eBootloaderEraseStatus { OK, ERROR }

    /// <summary>Page program result, SRD bit 4.</summary>
    public enum eBootloaderProgramStatus { OK, ERROR }

    /// <summary>Standard serial I/O bootloader commands.</summary>
    public static class Bootloader
    {
        /// <summary>Line settings of the bootloader (strings, as given to SerialComm.Open).</summary>
        public const string SERIAL_BAUD_RATE = "115200";
        public const string SERIAL_DATA_BITS = "8";
        public const string SERIAL_PARITY = "None";
        public const string SERIAL_STOP_BIT = "1";

        /// <summary>First byte of the exit message, followed by the ASCII text "EXIT"; the bootloader answers 06h.</summary>
        public const byte BOOTLOADER_EXIT_COMMAND = 0xFC;

        private const byte VERSION_INFORMATION = 0xFB;
        private const byte ID_CHECK = 0xF5;
        private const byte READ_STATUS_REGISTER = 0x70;
        private const byte CLEAR_STATUS_REGISTER = 0x50;
        private const byte BLOCK_ERASE = 0x20;
        private const byte BLOCK_ERASE_CONFIRM = 0xD0;
        private const byte PAGE_PROGRAM = 0x41;
        private const int ID_ADDRESS = 0x0FFFDF;
        private const int ID_LENGTH = 7;
        private const int PAGE_SIZE = 256;
        private const int VERSION_LENGTH = 8;

        /// <summary>Version information: FBh (answer: 8 ASCII bytes).</summary>
        public static byte[] VersionInformationMessage() => new[] { VERSION_INFORMATION };

        /// <summary>Text of the 8-byte version answer (stops at the first NUL).</summary>
        public static string VersionInformationToString(byte[] answer)
        {
            int length = Math.Min(VERSION_LENGTH, answer.Length);
            int nul = Array.IndexOf(answer, (byte)0, 0, length);
            return Encoding.ASCII.GetString(answer, 0, nul < 0 ? length : nul);
        }

        /// <summary>ID check with ID1..ID7 = 00h.</summary>
        public static byte[] IdCheckMessage() => IdCheck(0x00);

        /// <summary>ID check with ID1..ID7 = FFh.</summary>
        public static byte[] IdCheckMessageWithFF() => IdCheck(0xFF);

        /// <summary>Read status register: 70h (answer: SRD, SRD1).</summary>
        public static byte[] ReadStatusRegisterMessage() => new[] { READ_STATUS_REGISTER };

        /// <summary>Clear status register: 50h.</summary>
        public static byte[] ClearStatusRegisterMessage() => new[] { CLEAR_STATUS_REGISTER };

        /// <summary>Block erase of the block holding <paramref name="address"/>: 20h, middle, high, D0h.</summary>
        public static byte[] BlockEraseMessage(int address)
        {
            byte[] mh = ConvertSRecordAddressToMiddleHighAddress(address);
            return new[] { BLOCK_ERASE, mh[0], mh[1], BLOCK_ERASE_CONFIRM };
        }

        /// <summary>Page program of the 256 bytes of <paramref name="page256"/> at the page of <paramref name="address"/>: 41h, middle, high, data.</summary>
        public static byte[] PageProgramMessage(int address, byte[] page256)
        {
            byte[] mh = ConvertSRecordAddressToMiddleHighAddress(address);
            var message = new byte[3 + PAGE_SIZE];
            message[0] = PAGE_PROGRAM;
            message[1] = mh[0];
            message[2] = mh[1];
            Buffer.BlockCopy(page256, 0, message, 3, PAGE_SIZE);
            return message;
        }

        /// <summary>Address bits 15..8 (middle) and 23..16 (high).</summary>
        public static byte[] ConvertSRecordAddressToMiddleHighAddress(int address) => new[] { (byte)(address >> 8), (byte)(address >> 16) };

        /// <summary>Bootloader exit: FCh, 'E', 'X', 'I', 'T'.</summary>
        public static byte[] BootloaderExitMessage() => new[] { BOOTLOADER_EXIT_COMMAND, (byte)'E', (byte)'X', (byte)'I', (byte)'T' };

        /// <summary>ID check state from SRD1 bits 3..2.</summary>
        public static eBootloaderIdCheckStatus IdCheckRegStatus(byte srd1) => (eBootloaderIdCheckStatus)((srd1 >> 2) & 0x03);

        /// <summary>Erase status from SRD bit 5.</summary>
        public static eBootloaderEraseStatus EraseStatusRegStatus(byte srd) => (srd & 0x20) != 0 ? eBootloaderEraseStatus.ERROR : eBootloaderEraseStatus.OK;

        /// <summary>Program status from SRD bit 4.</summary>
        public static eBootloaderProgramStatus ProgramStatusRegStatus(byte srd) => (srd & 0x10) != 0 ? eBootloaderProgramStatus.ERROR : eBootloaderProgramStatus.OK;

        private static byte[] IdCheck(byte id)
        {
            var message = new byte[5 + ID_LENGTH];
            message[0] = ID_CHECK;
            message[1] = ID_ADDRESS & 0xFF;
            message[2] = (ID_ADDRESS >> 8) & 0xFF;
            message[3] = (ID_ADDRESS >> 16) & 0xFF;
            message[4] = ID_LENGTH;
            for (int i = 0; i < ID_LENGTH; i++)
                message[5 + i] = id;
            return message;
        }
    }
}
