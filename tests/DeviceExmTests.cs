using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pelritro.Jaltelio.Commissining.App.Tests.Support;
using Pelritro.Jaltelio.Devices;
using Xunit;
using ReturnCode = Pelritro.Jaltelio.Devices.Device_eXM.eDevice_eXM_ReturnCode;

namespace Pelritro.Jaltelio.Commissining.App.Tests
{
    /// <summary>Device_eXM uploading Intel HEX files written by the test into the drive stand-in.</summary>
    public class DeviceExmTests
    {
        private const string FileName = "X900_test_image.hex";
        private readonly TestApp _app;

        public DeviceExmTests(TestApp app)
        {
            _app = app;
        }

        [Fact]
        public void Upload_ErasesTheBlocks_AndWritesTheHexDataIntoTheDrive()
        {
            const int address = 0x0C0010;
            byte[] second = Firmware.Pattern(0x300, 2);

            // The second upload over the first one only succeeds when the blocks were erased.
            Assert.Equal(ReturnCode.eDevice_eXM_ReturnCode_OK, Upload(address, Firmware.Pattern(0x300, 1), null).Item1);
            Assert.Equal(ReturnCode.eDevice_eXM_ReturnCode_OK, Upload(address, second, null).Item1);

            byte[] memory = _app.Memory();
            Assert.Equal(second, memory.Skip(address).Take(second.Length));
            Assert.All(memory.Skip(address & ~0xFFF).Take(0x10), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void Upload_StoppedAfterTheFirstPage_EndsWithTheStopCode()
        {
            const int address = 0x0B0000;
            byte[] data = Firmware.Pattern(0x800, 3);

            var result = Upload(address, data, handler =>
                handler.ProgramUploadProgressCallBlack += percent => handler.StopFirmwareUpload |= percent > 0);

            Assert.Equal(ReturnCode.eDevice_eXM_ReturnCode_STOPPED, result.Item1);
            byte[] memory = _app.Memory();
            Assert.Equal(data[0], memory[address]);
            Assert.Equal(0xFF, memory[address + data.Length - 1]);
        }

        private Tuple<ReturnCode, string> Upload(int address, byte[] data, Action<Device_eXM> prepare)
        {
            string source = Path.Combine(_app.WorkDir, "exm-source");
            Directory.CreateDirectory(source);
            File.WriteAllLines(Path.Combine(source, FileName), Firmware.IntelHex(address, data));

            using (var handler = new Device_eXM(TestApp.Port, "19200", "1", Path.Combine(_app.WorkDir, "exm-bin"), false))
            {
                prepare?.Invoke(handler);
                Assert.Equal(ReturnCode.eDevice_eXM_ReturnCode_OK, handler.CopyBinFiles(source, new List<string> { FileName }).Item1);
                return handler.UploadFirmware().Result;
            }
        }
    }
}
