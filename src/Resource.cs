using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;

namespace Pelritro.Jaltelio.Commissining.App
{
    /// <summary>
    /// The program's images, embedded in the assembly from the Resources folder. Each call gives
    /// a new object, which the caller may keep or dispose.
    /// </summary>
    public static class Resource
    {
        #region Manifest names

        private const string LOGO_RESOURCE_NAME = "Pelritro.Jaltelio.Commissining.App.Resources.Jaltelio_Logo.ico";
        private const string WALLPAPER_RESOURCE_NAME = "Pelritro.Jaltelio.Commissining.App.Resources.Jaltelio_wallpaper.png";

        #endregion

        #region Images

        /// <summary>
        /// The window icon and logo.
        /// </summary>
        public static Icon Jaltelio_Logo
        {
            get
            {
                using (Stream stream = OpenResource(LOGO_RESOURCE_NAME))
                {
                    return new Icon(stream);
                }
            }
        }

        /// <summary>
        /// The main window background.
        /// </summary>
        public static Image Jaltelio_wallpaper
        {
            get
            {
                using (Stream stream = OpenResource(WALLPAPER_RESOURCE_NAME))
                using (Image image = Image.FromStream(stream))
                {
                    // A copy, because an image read from a stream needs that stream for its whole
                    // life.
                    return new Bitmap(image);
                }
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Opens an embedded resource by its manifest name (the LogicalName in the project file).
        /// </summary>
        private static Stream OpenResource(string name)
        {
            Stream stream = typeof(Resource).Assembly.GetManifestResourceStream(name);

            if (stream == null)
            {
                throw new MissingManifestResourceException("Embedded resource not found: " + name);
            }

            return stream;
        }

        #endregion
    }
}
