namespace RentaZa
{
    public partial class Ribbon1
    {
        // ============================================================
        // TEXTRANGE2 INLINE FORMATTING HELPERS
        // ============================================================

        // Returns true if the TextRange2 shows inline formatting:
        // more than one run, or mixed bold, italic, underline, strike,
        // size or color on its font.
        private static bool Translate2HasInlineFormattingVariationForObjectText(
    Microsoft.Office.Core.TextRange2 textRange)
        {
            // With no range there is nothing to inspect, which counts as no mixed formatting.
            if (textRange == null)
                return false;

            // Run errors are swallowed on their own, so a failure here still lets the font checks
            // below run.
            try
            {
                // Runs tell you how many distinct formatting chunks exist.
                // If there is more than one run, the text is at least partly formatted differently.
                dynamic runs = textRange.Runs;
                if (runs != null)
                {
                    // The count comes back as an object from the late-bound call and is converted
                    // before the comparison. Zero or one run falls through to the font checks.
                    int runCount = Translate2ObjectToInt(runs.Count);   // works like any collection
                    if (runCount > 1)
                        return true;
                }
            }
            catch
            {
                // Runs not supported or something went wrong – ignore
            }

            // Now check the main font properties directly.
            //    Think of this as "looking at the label and ink" of the text.
            //    If bold, italic, underline, strike, size, or color are mixed(meaning inconsistent formatting), we treat it as inline formatting.
            try
            {
                // Font is read through dynamic binding, so a member the COM object lacks throws
                // here at run time. The outer catch then returns false, and the checks after it
                // are skipped.
                dynamic font = textRange.Font;
                // A missing font is treated like uniform formatting.
                if (font == null)
                    return false;

                // Bold
                if (Translate2IsMsoMixed(font.Bold))
                    return true;

                // Italic
                if (Translate2IsMsoMixed(font.Italic))
                    return true;

                // Underline
                if (Translate2IsMsoMixed(font.UnderlineStyle))
                    return true;

                // Strikethrough, under any of its property names
                if (Translate2IsMsoMixed(font.Strike) ||
                    Translate2IsMsoMixed(font.Strikethrough) ||
                    Translate2IsMsoMixed(font.StrikeThrough))
                    return true;

                // Font size – mixed sizes only
                if (Translate2IsMsoMixed(font.Size))
                    return true;

                // Font color – use Font.Fill.ForeColor.RGB, mixed only
                try
                {
                    // Color gets its own try, so a failure on Fill or ForeColor only drops the
                    // color check and does not undo a result already reached.
                    if (font.Fill != null && font.Fill.ForeColor != null &&
                        Translate2IsMsoMixed(font.Fill.ForeColor.RGB))
                        return true;
                }
                catch
                {
                    // some Windows types throw – just ignore and treat color as not mixed
                }

                // Reached only when the run count was at most one and no font property checked
                // here counted as mixed.
                return false;
            }
            catch
            {
                // Font property not supported here
                return false;
            }
        }
    }
}
