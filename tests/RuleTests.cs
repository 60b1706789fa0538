/*
 * Checks the rules the main-window jobs rest on directly, without driving the window: Intel HEX
 * record errors, IniFile editing, duplicate handling in SettingsDataService and ComParamViewModel
 * entry validation. The shared TestApp serves only as a scratch folder and a source of translated
 * texts.
 */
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

        /// <summary>
        /// Each bad record is followed by an end-of-file record, so the error comes from the record
        /// itself. The first record's bytes sum to 0Eh, whose two's complement is F2h. The second
        /// record holds 16 bytes at 0008h and ends at 0018h, past the 0x10 given to Parse.
        /// </summary>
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
            File.WriteAllLines(path, new[] { "; comment", "[First]", "Key = old", "Other=1", "", "[Second]", "Key=2" });
            var ini = new IniFile(path);

            // Keys and sections match without regard to case: key/first rewrites the existing line
            // under the new casing and without spaces, Added goes at the end of [First] before its
            // blank line, and Third is appended as a new section.
            ini.Write("key", "new", "first");
            ini.Write("Added", "3", "First");
            ini.Write("Fresh", "4", "Third");

            Assert.Equal(new[] { "; comment", "[First]", "key=new", "Other=1", "Added=3", "", "[Second]", "Key=2", "[Third]", "Fresh=4" },
                File.ReadAllLines(path));
            Assert.Equal("2", ini.Read("KEY", "second"));
        }

        [Fact]
        public void SettingsDataService_FindsTheDuplicates_AndKeepsTheFirstOfEachPumpAndFile()
        {
            var list = new List<ConfigurationFileDescriptor>
            {
                Descriptor("A", "P101_a.mot"), Descriptor("A", "P102_b.mot"), Descriptor("B", "P101_a.mot"), Descriptor("A", "P101_a.mot")
            };
            SettingsDataService service = SettingsDataService.Instance;

            // list[3] repeats pump A with P101_a.mot, the pair of list[0], so it is the only
            // duplicate; by pump the first A and the first B are kept, by file the first P101_a
            // and the P102_b.
            Assert.Same(list[3], Assert.Single(service.CheckDuplicates(list)));
            Assert.Equal(new[] { list[0], list[2] }, service.DistinctObjectsByPumpCode(list));
            Assert.Equal(new[] { list[0], list[1] }, service.DistinctObjectsByFileName(list));
        }

        [Fact]
        public void ComParamViewModel_RequiresSlaveAndPort_AndNoLineSettingWhileTheyAreHidden()
        {
            var viewModel = new ComParamViewModel
            {
                AdvancedGroupVisible = false, SlaveAddressText = "", PortComSelected = "",
                BaudRateText = "", DataBitsText = "", ParityText = "", StopBitsText = ""
            };

            // GetDataEntryErrors is private and is reached by reflection; with the advanced group
            // hidden the four empty line settings add no error, leaving slave address then port.
            var errors = (List<string>)typeof(ComParamViewModel)
                .GetMethod("GetDataEntryErrors", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(viewModel, null);

            Assert.Equal(new[] { TestApp.T("scomSlaveAddrRequired"), TestApp.T("scomPortComRequired") }, errors);
        }

        private static ConfigurationFileDescriptor Descriptor(string item, string confFile) =>
            new ConfigurationFileDescriptor { DataType = "ESM", Item = item, ConfFile = confFile, Drive = "D", ChkSum = 42 };
    }
}
