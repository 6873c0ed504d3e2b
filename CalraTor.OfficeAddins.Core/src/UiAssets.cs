using System.Drawing;
using System.Windows.Forms;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// The images and window icon the add-ins share. The product has no art here, so each image is
    /// a blank placeholder of the size its place needs. The images are created once and shared:
    /// callers must not dispose them.
    /// </summary>
    public static class UiAssets
    {
        private static readonly Color PlaceholderColor = Color.FromArgb(0x2B, 0x57, 0x9A);
        private static readonly Icon FormIcon = Icon.FromHandle(CreatePlaceholder(32).GetHicon());

        public static Image RibbonAppIconImage { get; } = CreatePlaceholder(32);

        public static Image RibbonLogoImage { get; } = CreatePlaceholder(32);

        public static Image Logo { get; } = CreatePlaceholder(64);

        /// <summary>
        /// Gives the form the shared window icon; its size, font and layout stay as the caller set
        /// them.
        /// </summary>
        public static void ApplyTo(Form form)
        {
            form.Icon = FormIcon;
        }

        private static Bitmap CreatePlaceholder(int size)
        {
            Bitmap bitmap = new Bitmap(size, size);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(PlaceholderColor);
            }

            return bitmap;
        }
    }
}
