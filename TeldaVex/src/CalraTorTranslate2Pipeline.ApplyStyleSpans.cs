/*
 * Applies a list of style spans as character formatting onto a unit's Office text range, working
 * through late-bound dynamic font objects. It first clears bold, italic, underline and strike on
 * the whole range, but only for the attributes that at least one span sets, so text outside any
 * span loses them. It then sets each span's attributes on its own character sub-range.
 * TrySetDynamicProperty returns whether a write succeeded, which lets the code try an alternate
 * property name. Per-span exceptions, double-strike downgrades and skipped backgrounds are counted
 * in the shared diagnostics object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Core = Microsoft.Office.Core;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        /// <summary>
        /// When the unit, its range or the span list is missing, or the list is empty, the method
        /// returns before any reset, so the range keeps its current formatting.
        /// </summary>
        private void ApplyStyleSpansBestEffort(Translate2Unit unit, IList<StyleSpan> styleSpans, Translate2Diagnostics diagnostics)
        {
            if (unit == null || unit.Range == null || styleSpans == null || styleSpans.Count == 0)
            {
                return;
            }

            try
            {
                // Null entries are ignored. Only attributes that some span uses are reset: if the
                // spans set only Italic, existing bold on the range is left as it is.
                bool anyBold = styleSpans.Any(s => s != null && s.Bold);
                bool anyItalic = styleSpans.Any(s => s != null && s.Italic);
                bool anyUnderline = styleSpans.Any(s => s != null && s.Underline);
                bool anyStrike = styleSpans.Any(s => s != null && (s.Strike || s.DoubleStrike));
                if (anyBold || anyItalic || anyUnderline || anyStrike)
                {
                    dynamic font = unit.Range.Font;
                    if (anyBold)
                    {
                        TrySetDynamicProperty(font, "Bold", Core.MsoTriState.msoFalse, "bold-reset", diagnostics, unit);
                    }

                    if (anyItalic)
                    {
                        TrySetDynamicProperty(font, "Italic", Core.MsoTriState.msoFalse, "italic-reset", diagnostics, unit);
                    }

                    // UnderlineStyle is tried first, and the tri-state Underline property is
                    // written only when that attempt reports failure. Strike and Strikethrough
                    // below follow the same order.
                    if (anyUnderline &&
                        !TrySetDynamicProperty(font, "UnderlineStyle", (int)Core.MsoTextUnderlineType.msoNoUnderline, "underline-reset", diagnostics, unit))
                    {
                        TrySetDynamicProperty(font, "Underline", Core.MsoTriState.msoFalse, "underline-reset", diagnostics, unit);
                    }

                    if (anyStrike &&
                        !TrySetDynamicProperty(font, "Strike", Core.MsoTriState.msoFalse, "strike-reset", diagnostics, unit))
                    {
                        TrySetDynamicProperty(font, "Strikethrough", Core.MsoTriState.msoFalse, "strike-reset", diagnostics, unit);
                    }
                }
            }
            catch
            {
                // Whole-range reset is best-effort; per-span application remains authoritative.
            }

            // Spans are applied independently and in list order, so a later span writes over an
            // earlier one where they overlap.
            foreach (StyleSpan span in styleSpans)
            {
                // Null spans and spans with zero or negative length are skipped, so no sub-range
                // is requested for them.
                if (span == null || span.Length <= 0)
                {
                    continue;
                }

                try
                {
                    // StartIndex is zero-based, while get_Characters takes a one-based start. A
                    // span with StartIndex 0 and Length 5 therefore covers characters 1 to 5.
                    dynamic spanRange = unit.Range.get_Characters(span.StartIndex + 1, span.Length);
                    dynamic spanFont = spanRange.Font;
                    if (span.Bold)
                    {
                        TrySetDynamicProperty(spanFont, "Bold", Core.MsoTriState.msoTrue, "bold", diagnostics, unit);
                    }

                    if (span.Italic)
                    {
                        TrySetDynamicProperty(spanFont, "Italic", Core.MsoTriState.msoTrue, "italic", diagnostics, unit);
                    }

                    // UnderlineStyle 2 is msoUnderlineSingleLine; 1 would underline the words only.
                    if (span.Underline &&
                        !TrySetDynamicProperty(spanFont, "UnderlineStyle", 2, "underline", diagnostics, unit))
                    {
                        TrySetDynamicProperty(spanFont, "Underline", Core.MsoTriState.msoTrue, "underline", diagnostics, unit);
                    }

                    if (span.Strike || span.DoubleStrike)
                    {
                        // Double strike is never set here. It is applied as single strike and
                        // counted, so the loss still shows in the diagnostics.
                        if (span.DoubleStrike)
                        {
                            diagnostics.DowngradedDoubleStrikeCount++;
                            LogDebug("Pass 3 line " + unit.LineNumber + ": double strike downgraded to strike.");
                        }

                        if (!TrySetDynamicProperty(spanFont, "Strike", Core.MsoTriState.msoTrue, "strike", diagnostics, unit))
                        {
                            TrySetDynamicProperty(spanFont, "Strikethrough", Core.MsoTriState.msoTrue, "strike", diagnostics, unit);
                        }
                    }

                    if (span.FontSizePt.HasValue)
                    {
                        TrySetDynamicProperty(spanFont, "Size", span.FontSizePt.Value, "font-size", diagnostics, unit);
                    }

                    if (span.FontColorOle.HasValue)
                    {
                        TryApplyFontColor(spanFont, span.FontColorOle.Value, diagnostics, unit);
                    }

                    if (span.BackgroundColorOle.HasValue)
                    {
                        // A failed background write does not undo the span's other formatting.
                        // Only the skip counter records it.
                        if (!TryApplyFontBackgroundColor(spanFont, span.BackgroundColorOle.Value, diagnostics, unit))
                        {
                            diagnostics.SkippedBackgroundFormattingCount++;
                            LogDebug("Pass 3 line " + unit.LineNumber + ": background color skipped (PowerPoint font highlight not available).");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception from any step of one span ends that span only. Attributes
                    // already written for it stay in place, and the loop moves on to the next
                    // span.
                    diagnostics.StyleSpanApplyFailures++;
                    LogDebug("Pass 3 style span failed for line " + unit.LineNumber + " at " + span.StartIndex + ":" + span.Length + " - " + ex.Message);
                }
            }
        }
    }
}
