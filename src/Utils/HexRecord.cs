/*
 * Decodes one Intel HEX line. After the leading colon, the hex text becomes bytes, and the last
 * byte must match the checksum of the rest. Byte 0 is the data length, bytes 1–2 the big-endian
 * address, byte 3 the record type, and the data follows.
 */
using System;
using Pelritro.Jaltelio.Commissining.App.Utils.Extensions;

namespace Pelritro.Jaltelio.Commissining.App.Utils
{
	public class HexRecord
	{
		public static HexRecord Parse(string record)
		{
			if (!record.StartsWith(":")) throw new FormatException("Invalid Intel Hex record Type");
			record = record.Substring(1);

			var recordbuf = record.HexStringToByteArray();
			if(recordbuf.IntelHexChecksum(0, recordbuf.Length-1) != recordbuf[recordbuf.Length - 1]) throw new FormatException("Invalid Intel Hex record Type, wring row checksum");

			byte dataLength = recordbuf[0];
			ushort address = (ushort)(recordbuf[1] << 8 | recordbuf[2]);
			// The type is not range-checked here. HexFile.Parse rejects values it does not handle.
			HexRecordType recordType = (HexRecordType)recordbuf[3];
			byte[] data = new byte[dataLength];

			Array.Copy(recordbuf, 4, data, 0, dataLength);

			return new HexRecord
			{              
				Type = recordType,
				Address = address,
				Data = data
			};
		}

		public HexRecordType Type { get; private set; }

		public ushort Address { get; private set; }

		public byte[] Data { get; private set; }

		public override string ToString()
		{
			return this.Type.ToString();
		}
	}
}
