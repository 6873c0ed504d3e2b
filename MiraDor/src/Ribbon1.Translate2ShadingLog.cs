/*
 * Turns a late-bound shading object into one log string naming its texture plus background and
 * foreground colors and color indices.
 */
namespace MiraDor
{
    public partial class Ribbon1
    {
        private static string DescribeTranslate2ShadingForLog(dynamic shading)
        {
            if (shading == null)
            {
                return "null";
            }
            // Only the two color properties pass asColor true; texture and index values pass
            // false, and every property is resolved at run time through dynamic.
            return "Texture=" + DescribeTranslate2WordRawIntForLog(shading.Texture, asColor: false)
                + ", Bg=" + DescribeTranslate2WordRawIntForLog(shading.BackgroundPatternColor, asColor: true)
                + ", BgIdx=" + DescribeTranslate2WordRawIntForLog(shading.BackgroundPatternColorIndex, asColor: false)
                + ", Fg=" + DescribeTranslate2WordRawIntForLog(shading.ForegroundPatternColor, asColor: true)
                + ", FgIdx=" + DescribeTranslate2WordRawIntForLog(shading.ForegroundPatternColorIndex, asColor: false);
        }
    }
}
