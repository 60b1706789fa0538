using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Pelritro.Jaltelio.Commissining.App.Model;

namespace Pelritro.Jaltelio.Commissining.App.Service
{
    /// <summary>
    /// The local databases (SettingsData as JSON) and the data folder holding the conf files,
    /// both under the user's local application data folder.
    /// </summary>
    public sealed class SettingsDataService
    {
        /// <summary>
        /// Whether a folder or file had to be created or was already there.
        /// </summary>
        public enum eCreateFolder
        {
            isFolderCreated,
            isFolderPresent
        }

        #region Constants

        private const string COMPANY_FOLDER_NAME = "Pelritro";
        private const string PRODUCT_FOLDER_NAME = "Commissioning";
        private const string DATA_FOLDER_NAME = "Data";
        private const string SETTINGS_DATA_FILE_NAME = "settings_data.json";

        /// <summary>
        /// Conf file name: a letter, 3 digits, '_', words separated by '_', an extension;
        /// e.g. "P101_esm_main.mot".
        /// </summary>
        private static readonly Regex ConfFileNameRegex = new Regex(
            @"^(?<code>[A-Za-z][0-9]{3})_(?<words>[A-Za-z0-9\-]+(?:_[A-Za-z0-9\-]+)*)\.(?<ext>[A-Za-z0-9]+)$",
            RegexOptions.CultureInvariant);

        #endregion

        #region Singleton

        private static readonly Lazy<SettingsDataService> _instance = new Lazy<SettingsDataService>(() => new SettingsDataService());

        public static SettingsDataService Instance
        {
            get { return _instance.Value; }
        }

        private readonly object _fileLock = new object();

        private readonly JsonSerializerSettings _jsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        private SettingsDataService()
        {
            SettingsFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                COMPANY_FOLDER_NAME,
                PRODUCT_FOLDER_NAME);
            DataFolder = Path.Combine(SettingsFolder, DATA_FOLDER_NAME);
            SettingsDataFilePath = Path.Combine(SettingsFolder, SETTINGS_DATA_FILE_NAME);
        }

        #endregion

        #region Folders

        /// <summary>
        /// The program's folder under the local application data folder.
        /// </summary>
        public string SettingsFolder { get; }

        /// <summary>
        /// Absolute folder of the downloaded database and conf files, inside SettingsFolder.
        /// </summary>
        public string DataFolder { get; }

        /// <summary>
        /// The SettingsData JSON file, inside SettingsFolder.
        /// </summary>
        private string SettingsDataFilePath { get; }

        /// <summary>
        /// Creates SettingsFolder (1) or DataFolder (2) when it does not exist.
        /// </summary>
        public eCreateFolder CreateFolders(int which)
        {
            string folder = which == 1 ? SettingsFolder : DataFolder;

            if (Directory.Exists(folder))
            {
                return eCreateFolder.isFolderPresent;
            }

            Directory.CreateDirectory(folder);
            return eCreateFolder.isFolderCreated;
        }

        #endregion

        #region Settings data file

        /// <summary>
        /// Makes sure the settings data file exists: isFolderCreated when it was missing and has
        /// been written with an empty SettingsData, isFolderPresent when it was already there.
        /// Online and offline mode start from the same empty data; the mode is only reported on
        /// the console.
        /// </summary>
        public eCreateFolder Init(bool offlineMode)
        {
            lock (_fileLock)
            {
                if (File.Exists(SettingsDataFilePath))
                {
                    return eCreateFolder.isFolderPresent;
                }

                Directory.CreateDirectory(SettingsFolder);
                WriteFile(new SettingsData());
                Console.WriteLine("Settings data initialized (" + (offlineMode ? "offline" : "online") + " mode): " + SettingsDataFilePath);
                return eCreateFolder.isFolderCreated;
            }
        }

