/*
 * Turns an Office TextRange2 run's font into a RunFormattingInfo, with flags for bold, italic,
 * underline and strike plus a CSS-style inline string for color, highlight and size.
 */
using System.Collections.Generic;
using Microsoft.Office.Core;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private RunFormattingInfo GetRunFormatting(TextRange2 run)
        {
            RunFormattingInfo runFormattingInfo = new RunFormattingInfo();
            if (run == null)
            {
                // A null run returns an empty info object, not null.
                return runFormattingInfo;
            }
            try
            {
                dynamic font = run.Font;
                runFormattingInfo.Bold = ReadBoolLikeProperty(font, "Bold");
                runFormattingInfo.Italic = ReadBoolLikeProperty(font, "Italic");
                runFormattingInfo.Underline = ReadUnderline(font);
                // Several property spellings are tried and OR-ed, so any one reading true marks
                // the run as struck.
                runFormattingInfo.Strike = ReadBoolLikeProperty(font, "Strike") || ReadBoolLikeProperty(font, "Strikethrough") || ReadBoolLikeProperty(font, "StrikeThrough");
                runFormattingInfo.DoubleStrike = ReadBoolLikeProperty(font, "DoubleStrike") || ReadBoolLikeProperty(font, "DoubleStrikeThrough");
                List<string> styleParts = new List<string>();
                string fontColorHex = ReadFontColorHex(font);
                if (!string.IsNullOrWhiteSpace(fontColorHex))
                {
                    styleParts.Add("color:" + fontColorHex + ";");
                }
                string fontHighlightColorHex = ReadFontHighlightColorHex(font);
                if (!string.IsNullOrWhiteSpace(fontHighlightColorHex))
                {
                    styleParts.Add("background-color:" + fontHighlightColorHex + ";");
                }
                double size = ReadDoubleProperty(font, "Size");
                if (size > 0.0)
                {
                    // Invariant culture with 0.## gives 11.5 as font-size:11.5pt; and 12.0 as
                    // font-size:12pt;.
                    styleParts.Add("font-size:" + size.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "pt;");
                }
                // Parts are joined with spaces, and the style is empty when none were found.
                runFormattingInfo.SpanStyle = string.Join(" ", styleParts.ToArray());
            }
            catch
            {
            }
            // Exceptions are swallowed, so fields set before a failure are kept.
            return runFormattingInfo;
        }
    }
}
