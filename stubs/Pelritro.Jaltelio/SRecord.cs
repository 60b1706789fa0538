// Stand-in for the maker's Pelritro.Jaltelio.Protocols library (not available here): a Motorola S-record
// (.mot) line reader that also decodes the flash layout carried in the S0 records.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Pelritro.Jaltelio.Protocols
{
    /// <summary>Kind of a flash section listed in an S0 record.</summary>
    public enum eSectionType { ERASE, IGNORE }

    /// <summary>A flash section: start address and size in bytes (multiples of 256).</summary>
    public class SectionMap
    {
        public int startAddr;
        public int size;
        public eSectionType type;
    }

    /// <summary>One decoded S-record line.</summary>
    public class SRecordStructure
    {
        /// <summary>The line as read (trimmed).</summary>
        public string sRecLine;
        /// <summary>Readable note: the S0 text, or what the record is.</summary>
        public string note;
        public int address;
        /// <summary>Data bytes (the first <see cref="dataLen"/> are used).</summary>
        public byte[] data;
        public int dataLen;
        /// <summary>Record type, 0..9 (S0..S9).</summary>
        public int type;
        public byte checksum;

        public SRecordStructure()
        {
            data = new byte[256];
        }
    }

    /// <summary>
    /// Reads S-records: S0 header, S1/S2/S3 data (2/3/4 address bytes), S5/S6 counts, S7/S8/S9 ends;
    /// checksum = ones' complement of the low byte of the sum of the count, address and data bytes.
    /// The flash layout is given by S0 records whose data is ASCII text, fields separated by single spaces,
    /// addresses and sizes as 6 upper-case hex digits:
    ///   S0 at address 0000:           "START 0E0000"          start address of the image
    ///   S0 at address 0001, 0002, ..: "ERASE 0E0000 001000"   section to erase then program (start, size)
    ///                                 "IGNORE 0F0000 001000"  section left as it is (start, size)
    /// Sizes are multiples of 256 and sections are 256-aligned.
    /// </summary>
    public class SRecord
    {
        private const int STATUS_OK = 0;
        private const int STATUS_BAD_START = 1;
        private const int STATUS_BAD_HEX = 2;
        private const int STATUS_BAD_LENGTH = 3;
        private const int STATUS_BAD_CHECKSUM = 4;
        private const int STATUS_UNKNOWN_TYPE = 5;

        private SRecordStructure _current;

        /// <summary>Result of the last Read: 0 when it succeeded or met the end of the stream.</summary>
        public int Status { get; private set; }

        /// <summary>Reads the next non-blank line; null at the end of the stream or on a bad line (then Status is non-zero).</summary>
        public SRecordStructure Read(StreamReader reader)
        {
            _current = null;
            Status = STATUS_OK;
            string line;
            do
            {
                line = reader.ReadLine();
                if (line == null)
                    return null;
                line = line.Trim();
            }
            while (line.Length == 0);

            var srs = new SRecordStructure();
            Status = Parse(line, srs);
            if (Status != STATUS_OK)
                return null;
            return _current = srs;
        }

        /// <summary>Text of a status code.</summary>
        public string StatusToString(int status)
        {
            switch (status)
            {
                case STATUS_OK: return "OK";
                case STATUS_BAD_START: return "bad start character (not 'S')";
                case STATUS_BAD_HEX: return "bad hex digit";
                case STATUS_BAD_LENGTH: return "bad record length";
                case STATUS_BAD_CHECKSUM: return "bad checksum";
                case STATUS_UNKNOWN_TYPE: return "unknown record type";
                default: return "unknown status " + status;
            }
        }

        /// <summary>A readable line for the last record read: line number, type, address, length, data (when asked) and note.</summary>
        public string Print(int lineNumber, bool withData)
        {
            if (_current == null)
                return string.Format("{0:D5} no record", lineNumber);
            var sb = new StringBuilder();
            sb.AppendFormat("{0:D5} S{1} address 0x{2} length {3:D3}", lineNumber, _current.type,
                _current.address.ToString("X" + 2 * AddressLength(_current.type)), _current.dataLen);
            if (withData && _current.dataLen > 0)
                sb.Append(" data ").Append(BitConverter.ToString(_current.data, 0, _current.dataLen).Replace("-", ""));
            sb.AppendFormat(" checksum 0x{0:X2}", _current.checksum);
            if (!string.IsNullOrEmpty(_current.note))
                sb.Append(" ; ").Append(_current.note);
            return sb.ToString();
        }

        /// <summary>The address of an S0 "START &lt;hex&gt;" line; 0 when the record is not such a line.</summary>
        public int GetStartAddress(SRecordStructure srs)
        {
            string[] words = HeaderWords(srs);
            return words != null && words.Length == 2 && words[0] == "START" && TryHex(words[1], out int address) ? address : 0;
        }

        /// <summary>Adds the section of an S0 "ERASE|IGNORE &lt;start&gt; &lt;size&gt;" line to <paramref name="map"/>; other records are ignored.</summary>
        public void GetSectionsMap(SRecordStructure srs, List<SectionMap> map)
        {
            string[] words = HeaderWords(srs);
            if (words == null || words.Length == 0 || (words[0] != "ERASE" && words[0] != "IGNORE"))
                return;
            if (words.Length != 3 || !TryHex(words[1], out int start) || !TryHex(words[2], out int size)
                || size <= 0 || (start & 0xFF) != 0 || (size & 0xFF) != 0)
            {
                throw new FormatException("Bad section record: \"" + string.Join(" ", words) + "\"");
            }
            map.Add(new SectionMap { startAddr = start, size = size, type = words[0] == "ERASE" ? eSectionType.ERASE : eSectionType.IGNORE });
        }

        private static int Parse(string line, SRecordStructure srs)
        {
            srs.sRecLine = line;
            if (line[0] != 'S')
                return STATUS_BAD_START;
            if (line.Length < 2 || line[1] < '0' || line[1] > '9' || line[1] == '4')
                return STATUS_UNKNOWN_TYPE;
            string hex = line.Substring(2);
            if (!hex.All(Uri.IsHexDigit))
                return STATUS_BAD_HEX;
            if (hex.Length < 2 || hex.Length % 2 != 0)
                return STATUS_BAD_LENGTH;

            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = byte.Parse(hex.Substring(2 * i, 2), NumberStyles.HexNumber);

            int type = line[1] - '0';
            int addressLength = AddressLength(type);
            int count = bytes[0];
            if (count != bytes.Length - 1 || count < addressLength + 1)
                return STATUS_BAD_LENGTH;

            int sum = 0;
            for (int i = 0; i < bytes.Length - 1; i++)
                sum += bytes[i];
            byte checksum = bytes[bytes.Length - 1];
            if ((byte)~sum != checksum)
                return STATUS_BAD_CHECKSUM;

            srs.type = type;
            srs.checksum = checksum;
            for (int i = 0; i < addressLength; i++)
                srs.address = srs.address << 8 | bytes[1 + i];
            srs.dataLen = count - addressLength - 1;
            Buffer.BlockCopy(bytes, 1 + addressLength, srs.data, 0, srs.dataLen);
            srs.note = Note(srs);
            return STATUS_OK;
        }

        private static string Note(SRecordStructure srs)
        {
            switch (srs.type)
            {
                case 0: return HeaderText(srs);
                case 1: case 2: case 3: return "data";
                case 5: case 6: return "record count";
                default: return "start address, end of records";
            }
        }

        private static int AddressLength(int type)
        {
            switch (type)
            {
                case 2: case 6: case 8: return 3;
                case 3: case 7: return 4;
                default: return 2;
            }
        }

        private static string HeaderText(SRecordStructure srs) => Encoding.ASCII.GetString(srs.data, 0, srs.dataLen).Trim('\0', ' ', '\t');

        private static string[] HeaderWords(SRecordStructure srs) => srs != null && srs.type == 0 ? HeaderText(srs).Split(' ') : null;

        private static bool TryHex(string text, out int value) => int.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value);
    }
}
