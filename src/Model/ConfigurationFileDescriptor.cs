namespace Pelritro.Jaltelio.Commissining.App.Model
{
    /// <summary>
    /// One entry of the configuration database JSON: a pump (Item) and one of the conf files that
    /// are uploaded into its drive. A pump with several conf files has one entry for each.
    /// </summary>
    public class ConfigurationFileDescriptor
    {
        #region Properties

        /// <summary>
        /// "ESM" (uploaded through the bootloader) or "EXM".
        /// </summary>
        public string DataType { get; set; }

        /// <summary>
        /// The pump code.
        /// </summary>
        public string Item { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The conf file name, a letter and 3 digits first (e.g. "P101_esm_main.mot"); the digits
        /// give the upload order.
        /// </summary>
        public string ConfFile { get; set; }

        /// <summary>
        /// The drive code shown to the user before an upload.
        /// </summary>
        public string Drive { get; set; }

        /// <summary>
        /// CRC-32 (zlib/IEEE) of the conf file.
        /// </summary>
        public uint ChkSum { get; set; }

        #endregion
    }
}
