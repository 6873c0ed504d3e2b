/*
 * Parses inline CSS style text into a StyleState, and moves style spans measured over tokenized
 * text onto the visible text that remains once the semantic plan's deletion ranges are removed.
 * RemapStyleSpansToVisibleText first builds a per-character index map with
 * BuildTokenizedToVisibleIndexMap. It then walks each source span, cuts it into contiguous visible
 * runs that FlushRemappedStyleSegment emits, and finally joins touching runs of equal style with
 * MergeAdjacentStyleSpans. The current run's start and end are shared by ref, with -1 and -2
 * marking an empty run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        /// <summary>
        /// Declarations are applied in order, so a later valid one overrides an earlier one.
        /// Unknown keys and values that fail to parse are skipped and leave the existing style
        /// values untouched.
        /// </summary>
        private void ApplySpanStyleAttribute(string styleAttr, StyleState style)
        {
            if (style == null || string.IsNullOrWhiteSpace(styleAttr)) return;

            string[] parts = styleAttr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                // The split stops at the first colon, so "color: a:b" yields the key "color" and
                // the value "a:b".
                string[] kv = part.Split(new[] { ':' }, 2);
                if (kv.Length != 2) continue;

                string key = (kv[0] ?? string.Empty).Trim();
                string value = (kv[1] ?? string.Empty).Trim();

                if (key.Equals("color", StringComparison.OrdinalIgnoreCase))
                {
                    int colorOle;
                    if (TryParseHexColorToOle(value, out colorOle))
                    {
                        style.FontColorOle = colorOle;
                    }
                }
                else if (key.Equals("background-color", StringComparison.OrdinalIgnoreCase))
                {
                    int colorOle;
                    if (TryParseHexColorToOle(value, out colorOle))
                    {
                        style.BackgroundColorOle = colorOle;
                    }
                }
                else if (key.Equals("font-size", StringComparison.OrdinalIgnoreCase))
                {
                    double size;
                    // A trailing "pt" is stripped, so "12pt" parses as 12. The invariant culture
                    // makes "10.5" parse the same in every locale. Zero, negative, or other-unit
                    // values such as "12px" are ignored.
                    if (double.TryParse(
                        value.EndsWith("pt", StringComparison.OrdinalIgnoreCase)
                            ? value.Substring(0, value.Length - 2)
                            : value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out size) && size > 0)
                    {
                        style.FontSizePt = size;
                    }
                }
            }
        }

        /// <summary>
        /// Spans are sorted by start, and null or empty ones are dropped. A span that begins
        /// exactly where the previous kept span ends, and has an equal style, extends that span
        /// instead of being added.
        /// </summary>
        private List<StyleSpan> MergeAdjacentStyleSpans(IEnumerable<StyleSpan> spans)
        {
            List<StyleSpan> merged = new List<StyleSpan>();
            if (spans == null) return merged;

            foreach (StyleSpan span in spans.OrderBy(s => s.StartIndex))
            {
                if (span == null || span.Length <= 0) continue;

                if (merged.Count > 0)
                {
                    StyleSpan last = merged[merged.Count - 1];
                    // Only exactly touching spans are joined. Overlapping spans, or spans with a
                    // gap between them, stay separate.
                    if (last.StartIndex + last.Length == span.StartIndex && last.StyleEquals(span))
                    {
                        // This grows the kept span object itself, so the caller's instance is
                        // modified.
                        last.Length += span.Length;
                        continue;
                    }
                }

                merged.Add(span);
            }

            return merged;
        }

        /// <summary>
        /// Returns an empty list when there are no spans, the length is zero or less, or every
        /// character is deleted.
        /// </summary>
        private List<StyleSpan> RemapStyleSpansToVisibleText(
            IList<StyleSpan> styleSpans,
            SemanticPlan semanticPlan,
            int tokenizedLength)
        {
            List<StyleSpan> remapped = new List<StyleSpan>();
            if (styleSpans == null || styleSpans.Count == 0 || tokenizedLength <= 0) return remapped;

            int visibleLength;
            int[] tokenizedToVisible = BuildTokenizedToVisibleIndexMap(semanticPlan, tokenizedLength, out visibleLength);
            if (tokenizedToVisible == null || visibleLength <= 0) return remapped;

            foreach (StyleSpan sourceSpan in styleSpans)
            {
                if (sourceSpan == null || sourceSpan.Length <= 0) continue;
                // The span is clamped to the tokenized bounds, so out-of-range parts are cut off.
                int start = Math.Max(0, sourceSpan.StartIndex);
                int end = Math.Min(tokenizedLength, sourceSpan.StartIndex + sourceSpan.Length);
                if (end <= start) continue;

                // -1 and -2 mean "no open run". They are chosen so that the end is below the start
                // and the flush adds nothing.
                int segmentStart = -1;
                int segmentEnd = -2;
                for (int i = start; i < end; i++)
                {
                    int mappedIndex = tokenizedToVisible[i];
                    // A deleted character closes the current run. For example, with index 2
                    // deleted from five characters, the map is [0,1,-1,2,3]. A span covering 0..5
                    // then gives runs 0-1 and 2-3, which the final merge joins into start 0,
                    // length 4.
                    if (mappedIndex < 0)
                    {
                        FlushRemappedStyleSegment(remapped, sourceSpan, ref segmentStart, ref segmentEnd);
                        continue;
                    }

                    if (segmentStart < 0)
                    {
                        segmentStart = mappedIndex;
                        segmentEnd = mappedIndex;
                        continue;
                    }

                    if (mappedIndex == segmentEnd + 1)
                    {
                        segmentEnd = mappedIndex;
                        continue;
                    }

                    // Any jump in visible index closes the run and starts a new one at this
                    // character.
                    FlushRemappedStyleSegment(remapped, sourceSpan, ref segmentStart, ref segmentEnd);
                    segmentStart = mappedIndex;
                    segmentEnd = mappedIndex;
                }

                FlushRemappedStyleSegment(remapped, sourceSpan, ref segmentStart, ref segmentEnd);
            }

            return MergeAdjacentStyleSpans(remapped);
        }

        private int[] BuildTokenizedToVisibleIndexMap(SemanticPlan semanticPlan, int tokenizedLength, out int visibleLength)
        {
            visibleLength = 0;
            if (tokenizedLength <= 0) return null;

            // Deletion ranges may overlap, because marking a character twice has no extra effect.
            // Ranges are clamped to the tokenized length.
            bool[] deleted = new bool[tokenizedLength];
            if (semanticPlan != null && semanticPlan.DeletionRanges != null)
            {
                foreach (TextDeletionRange range in semanticPlan.DeletionRanges)
                {
                    if (range == null || range.Length <= 0) continue;
                    int start = Math.Max(0, range.StartIndex);
                    int end = Math.Min(tokenizedLength, range.StartIndex + range.Length);
                    for (int i = start; i < end; i++) deleted[i] = true;
                }
            }

            int[] tokenizedToVisible = new int[tokenizedLength];
            for (int i = 0; i < tokenizedLength; i++)
            {
                if (deleted[i])
                {
                    tokenizedToVisible[i] = -1;
                    continue;
                }

                // The visible index equals the count of non-deleted characters before i. The final
                // count becomes visibleLength.
                tokenizedToVisible[i] = visibleLength;
                visibleLength += 1;
            }

            return tokenizedToVisible;
        }

        /// <summary>
        /// Segment bounds are inclusive, so the length is end minus start plus one. The run and its
        /// sentinel are reset in every case, so the next character always opens a fresh run.
        /// </summary>
        private static void FlushRemappedStyleSegment(List<StyleSpan> output, StyleSpan sourceSpan, ref int segmentStart, ref int segmentEnd)
        {
            if (output == null || sourceSpan == null)
            {
                segmentStart = -1;
                segmentEnd = -2;
                return;
            }

            if (segmentStart >= 0 && segmentEnd >= segmentStart)
            {
                // The new span copies every style field from the source span, so remapped pieces
                // keep the source's formatting.
                output.Add(new StyleSpan
                {
                    StartIndex = segmentStart,
                    Length = segmentEnd - segmentStart + 1,
                    Bold = sourceSpan.Bold,
                    Italic = sourceSpan.Italic,
                    Underline = sourceSpan.Underline,
                    Strike = sourceSpan.Strike,
                    DoubleStrike = sourceSpan.DoubleStrike,
                    FontSizePt = sourceSpan.FontSizePt,
                    FontColorOle = sourceSpan.FontColorOle,
                    BackgroundColorOle = sourceSpan.BackgroundColorOle
                });
            }

            segmentStart = -1;
            segmentEnd = -2;
        }
    }
}
