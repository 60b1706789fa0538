using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pelritro.Jaltelio.Commissining.App.Utils.SerialPortUtils
{
	/// <summary>
	/// Lists the serial ports present as friendly names in the Windows form "name (COMn)".
	/// </summary>
	public static class SerialPortUtils
	{
		private static readonly Regex UnixSerialName = new Regex(@"^/dev/ttyS(\d+)$");
		private static readonly Regex WindowsComName = new Regex(@"^COM(\d+)$", RegexOptions.IgnoreCase);

		/// <summary>
		/// One entry per port given by SerialPort.GetPortNames, ordered by COM number. On Unix only
		/// /dev/ttyS&lt;k&gt; is taken, as "/dev/ttyS&lt;k&gt; (COM&lt;k+1&gt;)"; a ttyS device
		/// node that the kernel reports without a UART (sysfs type 0) is left out, while a link
		/// (a stand-in device) is always kept. On Windows each port is "Serial Port (COMn)".
		/// Empty when there is no port.
		/// </summary>
		public static string[] GetPortFriendlyNames()
		{
			var ports = new List<KeyValuePair<int, string>>();

			foreach (string name in SerialPort.GetPortNames().Distinct())
			{
				if (IsUnix())
				{
					Match match = UnixSerialName.Match(name);
					if (!match.Success || !IsPresentUnixPort(name, match.Groups[1].Value)) continue;

					int com = int.Parse(match.Groups[1].Value) + 1;
					ports.Add(new KeyValuePair<int, string>(com, name + " (COM" + com + ")"));
				}
				else
				{
					Match match = WindowsComName.Match(name.Trim());
					if (!match.Success) continue;

					int com = int.Parse(match.Groups[1].Value);
					ports.Add(new KeyValuePair<int, string>(com, "Serial Port (COM" + com + ")"));
				}
			}

			return ports.OrderBy(x => x.Key).Select(x => x.Value).ToArray();
		}

		private static bool IsUnix()
		{
			return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX;
		}

		/// <summary>
		/// Linux creates /dev/ttyS0..31 whether a UART is fitted or not; sysfs gives type 0 for a
		/// missing one. A symbolic link is not a kernel node, so it is kept as it is.
		/// </summary>
		private static bool IsPresentUnixPort(string devicePath, string index)
		{
			try
			{
				if ((File.GetAttributes(devicePath) & FileAttributes.ReparsePoint) != 0) return true;

				string typePath = "/sys/class/tty/ttyS" + index + "/type";
				if (!File.Exists(typePath)) return true;

				return File.ReadAllText(typePath).Trim() != "0";
			}
			catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
			{
				return true;
			}
		}
	}
}
