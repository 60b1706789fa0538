using System;
using System.Collections.Generic;

namespace Pelritro.Jaltelio.Commissining.App.Model
{
    /// <summary>
    /// The local copy of the databases, saved as JSON by SettingsDataService.
    /// </summary>
    public class SettingsData
    {
        #region Properties

        /// <summary>
        /// The configuration database (one entry per pump and conf file).
        /// </summary>
        public List<ConfigurationFileDescriptor> CnfDb { get; set; } = new List<ConfigurationFileDescriptor>();

        /// <summary>
        /// The firmware registry.
        /// </summary>
        public List<FirmwareFileDescriptor> FwDb { get; set; } = new List<FirmwareFileDescriptor>();

        /// <summary>
        /// Time of the last successful synchronization with the server, DateTime.MinValue until
        /// the first one.
        /// </summary>
        public DateTime LastSynchronizationUtc { get; set; } = DateTime.MinValue;

        #endregion
    }
}
