// Stand-in for the maker's Pelritro.Jaltelio.Communication library (not available here):
// a thin wrapper over System.IO.Ports.SerialPort with string line settings and a non-blocking Read.
using System;
using System.IO.Ports;

namespace Pelritro.Jaltelio.Communication
{
    /// <summary>Serial line used for the Modbus and bootloader exchanges.</summary>
    public class SerialComm
    {
        private SerialPort _port;

        /// <summary>True while the port is open.</summary>
        public bool IsOpen => _port != null && _port.IsOpen;

        /// <summary>
        /// Opens the port with the given line settings (strings as in the settings file).
        /// On Unix "COM&lt;n&gt;" opens /dev/ttyS&lt;n-1&gt;. Returns false when a value can't be parsed or the port can't be opened.
        /// </summary>
        public bool Open(string port, string baudRate, string dataBits, string parity, string stopBits)
        {
            Close();
            try
            {
                var sp = new SerialPort(MapPortName(port), int.Parse(baudRate), ParseParity(parity), int.Parse(dataBits), ParseStopBits(stopBits))
                {
                    Handshake = Handshake.None,
                    ReadTimeout = 50,
                    WriteTimeout = 2000
                };
                sp.Open();
                _port = sp;
                return true;
            }
            catch (Exception)
            {
                _port = null;
                return false;
            }
        }

        /// <summary>Writes all the bytes of <paramref name="data"/>.</summary>
        public void Write(byte[] data)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The serial port is not open.");
            _port.Write(data, 0, data.Length);
        }

        /// <summary>Copies what has arrived into <paramref name="buffer"/> (at most its length); 0 when nothing has arrived.</summary>
        public int Read(byte[] buffer)
        {
            if (!IsOpen)
                return 0;
            try
            {
                int count = Math.Min(_port.BytesToRead, buffer.Length);
                return count > 0 ? _port.Read(buffer, 0, count) : 0;
            }
            catch (TimeoutException)
            {
                return 0;
            }
        }

        /// <summary>Closes the port (no effect when it is not open).</summary>
        public void Close()
        {
            if (_port == null)
                return;
            try
            {
                if (_port.IsOpen)
                    _port.Close();
                _port.Dispose();
            }
            finally
            {
                _port = null;
            }
        }

        private static string MapPortName(string port)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix
                && port.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(port.Substring(3), out int n) && n >= 1)
            {
                return "/dev/ttyS" + (n - 1);
            }
            return port;
        }

        private static Parity ParseParity(string parity)
        {
            var value = (Parity)Enum.Parse(typeof(Parity), parity.Trim(), true);
            if (!Enum.IsDefined(typeof(Parity), value))
                throw new FormatException("Unknown parity: " + parity);
            return value;
        }

        private static StopBits ParseStopBits(string stopBits)
        {
            switch (stopBits.Trim())
            {
                case "1": return StopBits.One;
                case "2": return StopBits.Two;
                default: throw new FormatException("Unknown stop bits: " + stopBits);
            }
        }
    }
}
