using System;
using System.IO;
using System.Reflection;
using Pelritro.Jaltelio.Commissining.App.Utils;

namespace Pelritro.Jaltelio.Commissining.App.Service
{
    /// <summary>
    /// The user settings, kept in settings.ini beside the program. Each getter reads the file
    /// again, so a change made by Locale or by another instance is seen; each setter writes at
    /// once. An absent or empty key gives the default.
    /// </summary>
    public sealed class SettingsService
    {
        #region Sections, keys and defaults

        private const string SETTINGS_FILE_NAME = "settings.ini";

        private const string SECTION_COMMUNICATION = "Communication";
        private const string SECTION_REPOSITORY = "Repository";
        private const string SECTION_GENERAL = "General";
        private const string SECTION_WINDOW = "Window";
        private const string SECTION_LANGUAGE = "Language";

        private const string DEFAULT_PORT_COM = "COM1";
        private const string DEFAULT_BAUD_RATE = "19200";
        private const string DEFAULT_DATA_BITS = "8";
        private const string DEFAULT_PARITY = "Even";
        private const string DEFAULT_STOP_BITS = "1";
        private const string DEFAULT_SLAVE_ADDRESS = "1";
        private const string DEFAULT_PING_ADDRESS = "8.8.8.8";
        private const string DEFAULT_LANGUAGE = "English";

        #endregion

        #region Singleton

        private static readonly Lazy<SettingsService> _instance = new Lazy<SettingsService>(() => new SettingsService());

        public static SettingsService Instance
        {
            get { return _instance.Value; }
        }

        private SettingsService()
        {
            SettingsFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), SETTINGS_FILE_NAME);
        }

        /// <summary>
        /// Full path of settings.ini, beside the entry assembly.
        /// </summary>
        private string SettingsFilePath { get; }

        #endregion

        #region [Communication]

        public string PortCom
        {
            get { return ReadString("PortCom", SECTION_COMMUNICATION, DEFAULT_PORT_COM); }
            set { WriteString("PortCom", value, SECTION_COMMUNICATION); }
        }

        public string BaudRate
        {
            get { return ReadString("BaudRate", SECTION_COMMUNICATION, DEFAULT_BAUD_RATE); }
            set { WriteString("BaudRate", value, SECTION_COMMUNICATION); }
        }

        public string DataBits
        {
            get { return ReadString("DataBits", SECTION_COMMUNICATION, DEFAULT_DATA_BITS); }
            set { WriteString("DataBits", value, SECTION_COMMUNICATION); }
        }

        public string Parity
        {
            get { return ReadString("Parity", SECTION_COMMUNICATION, DEFAULT_PARITY); }
            set { WriteString("Parity", value, SECTION_COMMUNICATION); }
        }

        public string StopBits
        {
            get { return ReadString("StopBits", SECTION_COMMUNICATION, DEFAULT_STOP_BITS); }
            set { WriteString("StopBits", value, SECTION_COMMUNICATION); }
        }

        public string SlaveAddress
        {
            get { return ReadString("SlaveAddress", SECTION_COMMUNICATION, DEFAULT_SLAVE_ADDRESS); }
            set { WriteString("SlaveAddress", value, SECTION_COMMUNICATION); }
        }

        /// <summary>
        /// Detailed log of the upload steps.
        /// </summary>
        public bool Verbose
        {
            get { return ReadBool("Verbose", SECTION_COMMUNICATION); }
            set { WriteBool("Verbose", value, SECTION_COMMUNICATION); }
        }

        #endregion

        #region [Repository]

        /// <summary>
        /// Base address of the configuration server; empty for the built-in one.
        /// </summary>
        public string Url
        {
            get { return ReadString("Url", SECTION_REPOSITORY, string.Empty); }
            set { WriteString("Url", value, SECTION_REPOSITORY); }
        }

        /// <summary>
        /// Name of the database file on the server; empty for the built-in one.
        /// </summary>
        public string Urn
        {
            get { return ReadString("Urn", SECTION_REPOSITORY, string.Empty); }
            set { WriteString("Urn", value, SECTION_REPOSITORY); }
        }

        public string PathOffline
        {
            get { return ReadString("PathOffline", SECTION_REPOSITORY, string.Empty); }
            set { WriteString("PathOffline", value, SECTION_REPOSITORY); }
        }

        /// <summary>
        /// Address pinged to tell whether the network is reachable before a synchronization.
        /// </summary>
        public string PingAddress
        {
            get { return ReadString("PingAddress", SECTION_REPOSITORY, DEFAULT_PING_ADDRESS); }
            set { WriteString("PingAddress", value, SECTION_REPOSITORY); }
        }

        #endregion

        #region [General]

        public bool ForceUpdate
        {
            get { return ReadBool("ForceUpdate", SECTION_GENERAL); }
            set { WriteBool("ForceUpdate", value, SECTION_GENERAL); }
        }

        public bool OfflineMode
        {
            get { return ReadBool("OfflineMode", SECTION_GENERAL); }
            set { WriteBool("OfflineMode", value, SECTION_GENERAL); }
        }

        #endregion

        #region [Window]

        public string Height
        {
            get { return ReadString("Height", SECTION_WINDOW, string.Empty); }
            set { WriteString("Height", value, SECTION_WINDOW); }
        }

        public string Width
        {
            get { return ReadString("Width", SECTION_WINDOW, string.Empty); }
            set { WriteString("Width", value, SECTION_WINDOW); }
        }

        public string PosX
        {
            get { return ReadString("PosX", SECTION_WINDOW, string.Empty); }
            set { WriteString("PosX", value, SECTION_WINDOW); }
        }

        public string PosY
        {
            get { return ReadString("PosY", SECTION_WINDOW, string.Empty); }
            set { WriteString("PosY", value, SECTION_WINDOW); }
        }

        #endregion

        #region [Language]

        /// <summary>
        /// The SelectedLanguage key, the name of a Languages/*.lang.ini file; Locale writes it
        /// when the user picks a language.
        /// </summary>
        public string Language
        {
            get { return ReadString("SelectedLanguage", SECTION_LANGUAGE, DEFAULT_LANGUAGE); }
            set { WriteString("SelectedLanguage", value, SECTION_LANGUAGE); }
        }

        #endregion

        #region Read and write

        /// <summary>
        /// The value of a key, or the default when the file, the key or its value is missing.
        /// </summary>
        private string ReadString(string key, string section, string defaultValue)
        {
            string value = new IniFile(SettingsFilePath).Read(key, section);
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        /// <summary>
        /// Bools are stored as "True"/"False"; anything else reads as false.
        /// </summary>
        private bool ReadBool(string key, string section)
        {
            bool value;
            return bool.TryParse(ReadString(key, section, string.Empty), out value) && value;
        }

        private void WriteString(string key, string value, string section)
        {
            new IniFile(SettingsFilePath).Write(key, value, section);
        }

        private void WriteBool(string key, bool value, string section)
        {
            WriteString(key, value ? "True" : "False", section);
        }

        #endregion
    }
}
