/*
 * Writes a translation unit's final translated text into its object text range, turning embedded
 * HTML and semantic tokens into visible text, style spans and semantic operations. The text is
 * parsed in two stages, and span and operation offsets are remapped twice so they index into the
 * decoded string that is actually written. After writing, styles and operations are applied to the
 * same range. The range text is then read back and rewritten once if markup is still visible.
 * Units with no object text range take the plain-unit path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace RentaZa
{
    public partial class Ribbon1
    {

    private void Translate2ApplyPass3ObjectUnit(Translate2CellUnit unit, Translate2Diagnostics diagnostics)
    {
        // A null unit is also handed to the plain-unit path, so this method only continues with a
        // real object range.
        if (unit == null || unit.ObjectTextRange == null)
        {
            Translate2ApplyPass3PlainUnit(unit, diagnostics);
            return;
        }

        // Prefers FinalTranslated, then LockedTranslatedText, and falls back to an empty string so
        // the parsers never see null.
        var cleanFinal = unit.FinalTranslated ?? unit.LockedTranslatedText ?? string.Empty;
        Translate2HtmlParseResult parseResult;
        if (!Translate2TryParseHtml(cleanFinal, out parseResult))
        {
            // If the HTML cannot be parsed, tags are stripped and entities decoded, and the style
            // list is left empty, so the unit keeps its text but loses its formatting.
            parseResult = new Translate2HtmlParseResult
            {
                PlainTextWithSemanticTokens = Translate2StripHtmlTagsAndDecode(cleanFinal),
                StyleSpans = new List<Translate2StyleSpan>()
            };
            Translate2Log("Pass3", "html-parse-fallback line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
        }

        Translate2SemanticParseResult semanticParse;
        if (!Translate2TryParseSemanticTokens(parseResult.PlainTextWithSemanticTokens ?? string.Empty, out semanticParse))
        {
            semanticParse = Translate2SemanticParseResult.CreateFallback(parseResult.PlainTextWithSemanticTokens ?? string.Empty);
            Translate2Log("Pass3", "semantic-parse-fallback line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
        }

        var tokenizedToFinalIndex = semanticParse.TokenizedIndexToFinalIndex;
        // Style spans were measured on the text that still holds semantic tokens, so they are
        // shifted to positions in the token-free text, bounded by the tokenized text's length.
        var tokenAwareStyleSpans = Translate2RemapStyleSpans(parseResult.StyleSpans, tokenizedToFinalIndex, (parseResult.PlainTextWithSemanticTokens ?? string.Empty).Length);
        var semanticOps = Translate2NormalizeSemanticOps(semanticParse.SemanticOps);

        string decodedVisible;
        // Break tokens are decoded here, and the returned map gives a second remap, so spans and
        // operations point into decodedVisible, the exact string written at the next step.
        var finalToDecodedIndex = Translate2BuildBreakTokenDecodeMap(semanticParse.VisiblePlainText ?? string.Empty, out decodedVisible);
        var styleSpans = Translate2RemapStyleSpans(tokenAwareStyleSpans, finalToDecodedIndex, (semanticParse.VisiblePlainText ?? string.Empty).Length);
        var remappedSemanticOps = Translate2RemapSemanticOps(semanticOps, finalToDecodedIndex, (semanticParse.VisiblePlainText ?? string.Empty).Length);

        Translate2LogVerbose("Pass3.Plan",
            "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
            ", target=" + Translate2DescribeUnitTarget(unit) +
            ", inputFinal=" + Translate2TruncateForPayload(cleanFinal) +
            ", plainTextWithTokens=" + Translate2TruncateForPayload(parseResult.PlainTextWithSemanticTokens) +
            ", decodedVisible=" + Translate2TruncateForPayload(decodedVisible) +
            ", styleSpans=" + (styleSpans != null ? styleSpans.Count : 0).ToString(CultureInfo.InvariantCulture) +
            ", semanticOps=" + (remappedSemanticOps != null ? remappedSemanticOps.Count : 0).ToString(CultureInfo.InvariantCulture));

        try
        {
            // The text must be written before styles and operations are applied, because their
            // offsets refer to this string.
            unit.ObjectTextRange.Text = decodedVisible ?? string.Empty;
        }
        catch (Exception ex)
        {
            // A write failure aborts the unit, with the target description added, before any
            // styling is attempted.
            throw new InvalidOperationException("Failed to write translated text to " + Translate2DescribeUnitTarget(unit) + ": " + ex.Message, ex);
        }

        Translate2ApplyObjectStyleSpans(unit.ObjectTextRange, styleSpans, decodedVisible ?? string.Empty, diagnostics, unit);
        Translate2ApplyObjectSemanticOps(unit.ObjectTextRange, remappedSemanticOps, decodedVisible ?? string.Empty, diagnostics, unit);

        // Reads the range back instead of reusing decodedVisible, so the residual-markup check
        // sees what the range actually holds after styling.
        var finalVisible = Convert.ToString(unit.ObjectTextRange.Text) ?? string.Empty;
        Translate2LogVerbose("Pass3.AfterWrite",
            "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
            ", target=" + Translate2DescribeUnitTarget(unit) +
            ", finalVisible=" + Translate2TruncateForPayload(finalVisible));

        if (Translate2ContainsResidualMarkup(finalVisible))
        {
            Translate2Log("Pass3", "residual-markup line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
            var cleanedVisible = Translate2ForceVisibleMarkupCleanup(finalVisible);
            // The range is rewritten only when cleanup actually changed the text.
            if (!string.Equals(cleanedVisible, finalVisible, StringComparison.Ordinal))
            {
                try
                {
                    unit.ObjectTextRange.Text = cleanedVisible ?? string.Empty;
                    Translate2Log("Pass3", "residual-markup-cleanup-applied line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
                }
                catch (Exception ex)
                {
                    // A failed cleanup does not abort the unit; it is counted as a formatting
                    // downgrade and logged.
                    diagnostics.Pass3FormattingDowngrades++;
                    Translate2Log("Pass3", "residual-markup-cleanup-failed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit) + " msg=" + ex.Message);
                }
            }
        }
        Translate2Log("Pass3", "completed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
    }
    }
}
