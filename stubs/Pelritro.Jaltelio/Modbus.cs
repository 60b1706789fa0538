// Stand-in for the maker's Pelritro.Jaltelio.Protocols library (not available here): Modbus RTU frames
// (CRC-16/MODBUS, low byte first) used to switch the drive to its bootloader and to read its hardware code.
using System;

namespace Pelritro.Jaltelio.Protocols
{
    /// <summary>Modbus RTU messages exchanged with the drive.</summary>
    public static class Modbus
    {
        /// <summary>Holding register that, written with <see cref="SWITCH_TO_BOOTLOADER_VALUE"/>, starts the bootloader.</summary>
        public const ushort SWITCH_TO_BOOTLOADER_REGISTER = 0x1F00;
        /// <summary>Value written to <see cref="SWITCH_TO_BOOTLOADER_REGISTER"/>.</summary>
        public const ushort SWITCH_TO_BOOTLOADER_VALUE = 0xB007;
        /// <summary>Holding register holding the drive's hardware verification code (0 = compatible).</summary>
        public const ushort HW_VERIFICATION_REGISTER = 0x1F01;

        private const byte READ_HOLDING_REGISTERS = 0x03;
        private const byte WRITE_SINGLE_REGISTER = 0x06;

        /// <summary>Write single register: SWITCH_TO_BOOTLOADER_VALUE into SWITCH_TO_BOOTLOADER_REGISTER.</summary>
        public static byte[] SwitchToBootloaderMessage(byte slave)
        {
            return Frame(slave, WRITE_SINGLE_REGISTER, SWITCH_TO_BOOTLOADER_REGISTER, SWITCH_TO_BOOTLOADER_VALUE);
        }

        /// <summary>Read holding registers: one register at HW_VERIFICATION_REGISTER.</summary>
        public static byte[] CheckDriveHwVerificationMessage(byte slave)
        {
            return Frame(slave, READ_HOLDING_REGISTERS, HW_VERIFICATION_REGISTER, 1);
        }

        /// <summary>
        /// Decodes the answer [slave, 03h, 02h, codeHi, codeLo, crcLo, crcHi] to the hardware code.
        /// Throws InvalidOperationException on a short frame, a wrong function or byte count, or a bad CRC.
        /// </summary>
        public static short DecodeCheckDriveVerificationResponse(byte[] answer)
        {
            if (answer == null || answer.Length < 7)
                throw new InvalidOperationException("Modbus answer too short.");
            if (answer[1] != READ_HOLDING_REGISTERS || answer[2] != 2)
                throw new InvalidOperationException(string.Format("Unexpected Modbus answer (function 0x{0:X2}, byte count {1}).", answer[1], answer[2]));
            ushort crc = Crc16(answer, 5);
            if (answer[5] != (byte)crc || answer[6] != (byte)(crc >> 8))
                throw new InvalidOperationException("Modbus answer with a bad CRC.");
            return (short)(answer[3] << 8 | answer[4]);
        }

        private static byte[] Frame(byte slave, byte function, ushort register, ushort value)
        {
            var frame = new byte[] { slave, function, (byte)(register >> 8), (byte)register, (byte)(value >> 8), (byte)value, 0, 0 };
            ushort crc = Crc16(frame, 6);
            frame[6] = (byte)crc;
            frame[7] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>CRC-16/MODBUS (reflected polynomial 0xA001, initial value 0xFFFF) of the first <paramref name="count"/> bytes.</summary>
        internal static ushort Crc16(byte[] data, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
            }
            return crc;
        }
    }
}
