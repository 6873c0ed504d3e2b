/*
 * Applies a hyperlink span to a text range through dynamic calls, and counts and logs each failure
 * in the diagnostics instead of throwing. It narrows to the span's characters within the unit's
 * selection range when it can, tries that range first, and then falls back to the caller's range.
 */
using System;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private void TryApplyHyperlink(dynamic range, SemanticSpan span, Translate2Diagnostics diagnostics, Translate2Unit unit)
        {
            // A missing span or blank URL counts as an apply failure, not a silent skip.
            if (span == null || string.IsNullOrWhiteSpace(span.Url))
            {
                diagnostics.SemanticApplyFailures++;
                LogDebug("Pass 3 line " + unit?.LineNumber + ": hyperlink skipped (empty URL).");
                return;
            }

            try
            {
                dynamic targetRange = range;
                if (unit != null && unit.SelectionTextRange != null)
                {
                    try
                    {
                        // The +1 turns the span's start into the one-based position given to
                        // get_Characters, so StartIndex 0 and Length 5 select characters 1 through
                        // 5.
                        targetRange = unit.SelectionTextRange.get_Characters(span.StartIndex + 1, span.Length);
                    }
                    catch
                    {
                        // If slicing throws, the whole selection range is used, so the link may
                        // cover more text than the span.
                        targetRange = unit.SelectionTextRange;
                    }
                }

                string url = (span.Url ?? string.Empty).Trim();
                if (TryApplyHyperlinkViaActionSettings(targetRange, url, diagnostics, unit, span))
                    return;

                // The caller's range is retried only when it is a different object, which avoids a
                // second identical attempt.
                if (!ReferenceEquals(targetRange, range)
                    && TryApplyHyperlinkViaActionSettings(range, url, diagnostics, unit, span))
                    return;

                diagnostics.SemanticApplyFailures++;
                LogDebug("Pass 3 line " + unit?.LineNumber + ": hyperlink apply failed (ActionSettings unavailable).");
            }
            catch (Exception ex)
            {
                diagnostics.SemanticApplyFailures++;
                LogDebug("Pass 3 line " + unit?.LineNumber + ": hyperlink apply failed - " + ex.Message);
            }
        }
    }
}
