/*
 * Plain data holder of six settable strings with no validation or logic; each stays null until
 * assigned.
 */
namespace Pelritro.Jaltelio.Commissining.App.Views
{
    public class PumpCodeBinding
    {
        public string DataType { get; set; }
        public string Item { get; set; }
        public string Description { get; set; }
        public string ConfFile { get; set; }
        public string Drive { get; set; }
        /// <summary>
        /// Stored on its own rather than built from Item or Description, so changing those leaves
        /// it unchanged.
        /// </summary>
        public string FullItemDescription { get; set; }
    }
}
