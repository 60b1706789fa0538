// Stand-in for the maker's srec2bin.exe converter (not available here):
//   srec2bin -o <hex offset> <in.mot> <out.bin>
// writes the S1/S2/S3 data at (address - offset), gaps filled with FFh, up to the last data byte.
// Exit code 0 on success; 1 (with a one-line message on stderr) on an unreadable file, a bad record or checksum,
// or data below the offset; 2 on bad arguments.
using System;
using System.Globalization;
using System.IO;
using Pelritro.Jaltelio.Protocols;

namespace Srec2Bin
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 4 || args[0] != "-o" || !long.TryParse(args[1], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out long offset))
            {
                Console.Error.WriteLine("usage: srec2bin -o <hex offset> <in.mot> <out.bin>");
                return 2;
            }

            try
            {
                byte[] image = new byte[0];
                long length = 0;
                var sRecord = new SRecord();
                int lineNumber = 0;

                using (var reader = new StreamReader(args[2]))
                {
                    SRecordStructure srs;
                    while ((srs = sRecord.Read(reader)) != null)
                    {
                        lineNumber++;
                        if (srs.type < 1 || srs.type > 3 || srs.dataLen == 0)
                            continue;

                        long position = (srs.address & 0xFFFFFFFFL) - offset;
                        if (position < 0)
                            throw new InvalidDataException(string.Format("record {0}: address 0x{1:X} is below the offset 0x{2:X}", lineNumber, srs.address, offset));
                        long end = position + srs.dataLen;

                        if (end > image.Length)
                        {
                            long capacity = Math.Max(end, 2L * image.Length);
                            int oldLength = image.Length;
                            Array.Resize(ref image, (int)capacity);
                            for (int i = oldLength; i < image.Length; i++)
                                image[i] = 0xFF;
                        }
                        Buffer.BlockCopy(srs.data, 0, image, (int)position, srs.dataLen);
                        length = Math.Max(length, end);
                    }
                    if (sRecord.Status != 0)
                        throw new InvalidDataException(string.Format("record {0}: {1}", lineNumber + 1, sRecord.StatusToString(sRecord.Status)));
                }

                using (var output = new FileStream(args[3], FileMode.Create, FileAccess.Write))
                    output.Write(image, 0, (int)length);
                return 0;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                Console.Error.WriteLine("srec2bin: " + args[2] + ": " + ex.Message);
                return 1;
            }
        }
    }
}
