/*
 * Reads two font traits from Office text runs, a highlight colour as "#RRGGBB" or null and
 * superscript/subscript flags from the baseline offset, turning any COM failure into the default
 * result.
 */
using Microsoft.Office.Core;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private string ReadFontHighlightColorHex(dynamic font)
        {
            try
            {
                dynamic highlight = font.Highlight;
                if (highlight == null) return null;
                try
                {
                    if (SafeToInt(highlight.Type) == -2) return null;  // msoColorTypeMixed — mixed highlight within a run, treat as none
                }
                catch { }
                int rgb = SafeToInt(highlight.RGB);
                // An RGB of zero counts as no highlight, so a pure black highlight also yields
                // null.
                if (rgb == 0) return null;
                // FromOle reads the red channel from the low byte, so 0x0000FF becomes "#FF0000".
                System.Drawing.Color color = System.Drawing.ColorTranslator.FromOle(rgb);
                return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            }
            catch { return null; }
        }

        private void TryGetRunScriptFlags(TextRange2 run, out bool isSup, out bool isSub)
        {
            // Both flags start false, so a null run or a failed read reports neither.
            isSup = false;
            isSub = false;
            if (run == null) return;
            try
            {
                dynamic font = run.Font;
                double baselineOffset = ReadDoubleProperty(font, "BaselineOffset");
                // Offsets within plus or minus BaselineThreshold set neither flag, and at most one
                // flag can be set.
                if (baselineOffset > BaselineThreshold) { isSup = true; }
                else if (baselineOffset < -BaselineThreshold) { isSub = true; }
            }
            catch { }
        }
    }
}
