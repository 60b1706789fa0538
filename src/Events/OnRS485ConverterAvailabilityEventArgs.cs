using System;

namespace Pelritro.Jaltelio.Commissining.App.Events
{
    /// <summary>
    /// Raised when serial ports (RS485 converters) have been found.
    /// </summary>
    public delegate void OnRs485ConverterAvailabilityEventHandler(object sender, OnRS485ConverterAvailabilityEventArgs e);

    /// <summary>
    /// The friendly names of the serial ports found, e.g. "/dev/ttyS8 (COM9)".
    /// </summary>
    public class OnRS485ConverterAvailabilityEventArgs : EventArgs
    {
        #region Constructor

        public OnRS485ConverterAvailabilityEventArgs(string[] foundList)
        {
            FoundList = foundList ?? new string[0];
        }

        #endregion

        #region Properties

        public string[] FoundList { get; }

        #endregion
    }
}
