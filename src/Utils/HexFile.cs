/*
 * Loads an Intel HEX text file into a fixed-size byte image that starts filled with a fill value
 * (0xFF by default). Parse turns each line into a HexRecord and tracks the current base address
 * from extended address records. It copies data records into the image at base plus record address
 * and keeps the lowest and highest addresses written. Compare then checks two images byte by byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelritro.Jaltelio.Commissining.App.Utils.Extensions;

namespace Pelritro.Jaltelio.Commissining.App.Utils
{
	public class HexFile
	{
		/// <summary>
		/// Backing store for RawImage. Its length is the constructor's bufferSize, and it is
		/// indexed by absolute address. RawImage hands out this same array, not a copy.
		/// </summary>
		protected byte[] _rawImage;

		private List<HexRecord> Records { get; set; }

		public ulong StartAddress { get; protected set; }

		public ulong EndAddress { get; protected set; }
		public byte[] RawImage => _rawImage;

		public HexFile(uint bufferSize) : this(bufferSize, 0xff)
		{

		}

		public HexFile(uint bufferSize, byte fillValue)
		{
			Records = new List<HexRecord>();
			_rawImage = Enumerable.Repeat(fillValue, (int) bufferSize).ToArray();
		}

		public static HexFile Parse(string path, uint bufferSize)
		{
			var hexFile = new HexFile(bufferSize);

			// Both address-extension record types overwrite this value rather than add to it.
			// Until one appears, data records land at their plain 16-bit address.
			ulong baseAddress = 0x00;
			ulong startAddress = bufferSize; // max address, lowered by every data record found below it
			ulong endAddress = 0x00;

			string[] records;

			try
			{
				records = File.ReadAllLines(path);
			}
			catch (Exception)
			{
				throw new InvalidDataException("Cannot load the selected hex file. Please verify if the file has been deleted or is corrupted in the mean time.");
			}
			
			foreach (var record in records)
			{
				var hexRecord = HexRecord.Parse(record);
				hexFile.Records.Add(hexRecord);

				switch (hexRecord.Type)
				{
					case HexRecordType.EndOfFileRecord:
						break;
					case HexRecordType.StartSegmentAddressRecord:
						break;
					case HexRecordType.StartLinearAddressRecord:
						break;
					case HexRecordType.DataRecord:
						// A sum equal to bufferSize is allowed because the last byte written is
						// one below it. For example, bufferSize 0x100, address 0xFC and 4 bytes
						// give 0x100, and the bytes go to 0xFC..0xFF.
						if (baseAddress + hexRecord.Address + (ulong) hexRecord.Data.Length > bufferSize)
							throw new InvalidDataException("HEX file defines data outside buffer limits! Make sure file does not contain data outside device memory limits.");
						for (ulong i = 0; i < (ulong) hexRecord.Data.Length; i++)
						{
							hexFile._rawImage[baseAddress + hexRecord.Address + i] = hexRecord.Data[i];
						}
						if (baseAddress + hexRecord.Address < startAddress)
							startAddress = baseAddress + hexRecord.Address;
						if (baseAddress + hexRecord.Address + (ulong) hexRecord.Data.Length - 1 > endAddress)
							endAddress = baseAddress + hexRecord.Address + (ulong) hexRecord.Data.Length - 1;
						break;
					case HexRecordType.ExtendedSegmentAddressRecord:
						// Segment base: the two data bytes form a big-endian value that is shifted
						// left by 4, so 0x1200 gives base 0x12000.
						baseAddress = (ulong) (hexRecord.Data[0] << 8 | hexRecord.Data[1]);
						baseAddress = baseAddress << 4;
						break;
					case HexRecordType.ExtendedLinearAddressRecord:
						// Linear base: the value is shifted left by 16, so 0x0001 places the data
						// that follows from 0x10000.
						baseAddress = (ulong) (hexRecord.Data[0] << 8 | hexRecord.Data[1]);
						baseAddress = baseAddress << 16;
						break;
					default:
						throw new InvalidDataException("HEX file file format error. The file coitains unsupported record type.");
				}
			}

			// Set the start and end addresses of the HexFile
			hexFile.StartAddress = startAddress;
			// If no data record appears, StartAddress stays at bufferSize and EndAddress stays at
			// 0.
			hexFile.EndAddress = endAddress;

			return hexFile;
		}

		public bool Compare(HexFile hexFile)
		{
			// Compares the whole images, fill bytes included. StartAddress and EndAddress play no
			// part.
			if (RawImage.Length != hexFile.RawImage.Length) return false;
			for (int i = 0; i < RawImage.Length; i++)
			{
				if (RawImage[i] != hexFile.RawImage[i]) return false;
			}

			return true;
		}
	}
}