        /// <summary>
        /// The saved SettingsData, or a new empty one when the file is missing or unreadable.
        /// </summary>
        public SettingsData ReadFile()
        {
            SettingsData data = null;

            try
            {
                lock (_fileLock)
                {
                    if (File.Exists(SettingsDataFilePath))
                    {
                        data = JsonConvert.DeserializeObject<SettingsData>(
                            File.ReadAllText(SettingsDataFilePath, Encoding.UTF8), _jsonSettings);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("SettingsDataService: cannot read " + SettingsDataFilePath + ": " + ex.Message);
            }

            return data ?? new SettingsData();
        }

        /// <summary>
        /// Saves SettingsData as JSON.
        /// </summary>
        public void WriteFile(SettingsData data)
        {
            lock (_fileLock)
            {
                Directory.CreateDirectory(SettingsFolder);
                File.WriteAllText(SettingsDataFilePath, JsonConvert.SerializeObject(data, _jsonSettings), new UTF8Encoding(false));
            }
        }

        #endregion

        #region Configuration database

        /// <summary>
        /// The entries that repeat the Item and ConfFile of an earlier entry (every repeat after the
        /// first occurrence), each written to the console. Empty when there are none.
        /// </summary>
        public List<ConfigurationFileDescriptor> CheckDuplicates(List<ConfigurationFileDescriptor> list)
        {
            var seen = new HashSet<Tuple<string, string>>();
            var duplicates = new List<ConfigurationFileDescriptor>();

            foreach (ConfigurationFileDescriptor desc in list)
            {
                if (!seen.Add(Tuple.Create(desc.Item, desc.ConfFile)))
                {
                    duplicates.Add(desc);
                    Console.WriteLine(string.Format(
                        "Duplicated item: Item = '{0}'; ConfFile = '{1}'; DataType = '{2}'; Drive = '{3}'; Description = '{4}'",
                        desc.Item, desc.ConfFile, desc.DataType, desc.Drive, desc.Description));
                }
            }

            return duplicates;
        }

        /// <summary>
        /// One entry per pump code (Item), the first one kept, in the list order.
        /// </summary>
        public List<ConfigurationFileDescriptor> DistinctObjectsByPumpCode(List<ConfigurationFileDescriptor> list)
        {
            return DistinctBy(list, desc => desc.Item);
        }

        /// <summary>
        /// One entry per conf file name, the first one kept, in the list order.
        /// </summary>
        public List<ConfigurationFileDescriptor> DistinctObjectsByFileName(List<ConfigurationFileDescriptor> list)
        {
            return DistinctBy(list, desc => desc.ConfFile);
        }

        private static List<ConfigurationFileDescriptor> DistinctBy(List<ConfigurationFileDescriptor> list, Func<ConfigurationFileDescriptor, string> key)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<ConfigurationFileDescriptor>();

            foreach (ConfigurationFileDescriptor desc in list)
            {
                if (seen.Add(key(desc) ?? string.Empty))
                {
                    result.Add(desc);
                }
            }

            return result;
        }

        /// <summary>
        /// A readable description of a conf file for the log, from its name: "P101_esm_main.mot"
        /// gives "esm main (P101, Motorola S-record)". Null for a name without that form.
        /// </summary>
        public string ConfFileToDex(string confFile)
        {
            if (string.IsNullOrEmpty(confFile))
            {
                return null;
            }

            Match match = ConfFileNameRegex.Match(confFile);
            if (!match.Success)
            {
                return null;
            }

            string words = match.Groups["words"].Value.Replace('_', ' ');
            string code = match.Groups["code"].Value.ToUpperInvariant();

            return string.Format("{0} ({1}, {2})", words, code, FileKind(match.Groups["ext"].Value));
        }

        private static string FileKind(string extension)
        {
            switch (extension.ToLowerInvariant())
            {
                case "mot":
                    return "Motorola S-record";
                case "hex":
                    return "Intel HEX";
                default:
                    return extension.ToUpperInvariant() + " file";
            }
        }

        #endregion
    }
}
