/*
 * Works out one RGB background colour from a Word shading object that is read through late
 * binding. Each shading property is read in its own try block, so a throwing or unconvertible read
 * only marks that value unusable and never aborts the method. The texture value then decides
 * whether the foreground or the background colour is returned.
 */
namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Returns false with rgb left at 0 when no colour applies, including when shading is null.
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
                // A texture equal to 9999999 counts as no pattern, so neither texture branch runs
                // and only the final background check applies.
                hasPattern = TryConvertInt32(shading.Texture, out pattern) && pattern != 9999999;
            }
            catch
            {
                pattern = 0;
            }

            int backgroundColor = 0;
            bool backgroundColorOk = false;
            try
            {
                backgroundColorOk = TryConvertInt32(shading.BackgroundPatternColor, out backgroundColor) && backgroundColor != 9999999;
            }
            catch
            {
                backgroundColor = 0;
            }

            int backgroundColorIndex = 0;
            bool backgroundColorIndexOk = false;
            try
            {
                // The colour indexes and their flags are read but never used in choosing the result.
                backgroundColorIndexOk = TryConvertInt32(shading.BackgroundPatternColorIndex, out backgroundColorIndex) && backgroundColorIndex != 9999999;
            }
            catch
            {
                backgroundColorIndex = 0;
            }

            int foregroundColor = 0;
            bool foregroundColorOk = false;
            try
            {
                foregroundColorOk = TryConvertInt32(shading.ForegroundPatternColor, out foregroundColor) && foregroundColor != 9999999;
            }
            catch
            {
                foregroundColor = 0;
            }

            int foregroundColorIndex = 0;
            bool foregroundColorIndexOk = false;
            try
            {
                foregroundColorIndexOk = TryConvertInt32(shading.ForegroundPatternColorIndex, out foregroundColorIndex) && foregroundColorIndex != 9999999;
            }
            catch
            {
                foregroundColorIndex = 0;
            }

            // A colour is used only if it both converted and passes IsWordSpecifiedColor.
            bool useBackground = backgroundColorOk && IsWordSpecifiedColor(backgroundColor);
            bool useForeground = foregroundColorOk && IsWordSpecifiedColor(foregroundColor);

            // With texture 0 the foreground is ignored, so a shading with only a foreground colour
            // returns false here.
            if (hasPattern && pattern == 0)
            {
                if (useBackground)
                {
                    rgb = WordColorToRgb(backgroundColor);
                    return true;
                }
                return false;
            }

            // Texture 1000 prefers the foreground. If neither colour is usable, control falls
            // through to the background check below, which then also fails.
            if (hasPattern && pattern == 1000)
            {
                if (useForeground)
                {
                    rgb = WordColorToRgb(foregroundColor);
                    return true;
                }
                if (useBackground)
                {
                    rgb = WordColorToRgb(backgroundColor);
                    return true;
                }
            }

            // Any other texture, or an unreadable one, uses the background only; for example,
            // texture 500 with just a foreground colour returns false.
            if (useBackground)
            {
                rgb = WordColorToRgb(backgroundColor);
                return true;
            }
            return false;
        }
    }
}
