/*
 * Changes the font size of every part of a TextRange2 by `step`, descending from the whole range
 * to paragraphs, runs and single characters and stopping at the first level that works. Each level
 * reads its collection count and items through `dynamic`, with 1-based indexing. Any exception is
 * turned into a count of 0 or a null item, so a failing part is skipped rather than ending the
 * scaling.
 */
using Microsoft.Office.Core;

namespace RentaZa
{
    public partial class Ribbon1
    {
        #region TextRange2 font scaling

        /// <summary>
        /// Each fallback runs only when the level above it reports that nothing was handled, so a
        /// range is scaled at just one level.
        /// </summary>
        private void ScaleTextRange2Fonts(TextRange2 textRange, int step)
        {
            if (textRange == null)
            {
                return;
            }

            if (TryScaleDynamicFont(GetDynamicFont(textRange), step))
            {
                return;
            }

            if (ScaleTextRange2Paragraphs(textRange, step))
            {
                return;
            }

            if (ScaleTextRange2Runs(textRange, step))
            {
                return;
            }

            ScaleTextRange2Characters(textRange, step);
        }

        private bool ScaleTextRange2Paragraphs(TextRange2 textRange, int step)
        {
            int paragraphCount;
            try
            {
                dynamic dynamicRange = textRange;
                // If reading the count throws, the count stays 0, the method returns false, and
                // the caller falls back to runs.
                paragraphCount = SafeToInt(dynamicRange.Paragraphs != null ? dynamicRange.Paragraphs.Count : 0);
            }
            catch
            {
                paragraphCount = 0;
            }

            if (paragraphCount <= 0)
            {
                return false;
            }

            bool scaledAnyParagraph = false;
            for (int i = 1; i <= paragraphCount; i++)
            {
                TextRange2 paragraph = null;
                try
                {
                    dynamic dynamicRange = textRange;
                    // `Paragraphs[i, 1]` asks for one paragraph starting at the 1-based index `i`.
                    paragraph = (TextRange2)dynamicRange.Paragraphs[i, 1];
                }
                catch
                {
                    paragraph = null;
                }

                if (paragraph == null)
                {
                    continue;
                }

                // This is set once the paragraph is retrieved and before any scaling is tried, so
                // true means paragraphs existed, not that their fonts changed.
                scaledAnyParagraph = true;
                // Each paragraph gets its own chain: its whole font first, then its runs, then its
                // characters. For example, if the paragraph's font call returns false and it has
                // two runs, the runs are scaled instead.
                if (!TryScaleDynamicFont(GetDynamicFont(paragraph), step) && !ScaleTextRange2Runs(paragraph, step))
                {
                    ScaleTextRange2Characters(paragraph, step);
                }
            }

            return scaledAnyParagraph;
        }

        private bool ScaleTextRange2Runs(Microsoft.Office.Core.TextRange2 textRange, int step)
        {

            int runCount = 0;
            try
            {
                runCount = SafeToInt(((dynamic)textRange).Runs != null ? ((dynamic)textRange).Runs.Count : 0);
            }
            catch
            {
                runCount = 0;
            }

            if (runCount <= 0)
            {
                return false;
            }

            bool scaledAnyRun = false;

            for (int runIndex = 1; runIndex <= runCount; runIndex++)
            {
                Microsoft.Office.Core.TextRange2 runRange = null;
                try
                {
                    // A run that cannot be fetched stays null and is skipped, while the other runs
                    // are still tried.
                    runRange = (Microsoft.Office.Core.TextRange2)((dynamic)textRange).Runs[runIndex, 1];
                }
                catch
                {
                    runRange = null;
                }

                if (runRange != null)
                {
                    scaledAnyRun = true;

                    if (!TryScaleDynamicFont(GetDynamicFont(runRange), step))
                    {
                        ScaleTextRange2Characters(runRange, step);
                    }
                }
            }

            return scaledAnyRun;
        }

        private void ScaleTextRange2Characters(Microsoft.Office.Core.TextRange2 textRange, int step)
        {
            // Characters are visited by 1-based index from 1 to this length, so a length of 0
            // scales nothing.
            int textLength = SafeToInt(GetDynamicTextRangeLength(textRange));

            for (int characterIndex = 1; characterIndex <= textLength; characterIndex++)
            {
                object characterRange = null;
                try
                {
                    characterRange = ((dynamic)textRange).Characters[characterIndex, 1];
                }
                catch
                {
                    characterRange = null;
                }

                if (characterRange != null)
                {
                    // The result is ignored, so a character whose font cannot be scaled keeps its
                    // size.
                    TryScaleDynamicFont(GetDynamicFont(characterRange), step);
                }
            }
        }

        #endregion
    }
}
