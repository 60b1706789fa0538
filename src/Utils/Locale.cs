/*
 * Loads user-interface strings into one shared dictionary from per-language INI files in a
 * Languages folder beside the entry assembly. The static constructor lists the available languages
 * from the file names, reads the chosen language from settings.ini (falling back to English) and
 * fills the dictionary. UpdateLocale later reloads the dictionary for another language and saves
 * that choice. UpdateTranslations clears the dictionary and refills it from a fixed set of keys,
 * each read from the INI key of the same name, so callers look up text by those names. Errors are
 * either swallowed or only written to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Pelritro.Jaltelio.Devices;

namespace Pelritro.Jaltelio.Commissining.App.Utils
{
    public static class Locale
    {
        /// <summary>
        /// Shared by every caller. UpdateTranslations clears and refills this same instance, so
        /// existing references to it see the new language without being fetched again.
        /// </summary>
        public static Dictionary<string, string> Translations { get; private set; }
        /// <summary>
        /// Language names taken from the *.lang.ini file names found at startup. Only
        /// InitializeLocale fills this list, and only once.
        /// </summary>
        public static List<string> AvailableLanguages { get; private set; }

        /// <summary>
        /// Runs once, before Locale is first used. Both collections must exist before
        /// InitializeLocale runs, because it adds to them.
        /// </summary>
        static Locale()
        {
            Translations = new Dictionary<string, string>();
            AvailableLanguages = new List<string>();
            InitializeLocale();
        }

        private static void InitializeLocale()
        {
            // Paths resolve against the directory of the entry assembly's file, not against the
            // working directory.
            string languagesFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Languages");
            // This call sits outside the try below, so a missing Languages folder makes the type
            // initializer throw and Locale cannot be used.
            string[] filePaths = Directory.GetFiles(languagesFolder, "*.lang.ini");

            // With no language files the list stays empty, but loading the selected language is
            // still attempted.
            if (filePaths.Length > 0)
            {
                foreach (var filePath in filePaths)
                {
                    // The name is the text before the first dot. English.lang.ini yields English,
                    // and en.US.lang.ini yields en.
                    AvailableLanguages.Add(Path.GetFileName(filePath).Split('.')[0]);
                }
            }

            try
            {
                // settings.ini sits beside the executable. UpdateLocale writes the same key and
                // section that are read here.
                IniFile settingsFile = new IniFile(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "settings.ini"));
                string selectedLanguage = settingsFile.Read("SelectedLanguage", "Language");

                // An empty or absent setting selects English, so English.lang.ini is the file
                // loaded in that case.
                if (string.IsNullOrEmpty(selectedLanguage))
                    selectedLanguage = "English";

                // The language name is turned back into a file name: German becomes
                // German.lang.ini inside the Languages folder.
                UpdateTranslations(Path.Combine(languagesFolder, selectedLanguage + ".lang.ini"));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Loads the translations for the given language, then stores the name as SelectedLanguage
        /// in the Language section so the next start picks it up. An exception in the settings
        /// steps is swallowed. In that case the new translations stay active but the choice is not
        /// saved.
        /// </summary>
        public static void UpdateLocale(string language)
        {
            try
            {
                string languagesFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Languages");
                // AvailableLanguages is not consulted here, so any name is accepted and simply
                // becomes part of a file name.
                UpdateTranslations(Path.Combine(languagesFolder, language + ".lang.ini"));

                string settingsFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "settings.ini");
                // File.CreateText would truncate an existing file, hence the existence check.
                // Close releases the handle before the file is written again.
                if (!File.Exists(settingsFilePath))
                {
                    File.CreateText(settingsFilePath).Close();
                }
                IniFile settingsFile = new IniFile(settingsFilePath);
                settingsFile.Write("SelectedLanguage", language, "Language");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Replaces the dictionary contents with values read from the INI file at path. The key
        /// list is fixed in this method, so a new UI string needs its own line added in the
        /// matching region.
        /// </summary>
        private static void UpdateTranslations(string path)
        {
            try
            {
				// Translations Hash table initialization
				IniFile file = new IniFile(path);
                // Clearing first matters because Add throws on a key that is already present. If a
                // later read throws, the dictionary keeps only the entries added before the
                // failure.
                Translations.Clear();

                #region mainView
                // Each entry uses the same name for the dictionary key and the INI key. The second
                // argument to Read selects the section, here Application.
                Translations.Add("appTitle", file.Read("appTitle", "Application"));
                Translations.Add("mnuConfig", file.Read("mnuConfig", "Menu"));
                Translations.Add("mnuTools", file.Read("mnuTools", "Menu"));
                Translations.Add("mnuHelp", file.Read("mnuHelp", "Menu"));
                Translations.Add("mnuAbout", file.Read("mnuAbout", "Menu"));
                Translations.Add("mnuGeneral", file.Read("mnuGeneral", "Menu"));
                Translations.Add("mnuLanguage", file.Read("mnuLanguage", "Menu"));
                Translations.Add("mnuCommunication", file.Read("mnuCommunication", "Menu"));
                Translations.Add("mnuSynch", file.Read("mnuSynch", "Menu"));
                Translations.Add("mnuSynchOffline", file.Read("mnuSynchOffline", "Menu"));
                #endregion

                #region settingsGeneral
                // Keys prefixed sgeneral come from the SettingsGeneral section.
                Translations.Add("sgeneralTitle", file.Read("sgeneralTitle", "SettingsGeneral"));
                Translations.Add("sgeneralGrpGeneral", file.Read("sgeneralGrpGeneral", "SettingsGeneral"));
                Translations.Add("sgeneralBtnOk", file.Read("sgeneralBtnOk", "SettingsGeneral"));
                Translations.Add("sgeneralBtnCancel", file.Read("sgeneralBtnCancel", "SettingsGeneral"));
                Translations.Add("sgeneralChkForceUpdate", file.Read("sgeneralChkForceUpdate", "SettingsGeneral"));
                Translations.Add("sgeneralChkOfflineMode", file.Read("sgeneralChkOfflineMode", "SettingsGeneral"));
                #endregion


                #region settingsCom
                // All scom keys, including the messages further down, come from the SettingsCom
                // section.
                Translations.Add("scomTitle", file.Read("scomTitle", "SettingsCom"));
                Translations.Add("scomGrpSetCom", file.Read("scomGrpSetCom", "SettingsCom"));
                Translations.Add("scomGrpAdvancedCom", file.Read("scomGrpAdvancedCom", "SettingsCom"));
                Translations.Add("scomBtnAdvanced", file.Read("scomBtnAdvanced", "SettingsCom"));
                Translations.Add("scomBtnOk", file.Read("scomBtnOk", "SettingsCom"));
                Translations.Add("scomBtnCancel", file.Read("scomBtnCancel", "SettingsCom"));
                Translations.Add("scomLlbSlaveAddr", file.Read("scomLlbSlaveAddr", "SettingsCom"));
                Translations.Add("scomLlbPortCom", file.Read("scomLlbPortCom", "SettingsCom"));
                Translations.Add("scomLlbBaudRate", file.Read("scomLlbBaudRate", "SettingsCom"));
                Translations.Add("scomLlbDataBits", file.Read("scomLlbDataBits", "SettingsCom"));
                Translations.Add("scomLlbParity", file.Read("scomLlbParity", "SettingsCom"));
                Translations.Add("scomLlbStopBits", file.Read("scomLlbStopBits", "SettingsCom"));
				Translations.Add("scomWrongData", file.Read("scomWrongData", "SettingsCom"));
				Translations.Add("scomSlaveAddrRequired", file.Read("scomSlaveAddrRequired", "SettingsCom"));
				Translations.Add("scomPortComRequired", file.Read("scomPortComRequired", "SettingsCom"));
				Translations.Add("scomBaudRateRequired", file.Read("scomBaudRateRequired", "SettingsCom"));
				Translations.Add("scomDataBitsRequired", file.Read("scomDataBitsRequired", "SettingsCom"));
				Translations.Add("scomParityRequired", file.Read("scomParityRequired", "SettingsCom"));
				Translations.Add("scomStopBitsRequired", file.Read("scomStopBitsRequired", "SettingsCom"));
				#endregion

				#region mainView
				// This second mainView region reads from MainView rather than Menu, which keeps
				// the mv keys apart from the menu captions above.
				Translations.Add("mvGbxProgram", file.Read("mvGbxProgram", "MainView"));
                Translations.Add("mvLblPumpCode", file.Read("mvLblPumpCode", "MainView"));
                Translations.Add("mvLblDriveCode", file.Read("mvLblDriveCode", "MainView"));
                Translations.Add("mvMsgBoxSelectPump", file.Read("mvMsgBoxSelectPump", "MainView"));
                Translations.Add("mvLblLog", file.Read("mvLblLog", "MainView"));
                Translations.Add("mvLblClearLog", file.Read("mvLblClearLog", "MainView"));
                Translations.Add("mvLblSaveLog", file.Read("mvLblSaveLog", "MainView"));
                // LogFileSaved has no mv prefix but is still read from MainView, so callers must
                // use this exact key.
                Translations.Add("LogFileSaved", file.Read("LogFileSaved", "MainView"));
                Translations.Add("mvConnectionErrorHelp", file.Read("mvConnectionErrorHelp", "MainView"));
                Translations.Add("mvSerialPortOpenError", file.Read("mvSerialPortOpenError", "MainView"));
                Translations.Add("mvModbusProtocolTimeout", file.Read("mvModbusProtocolTimeout", "MainView"));
                Translations.Add("mvBootloaderProtocolTimeout", file.Read("mvBootloaderProtocolTimeout", "MainView"));
                Translations.Add("mvConvertMotToBinError", file.Read("mvConvertMotToBinError", "MainView"));
                Translations.Add("mvBootloaderBlockEraseError", file.Read("mvBootloaderBlockEraseError", "MainView"));
                Translations.Add("mvBootloaderPageProgramError", file.Read("mvBootloaderPageProgramError", "MainView"));
                Translations.Add("mvFwUpFileMotNotFound", file.Read("mvFwUpFileMotNotFound", "MainView"));
                Translations.Add("mvFwUpDriveCodeConfirm", file.Read("mvFwUpDriveCodeConfirm", "MainView"));
                Translations.Add("mvFwUpUploadingWait", file.Read("mvFwUpUploadingWait", "MainView"));
                Translations.Add("mvFwUpUploadFile", file.Read("mvFwUpUploadFile", "MainView"));
                Translations.Add("mvFwUpIncompatibleHwCode", file.Read("mvFwUpIncompatibleHwCode", "MainView"));
                Translations.Add("mvFwUpCheckIt", file.Read("mvFwUpCheckIt", "MainView"));
                Translations.Add("mvFwUpUploadFileSuccess", file.Read("mvFwUpUploadFileSuccess", "MainView"));
				Translations.Add("mvStopUpload", file.Read("mvStopUpload", "MainView"));
				#endregion

				#region settings
				// Keys in this region come from the Settings section.
				Translations.Add("txtSelectProgram", file.Read("txtSelectProgram", "Settings"));
                Translations.Add("btnStartProgram", file.Read("btnStartProgram", "Settings"));
                Translations.Add("btnStartFirmwareUpload", file.Read("btnStartFirmwareUpload", "Settings"));
                Translations.Add("btnStopFirmwareUpload", file.Read("btnStopFirmwareUpload", "Settings"));
                Translations.Add("btnStartData", file.Read("btnStartData", "Settings"));
                Translations.Add("btnSelect", file.Read("btnSelect", "Settings"));
                Translations.Add("lblProgress", file.Read("lblProgress", "Settings"));
                Translations.Add("cbxAlsoVerify", file.Read("cbxAlsoVerify", "Settings"));
                // The numbered keys msg01 to msg41 are all read from Settings. A msg42 would need
                // its own line here.
                Translations.Add("msg01", file.Read("msg01", "Settings"));
                Translations.Add("msg02", file.Read("msg02", "Settings"));
                Translations.Add("msg03", file.Read("msg03", "Settings"));
                Translations.Add("msg04", file.Read("msg04", "Settings"));
                Translations.Add("msg05", file.Read("msg05", "Settings"));
                Translations.Add("msg06", file.Read("msg06", "Settings"));
                Translations.Add("msg07", file.Read("msg07", "Settings"));
                Translations.Add("msg08", file.Read("msg08", "Settings"));
                Translations.Add("msg09", file.Read("msg09", "Settings"));
                Translations.Add("msg10", file.Read("msg10", "Settings"));
                Translations.Add("msg11", file.Read("msg11", "Settings"));
                Translations.Add("msg12", file.Read("msg12", "Settings"));
                Translations.Add("msg13", file.Read("msg13", "Settings"));
                Translations.Add("msg14", file.Read("msg14", "Settings"));
                Translations.Add("msg15", file.Read("msg15", "Settings"));
                Translations.Add("msg16", file.Read("msg16", "Settings"));
                Translations.Add("msg17", file.Read("msg17", "Settings"));
                Translations.Add("msg18", file.Read("msg18", "Settings"));
                Translations.Add("msg19", file.Read("msg19", "Settings"));
                Translations.Add("msg20", file.Read("msg20", "Settings"));
                Translations.Add("msg21", file.Read("msg21", "Settings"));
                Translations.Add("msg22", file.Read("msg22", "Settings"));
                Translations.Add("msg23", file.Read("msg23", "Settings"));
                Translations.Add("msg24", file.Read("msg24", "Settings"));
                Translations.Add("msg25", file.Read("msg25", "Settings"));
                Translations.Add("msg26", file.Read("msg26", "Settings"));
                Translations.Add("msg27", file.Read("msg27", "Settings"));
                Translations.Add("msg28", file.Read("msg28", "Settings"));
                Translations.Add("msg29", file.Read("msg29", "Settings"));
                Translations.Add("msg30", file.Read("msg30", "Settings"));
                Translations.Add("msg31", file.Read("msg31", "Settings"));
                Translations.Add("msg32", file.Read("msg32", "Settings"));
                Translations.Add("msg33", file.Read("msg33", "Settings"));
                Translations.Add("msg34", file.Read("msg34", "Settings"));
                Translations.Add("msg35", file.Read("msg35", "Settings"));
                Translations.Add("msg36", file.Read("msg36", "Settings"));
                Translations.Add("msg37", file.Read("msg37", "Settings"));
                Translations.Add("msg38", file.Read("msg38", "Settings"));
                Translations.Add("msg39", file.Read("msg39", "Settings"));
                Translations.Add("msg40", file.Read("msg40", "Settings"));
                Translations.Add("msg41", file.Read("msg41", "Settings")); 
                #endregion
            }
            catch (Exception ex)
            {
                // Errors only reach the console. Neither InitializeLocale nor UpdateLocale learns
                // that loading failed.
                Console.WriteLine("UpdateTranslations: " + ex.Message);
            }
        }
    }
}
