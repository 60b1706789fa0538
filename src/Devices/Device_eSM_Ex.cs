namespace Pelritro.Jaltelio.Devices
{
    /// <summary>
    /// Waits of the bootloader exchanges, after a write and before the read that follows (ESM flow
    /// of MainViewModel and Device_eXM).
    /// </summary>
    public static class Device_eSM_Ex
    {
        #region Delays

        /// <summary>After a short message: the message, its handling and one converter latency (16 ms).</summary>
        public const int ShortDelayMs = 20;

        /// <summary>After a page program: 259 bytes on the wire at 115200 baud, the programming and one converter latency.</summary>
        public const int MediumDelayMs = 60;

        /// <summary>Before reading an answer: the previous command may still be running, doubled for margin.</summary>
        public const int LongDelayMs = 120;

        #endregion
    }
}
