using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Pelritro.Jaltelio.Commissining.App.Model;
using Pelritro.Jaltelio.Commissining.App.Service;
using Pelritro.Jaltelio.Commissining.App.Tests.Support;
using Pelritro.Jaltelio.Commissining.App.Utils;
using Pelritro.Jaltelio.Commissining.App.Views;
using Xunit;

namespace Pelritro.Jaltelio.Commissining.App.Tests
{
    /// <summary>The rules the jobs rest on: file formats, settings and validation.</summary>
    public class RuleTests
    {
        private readonly TestApp _app;

        public RuleTests(TestApp app)
        {
            _app = app;
        }

        [Fact]
        public void HexFile_Parse_PlacesTheDataAtItsAbsoluteAddress()
        {
            string path = Path.Combine(_app.WorkDir, "valid.hex");
            byte[] data = Firmware.Pattern(20, 5);
            File.WriteAllLines(path, Firmware.IntelHex(0x012340, data));

            HexFile hex = HexFile.Parse(path, 0x20000);

            Assert.Equal(0x012340UL, hex.StartAddress);
            Assert.Equal(0x012353UL, hex.EndAddress);
            Assert.Equal(data, hex.RawImage.Skip(0x012340).Take(20));
            Assert.Equal(0xFF, hex.RawImage[0x01233F]);
            Assert.Equal(0xFF, hex.RawImage[0x012354]);
        }

        [Theory]
        [InlineData(":0400000001020304F1", typeof(FormatException))]                           // checksum F2 expected
        [InlineData(":100008000000000000000000000000000000000000E8", typeof(InvalidDataException))] // ends past 16 bytes
        public void HexFile_Parse_RejectsABadRecord(string record, Type expected)
        {
            string path = Path.Combine(_app.WorkDir, "bad.hex");
            File.WriteAllLines(path, new[] { record, ":00000001FF" });

            Assert.Throws(expected, () => HexFile.Parse(path, 0x10));
        }

        [Fact]
        public void IniFile_Write_ChangesOnlyItsKey_AndKeepsEveryOtherLine()
        {
            string path = Path.Combine(_app.WorkDir, "keep.ini");
            File.WriteAllText(path, "; comment\r\n[First]\r\nKey = old\r\nOther=1\r\n\r\n[Second]\r\nName=\"quoted\"\r\n");
            var ini = new IniFile(path);

            ini.Write("key", "new", "first");
            ini.Write("Added", "2", "First");
            ini.Write("Fresh", "3", "Third");

            Assert.Equal("; comment\r\n[First]\r\nKey = new\r\nOther=1\r\nAdded=2\r\n\r\n[Second]\r\nName=\"quoted\"\r\n[Third]\r\nFresh=3\r\n",
                File.ReadAllText(path));
            Assert.Equal("quoted", ini.Read("NAME", "second"));
            Assert.Equal(string.Empty, ini.Read("Missing", "First"));
        }

        [Fact]
        public void SettingsDataService_FindsTheDuplicates_AndKeepsTheFirstOfEachPumpAndFile()
        {
            var list = new List<ConfigurationFileDescriptor>
            {
                Descriptor("A", "P101_a.mot"), Descriptor("A", "P102_b.mot"), Descriptor("B", "P101_a.mot"), Descriptor("A", "P101_a.mot")
            };
            SettingsDataService service = SettingsDataService.Instance;

            Assert.Same(list[3], Assert.Single(service.CheckDuplicates(list)));
            Assert.Equal(new[] { list[0], list[2] }, service.DistinctObjectsByPumpCode(list));
            Assert.Equal(new[] { list[0], list[1] }, service.DistinctObjectsByFileName(list));
        }

        [Fact]
        public void SettingsDataService_ReadFile_GivesBackWhatWriteFileSaved()
        {
            SettingsDataService service = SettingsDataService.Instance;
            string path = Path.Combine(service.SettingsFolder, "settings_data.json");
            string saved = File.ReadAllText(path);
            try
            {
                var when = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
                service.WriteFile(new SettingsData { CnfDb = { Descriptor("E9", "P901_x.mot") }, LastSynchronizationUtc = when });

                SettingsData back = service.ReadFile();

                Assert.Equal(when, back.LastSynchronizationUtc);
                ConfigurationFileDescriptor entry = Assert.Single(back.CnfDb);
                Assert.Equal(new object[] { "ESM", "E9", "P901_x.mot", "D", 42u },
                    new object[] { entry.DataType, entry.Item, entry.ConfFile, entry.Drive, entry.ChkSum });
            }
            finally
            {
                File.WriteAllText(path, saved);
            }
        }

        [Fact]
        public void SettingsService_WritesThroughTheIniFile_AndReadsItBack()
        {
            SettingsService settings = SettingsService.Instance;
            var ini = new IniFile(TestApp.SettingsIni);
            try
            {
                settings.PathOffline = "/data/offline";
                settings.Verbose = true;
                Assert.Equal("/data/offline", ini.Read("PathOffline", "Repository"));
                Assert.Equal("True", ini.Read("Verbose", "Communication"));

                ini.Write("Parity", "Odd", "Communication");
                Assert.Equal("Odd", settings.Parity);
                ini.Write("Parity", string.Empty, "Communication");
                Assert.Equal("Even", settings.Parity);
                Assert.Equal(TestApp.Port, settings.PortCom);
            }
            finally
            {
                settings.PathOffline = string.Empty;
                settings.Verbose = false;
            }
        }

        [Theory]
        [InlineData(false, "", "", "", "scomSlaveAddrRequired scomPortComRequired")]
        [InlineData(true, "1", "COM10", "", "scomBaudRateRequired")]
        [InlineData(true, "1", "COM10", "19200", "")]
        public void ComParamViewModel_RequiresSlaveAndPort_AndTheLineSettingsOnlyWhenShown(
            bool advanced, string slave, string port, string baudRate, string expectedKeys)
        {
            var viewModel = new ComParamViewModel
            {
                AdvancedGroupVisible = advanced, SlaveAddressText = slave, PortComSelected = port,
                BaudRateText = baudRate, DataBitsText = "8", ParityText = "Even", StopBitsText = "1"
            };

            var errors = (List<string>)typeof(ComParamViewModel)
                .GetMethod("GetDataEntryErrors", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(viewModel, null);

            Assert.Equal(expectedKeys.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(TestApp.T), errors);
        }

        private static ConfigurationFileDescriptor Descriptor(string item, string confFile) =>
            new ConfigurationFileDescriptor { DataType = "ESM", Item = item, ConfFile = confFile, Drive = "D", ChkSum = 42 };
    }
}
