namespace Pelritro.Jaltelio.Commissining.App.Model
{
    /// <summary>
    /// One entry of the firmware registry JSON: a file name, where to download it from and its
    /// CRC-32.
    /// </summary>
    public class FirmwareFileDescriptor
    {
        #region Properties

        public string Name { get; set; }

        public string Uri { get; set; }

        public uint Crc32 { get; set; }

        #endregion
    }
}
