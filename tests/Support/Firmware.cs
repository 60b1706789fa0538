using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Pelritro.Jaltelio.Commissining.App.Tests.Support
{
    /// <summary>Firmware files as the tests write and read them.</summary>
    public static class Firmware
    {
        /// <summary>
        /// Intel HEX lines: an extended linear address record, 16-byte data records from
        /// <paramref name="address"/>, the end-of-file record.
        /// </summary>
        public static List<string> IntelHex(int address, byte[] data)
        {
            var lines = new List<string> { Record(0, 0x04, new[] { (byte)(address >> 24), (byte)(address >> 16) }) };
            for (int i = 0; i < data.Length; i += 16)
            {
                lines.Add(Record((address + i) & 0xFFFF, 0x00, data.Skip(i).Take(16).ToArray()));
            }
            lines.Add(Record(0, 0x01, new byte[0]));
            return lines;
        }

        private static string Record(int offset, byte type, byte[] data)
        {
            var bytes = new List<byte> { (byte)data.Length, (byte)(offset >> 8), (byte)offset, type };
            bytes.AddRange(data);
            bytes.Add((byte)(-bytes.Sum(x => x) & 0xFF));
            return ":" + string.Concat(bytes.Select(x => x.ToString("X2")));
        }

        public static byte[] Pattern(int length, int seed) =>
            Enumerable.Range(0, length).Select(i => (byte)((i * 7 + seed) & 0xFF)).ToArray();

        /// <summary>
        /// The data bytes of a .mot file's S2 records by address, and its IGNORE sections
        /// (S0 text "IGNORE start size") as (start, size).
        /// </summary>
        public static (Dictionary<int, byte> Data, List<(int Start, int Size)> Ignored) ReadMot(string path)
        {
            var data = new Dictionary<int, byte>();
            var ignored = new List<(int, int)>();
            foreach (string line in File.ReadAllLines(path))
            {
                byte[] bytes = Enumerable.Range(0, (line.Length - 2) / 2)
                    .Select(i => byte.Parse(line.Substring(2 + 2 * i, 2), NumberStyles.HexNumber)).ToArray();
                if (line.StartsWith("S2"))
                {
                    int address = bytes[1] << 16 | bytes[2] << 8 | bytes[3];
                    for (int i = 4; i < bytes.Length - 1; i++) data[address + i - 4] = bytes[i];
                }
                else if (line.StartsWith("S0"))
                {
                    string[] words = Encoding.ASCII.GetString(bytes, 3, bytes.Length - 4).Split(' ');
                    if (words[0] == "IGNORE")
                    {
                        ignored.Add((int.Parse(words[1], NumberStyles.HexNumber), int.Parse(words[2], NumberStyles.HexNumber)));
                    }
                }
            }
            return (data, ignored);
        }
    }
}
