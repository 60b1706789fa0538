namespace Pelritro.Jaltelio.Devices
{
    /// <summary>
    /// Timing of the bootloader exchanges (Renesas R8C/M16C standard serial I/O): the waits that the
    /// ESM flow of MainViewModel, and Device_eXM, make after a write and before the read that follows.
    /// SerialComm.Read returns at once what has arrived, so each wait must cover the bytes still on
    /// the wire, the work of the bootloader and the delivery of its answer, and no more.
    /// </summary>
    /// <remarks>
    /// Bootloader line: 115200 baud, 8N1, 10 bits a byte = 86.8 us a byte (about 11.5 bytes a ms).
    /// <list type="bullet">
    /// <item>ID check message, 12 bytes: 1.0 ms on the wire; read status (1 byte) and its answer
    /// (SRD, SRD1): 0.3 ms; version information answer, 8 bytes: 0.7 ms.</item>
    /// <item>Page program message, 259 bytes (41h, middle, high, 256 data bytes): 22.5 ms on the
    /// wire. SerialComm.Write returns when the bytes are queued, not sent, so the whole time is
    /// still ahead after the write.</item>
    /// <item>Programming a 256-byte page of R8C/M16C flash: some tens of us a byte or word, about
    /// 10..15 ms for the page.</item>
    /// <item>A USB to RS485 converter hands received bytes to the host at the end of its latency
    /// timer (16 ms by default for the common ones).</item>
    /// </list>
    /// Block erase (4 KiB: hundreds of ms) is not covered by these waits: the ESM flow chains two
    /// long waits and 100 ms before reading the status, and Device_eXM polls the ready bit of SRD.
    /// </remarks>
    public static class Device_eSM_Ex
    {
        #region Delays

        /// <summary>
        /// Wait after a short message that has no answer (ID check: 1.0 ms on the wire): the message
        /// and its handling by the bootloader, plus one converter latency (16 ms). 20 ms.
        /// </summary>
        public const int ShortDelayMs = 20;

        /// <summary>
        /// Wait after a page program message (and the clear status before it): 22.5 ms on the wire,
        /// about 15 ms of page programming at most, and one converter latency (16 ms), rounded up:
        /// 60 ms.
        /// </summary>
        public const int MediumDelayMs = 60;

        /// <summary>
        /// Wait before reading an answer (version information, read status): the request and the
        /// answer take under 1 ms on the wire, but the bootloader may still be finishing the previous
        /// command (a page: 22.5 ms + 15 ms) and the answer may wait a converter latency (16 ms):
        /// about 55 ms, doubled for margin: 120 ms.
        /// </summary>
        public const int LongDelayMs = 120;

        #endregion
    }
}
