/*
 * Converts a System.Drawing image into the OLE IPictureDisp that Office ribbon image callbacks
 * expect, returning null for a null image.
 */
using System.Drawing;
using System.Windows.Forms;
using stdole;

namespace CalraTor.OfficeAddins.Core
{
    public static class RibbonImageHelper
    {
        public static IPictureDisp ToPictureDisp(Image image)
        {
            if (image == null)
            {
                return null;
            }

            return PictureConverter.ToPictureDisp(image);
        }

        /// <summary>
        /// Derives from AxHost only to reach its protected static GetIPictureDispFromPicture. The
        /// private constructor keeps the class from being instantiated.
        /// </summary>
        private sealed class PictureConverter : AxHost
        {
            private PictureConverter()
                : base(string.Empty)
            {
            }

            public static IPictureDisp ToPictureDisp(Image image)
            {
                return (IPictureDisp)GetIPictureDispFromPicture(image);
            }
        }
    }
}
