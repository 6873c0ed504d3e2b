namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Returns true only when a usable background colour was found; rgb stays 0 whenever this
        /// returns false.
        /// </summary>
        private static bool TryReadWordBackgroundRgbFromShading(dynamic shading, out int rgb)
        {
            rgb = 0;
            if (shading == null)
            {
                return false;
            }

            int pattern = 0;
            bool hasPattern = false;
            try
            {
                // Any COM or binder failure leaves the value marked unusable, and 9999999 is
                // rejected so it never reaches the colour conversion.
                hasPattern = TryConvertInt32(shading.Texture, out pattern) && pattern != 9999999;
            }
            catch
            {
                pattern = 0;
            }

            int cvPrimary = 0;
            bool primaryOk = false;
            try
            {
                primaryOk = TryConvertInt32(shading.BackgroundPatternColor, out cvPrimary) && cvPrimary != 9999999;
            }
            catch
            {
                cvPrimary = 0;
            }

            int cvAlt = 0;
            bool altOk = false;
            try
            {
                // cvAlt, fgAlt and their flags are read but never used in choosing the result.
                altOk = TryConvertInt32(shading.BackgroundPatternColorIndex, out cvAlt) && cvAlt != 9999999;
            }
            catch
            {
                cvAlt = 0;
            }

            int fgPrimary = 0;
            bool fgOkPrimary = false;
            try
            {
                fgOkPrimary = TryConvertInt32(shading.ForegroundPatternColor, out fgPrimary) && fgPrimary != 9999999;
            }
            catch
            {
                fgPrimary = 0;
            }

            int fgAlt = 0;
            bool fgOkAlt = false;
            try
            {
                fgOkAlt = TryConvertInt32(shading.ForegroundPatternColorIndex, out fgAlt) && fgAlt != 9999999;
            }
            catch
            {
                fgAlt = 0;
            }

            bool useBackground = primaryOk && IsWordSpecifiedColor(cvPrimary);
            bool useForeground = fgOkPrimary && IsWordSpecifiedColor(fgPrimary);

            // Pattern 0 shows only the background colour, so without a usable background there is
            // no colour to report.
            if (hasPattern && pattern == 0)
            {
                if (useBackground)
                {
                    rgb = WordColorToRgb(cvPrimary);
                    return true;
                }
                return false;
            }

            // For pattern 1000 the foreground colour wins, then the background; if neither is
            // usable, fall through to the general background check below.
            if (hasPattern && pattern == 1000)
            {
                if (useForeground)
                {
                    rgb = WordColorToRgb(fgPrimary);
                    return true;
                }
                if (useBackground)
                {
                    rgb = WordColorToRgb(cvPrimary);
                    return true;
                }
            }

            if (useBackground)
            {
                rgb = WordColorToRgb(cvPrimary);
                return true;
            }
            return false;
        }
    }
}
