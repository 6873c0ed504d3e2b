/*
 * Formats part of a unit's text range as superscript, subscript or hyperlink through late-bound
 * dynamic calls on the range object. The span's zero-based start becomes a one-based character
 * range, and the span kind picks the handler. Exceptions from these range calls are caught,
 * counted in SemanticApplyFailures and logged rather than rethrown.
 */
using System;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private void ApplySemanticSpanBestEffort(
            Translate2Unit unit,
            SemanticSpan span,
            Translate2Diagnostics diagnostics)
        {
            // A missing unit, range or span, or a span of zero or negative length, is skipped
            // without counting a failure.
            if (unit == null || unit.Range == null || span == null || span.Length <= 0)
                return;

            try
            {
                // get_Characters takes a one-based start, so a span with StartIndex 0 and Length 3
                // asks for characters 1 through 3.
                dynamic range = unit.Range.get_Characters(span.StartIndex + 1, span.Length);
                if (range == null)
                    return;

                // Any other span kind leaves the range unchanged.
                if (span.Kind == SemanticSpanKind.Superscript)
                    TryApplyBaselineOffset(range, SuperscriptBaselineOffset, "superscript", diagnostics, unit);
                else if (span.Kind == SemanticSpanKind.Subscript)
                    TryApplyBaselineOffset(range, SubscriptBaselineOffset, "subscript", diagnostics, unit);
                else if (span.Kind == SemanticSpanKind.Hyperlink)
                    TryApplyHyperlink(range, span, diagnostics, unit);
            }
            catch (Exception ex)
            {
                diagnostics.SemanticApplyFailures++;
                LogDebug(
                    "Pass 3 semantic apply failed for line " +
                    unit.LineNumber +
                    " at " +
                    span.StartIndex +
                    ":" +
                    span.Length +
                    " - " +
                    ex.Message);
            }
        }

        private void TryApplyBaselineOffset(
            object range,
            double offset,
            string label,
            Translate2Diagnostics diagnostics,
            Translate2Unit unit)
        {
            try
            {
                dynamic font = ((dynamic)range).Font;
                // A false result is counted as a failure here, while an exception from reading
                // Font is counted in the catch below instead.
                if (!TrySetDynamicProperty(font, "BaselineOffset", offset, label, diagnostics, unit))
                    diagnostics.SemanticApplyFailures++;
            }
            catch (Exception ex)
            {
                diagnostics.SemanticApplyFailures++;
                LogDebug("Pass 3 line " + unit.LineNumber + ": " + label + " failed - " + ex.Message);
            }
        }
    }
}
