using System;

namespace Pelritro.Jaltelio.Commissining.App.Utils.Extensions
{
	/// <summary>
	/// Small helpers shared by the views and the Intel HEX reader.
	/// </summary>
	public static class ExtensionMethods
	{
		#region Object

		/// <summary>
		/// True when the reference is null.
		/// </summary>
		public static bool IsNull(this object value)
		{
			return ReferenceEquals(value, null);
		}

		#endregion

		#region Hex

		/// <summary>
		/// Converts pairs of hex digits ("0A1f") into bytes ({ 0x0A, 0x1F }); both letter cases are
		/// accepted. An odd number of digits or a character that is not a hex digit throws
		/// FormatException.
		/// </summary>
		public static byte[] HexStringToByteArray(this string hex)
		{
			if (hex.Length % 2 != 0) throw new FormatException("The hex string has an odd number of digits.");

			var bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++)
			{
				bytes[i] = (byte) (HexDigitValue(hex[2 * i]) << 4 | HexDigitValue(hex[2 * i + 1]));
			}

			return bytes;
		}

		/// <summary>
		/// Intel HEX checksum of count bytes from offset: the two's complement of the low byte of
		/// their sum, so that the bytes plus the checksum add up to 0 modulo 256.
		/// </summary>
		public static byte IntelHexChecksum(this byte[] data, int offset, int count)
		{
			int sum = 0;
			for (int i = offset; i < offset + count; i++)
			{
				sum += data[i];
			}

			return (byte) (-(sum & 0xFF) & 0xFF);
		}

		private static int HexDigitValue(char c)
		{
			if (c >= '0' && c <= '9') return c - '0';
			if (c >= 'a' && c <= 'f') return c - 'a' + 10;
			if (c >= 'A' && c <= 'F') return c - 'A' + 10;
			throw new FormatException("'" + c + "' is not a hex digit.");
		}

		#endregion
	}
}
