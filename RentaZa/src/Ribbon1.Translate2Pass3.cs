/*
 * Writes a translated unit's final text to its target as the third pass. The raw text is parsed
 * from HTML into tokenized plain text plus style spans, then semantic tokens are parsed into
 * visible text and ops, and break tokens are decoded. Each stage yields an index map that spans
 * and ops are remapped through, so their positions match the decoded text. Cell units get the
 * text, then spans, then ops, followed by a read-back check that strips leftover markup. Units
 * without a cell go to the object-text or plain-text path, and the plain path writes only text,
 * counting dropped formatting as a downgrade.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

namespace RentaZa
{
    public partial class Ribbon1
    {
/// <summary>
/// Entry point for one unit. A null unit is ignored. Throws InvalidOperationException if the first
/// text write fails, while a failed markup cleanup is only counted.
/// </summary>
private void Translate2ApplyPass3(Translate2CellUnit unit, Translate2Diagnostics diagnostics)
{
    if (unit == null)
    {
        return;
    }

    // Without a cell, an ObjectTextRange takes precedence over the plain-text action path.
    if (unit.Cell == null)
    {
        if (unit.ObjectTextRange != null)
        {
            Translate2ApplyPass3ObjectUnit(unit, diagnostics);
            return;
        }

        Translate2ApplyPass3PlainUnit(unit, diagnostics);
        return;
    }

    // FinalTranslated wins, then LockedTranslatedText, then empty, so every parser below receives
    // a non-null string.
    string finalRawText = unit.FinalTranslated ?? unit.LockedTranslatedText ?? string.Empty;

    Translate2HtmlParseResult htmlResult;
    // On HTML parse failure, tags are stripped and the text is decoded with no style spans.
    // Formatting is lost, but the text still flows through semantic parsing.
    if (!Translate2TryParseHtml(finalRawText, out htmlResult))
    {
        htmlResult = new Translate2HtmlParseResult
        {
            PlainTextWithSemanticTokens = Translate2StripHtmlTagsAndDecode(finalRawText),
            StyleSpans = new List<Translate2StyleSpan>()
        };
        Translate2Log("Pass3", "html-parse-fallback line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
    }

    Translate2SemanticParseResult semanticResult;
    // A failed semantic parse falls back to a result built from the tokenized text, so the write
    // still proceeds.
    if (!Translate2TryParseSemanticTokens(htmlResult.PlainTextWithSemanticTokens ?? string.Empty, out semanticResult))
    {
        semanticResult = Translate2SemanticParseResult.CreateFallback(htmlResult.PlainTextWithSemanticTokens ?? string.Empty);
        Translate2Log("Pass3", "semantic-parse-fallback line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
    }

    // Spans were measured against the tokenized text. TokenizedIndexToFinalIndex moves them onto
    // VisiblePlainText, with the tokenized length as the source bound.
    List<Translate2StyleSpan> tokenizedStyleSpans = Translate2RemapStyleSpans(
        htmlResult.StyleSpans,
        semanticResult.TokenizedIndexToFinalIndex,
        (htmlResult.PlainTextWithSemanticTokens ?? string.Empty).Length);

    // Ops are normalized before remapping, so the remap sees their normalized positions.
    List<Translate2SemanticOp> normalizedOps = Translate2NormalizeSemanticOps(semanticResult.SemanticOps);
    string decodedVisibleText;
    // decodeMap maps VisiblePlainText indices onto decodedVisibleText. It must be applied after
    // the token map, because each map only accepts indices from its own source text.
    int[] decodeMap = Translate2BuildBreakTokenDecodeMap(semanticResult.VisiblePlainText ?? string.Empty, out decodedVisibleText);

    List<Translate2StyleSpan> finalStyleSpans = Translate2RemapStyleSpans(
        tokenizedStyleSpans,
        decodeMap,
        (semanticResult.VisiblePlainText ?? string.Empty).Length);

    // Ops come straight from the semantic parse, so they are already in VisiblePlainText indices
    // and need only the decode map.
    List<Translate2SemanticOp> finalOps = Translate2RemapSemanticOps(
        normalizedOps,
        decodeMap,
        (semanticResult.VisiblePlainText ?? string.Empty).Length);

    Translate2LogVerbose("Pass3.Plan",
        "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
        ", target=" + Translate2DescribeUnitTarget(unit) +
        ", inputFinal=" + Translate2TruncateForPayload(finalRawText) +
        ", plainTextWithTokens=" + Translate2TruncateForPayload(htmlResult.PlainTextWithSemanticTokens) +
        ", decodedVisible=" + Translate2TruncateForPayload(decodedVisibleText) +
        ", styleSpans=" + (finalStyleSpans == null ? 0 : finalStyleSpans.Count).ToString(CultureInfo.InvariantCulture) +
        ", semanticOps=" + (finalOps == null ? 0 : finalOps.Count).ToString(CultureInfo.InvariantCulture));

    // Plain text first, then formatting layers.
    try
    {
        // The value is written before any character formatting, because spans and ops index into
        // exactly this text.
        unit.Cell.Value2 = decodedVisibleText ?? string.Empty;
    }
    catch (Exception ex)
    {
        // The cell description is added to the message, and the original exception is kept as the
        // inner exception.
        throw new InvalidOperationException("Failed to write translated text to " + Translate2DescribeCell(unit.Cell) + ": " + ex.Message, ex);
    }

    // Style spans first, then semantic ops.
    Translate2ApplyStyleSpans(unit.Cell, finalStyleSpans, decodedVisibleText ?? string.Empty, diagnostics, unit);
    Translate2ApplySemanticOps(unit.Cell, finalOps, decodedVisibleText ?? string.Empty, diagnostics, unit);

    // The value is read back from the cell rather than reusing decodedVisibleText, so the check
    // sees what the formatting steps actually left.
    var writtenCheck = Convert.ToString(unit.Cell.Value2) ?? string.Empty;
    Translate2LogVerbose("Pass3.AfterWrite", "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
        ", target=" + Translate2DescribeUnitTarget(unit) +
        ", finalVisible=" + Translate2TruncateForPayload(writtenCheck));

    if (Translate2ContainsResidualMarkup(writtenCheck))
    {
        Translate2Log("Pass3", "residual-markup line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
            " target=" + Translate2DescribeUnitTarget(unit));

        // Cleanup is forced on the visible string itself, after parsing has already failed to
        // remove the markup.
        var cleaned = Translate2ForceVisibleMarkupCleanup(writtenCheck);
        // The cell is rewritten only when cleanup changed the string, so an unchanged value is not
        // written a second time.
        if (!string.Equals(cleaned, writtenCheck, StringComparison.Ordinal))
        {
            // Strip stale hyperlink objects before overwriting the cell value
            try
            {
                var hyperlinks = unit.Cell.Hyperlinks;
                // Hyperlink removal is best effort. Any failure is swallowed and the value rewrite
                // still runs.
                if (hyperlinks != null && hyperlinks.Count > 0) { hyperlinks.Delete(); }
            }
            catch { }

            try
            {
                unit.Cell.Value2 = cleaned ?? string.Empty;
                // writtenCheck is refreshed so it holds the cell's current value after the
                // rewrite.
                writtenCheck = Convert.ToString(unit.Cell.Value2) ?? string.Empty;
                Translate2Log("Pass3", "residual-markup-cleanup-applied line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
                    " target=" + Translate2DescribeUnitTarget(unit));
            }
            catch (Exception ex)
            {
                // A failed cleanup does not throw. The cell keeps the markup text and the failure
                // counts as a formatting downgrade.
                diagnostics.Pass3FormattingDowngrades++;
                Translate2Log("Pass3", "residual-markup-cleanup-failed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
                    " target=" + Translate2DescribeUnitTarget(unit) +
                    " msg=" + ex.Message);
            }
        }
    }

    Translate2Log("Pass3", "completed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
}

/// <summary>
/// Path for targets that only expose ApplyPlainTextAction. Without that action the unit is skipped
/// silently, with no log and no downgrade.
/// </summary>
private void Translate2ApplyPass3PlainUnit(Translate2CellUnit unit, Translate2Diagnostics diagnostics)
{
    if (unit == null || unit.ApplyPlainTextAction == null)
    {
        return;
    }

    string finalRawText = unit.FinalTranslated ?? unit.LockedTranslatedText ?? string.Empty;

    Translate2HtmlParseResult htmlResult;
    if (!Translate2TryParseHtml(finalRawText, out htmlResult))
    {
        htmlResult = new Translate2HtmlParseResult
        {
            PlainTextWithSemanticTokens = Translate2StripHtmlTagsAndDecode(finalRawText),
            StyleSpans = new List<Translate2StyleSpan>()
        };
        Translate2Log("Pass3", "html-parse-fallback line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
    }

    Translate2SemanticParseResult semanticResult;
    if (!Translate2TryParseSemanticTokens(htmlResult.PlainTextWithSemanticTokens ?? string.Empty, out semanticResult))
    {
        semanticResult = Translate2SemanticParseResult.CreateFallback(htmlResult.PlainTextWithSemanticTokens ?? string.Empty);
        Translate2Log("Pass3", "semantic-parse-fallback line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
    }

    string decodedVisibleText;
    // Only the decoded text is needed here. The map is discarded because no spans or ops are
    // remapped on this path.
    Translate2BuildBreakTokenDecodeMap(semanticResult.VisiblePlainText ?? string.Empty, out decodedVisibleText);

    Translate2LogVerbose("Pass3.Plan",
        "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
        ", target=" + Translate2DescribeUnitTarget(unit) +
        ", inputFinal=" + Translate2TruncateForPayload(finalRawText) +
        ", plainTextWithTokens=" + Translate2TruncateForPayload(htmlResult.PlainTextWithSemanticTokens) +
        ", decodedVisible=" + Translate2TruncateForPayload(decodedVisibleText) +
        ", styleSpans=" + (htmlResult.StyleSpans == null ? 0 : htmlResult.StyleSpans.Count).ToString(CultureInfo.InvariantCulture) +
        ", semanticOps=" + (semanticResult.SemanticOps == null ? 0 : semanticResult.SemanticOps.Count).ToString(CultureInfo.InvariantCulture));

    try
    {
        // Only the visible plain text is applied here; style and semantic plans are logged
        // but not materialized for targets without a cell character formatting model.
        unit.ApplyPlainTextAction(decodedVisibleText ?? string.Empty);
        Translate2LogVerbose("Pass3.AfterWrite", "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
            ", target=" + Translate2DescribeUnitTarget(unit) +
            ", appliedVisible=" + Translate2TruncateForPayload(decodedVisibleText));
    }
    catch (Exception ex)
    {
        // Unlike the cell path, the target is described through Translate2DescribeUnitTarget,
        // since there is no cell.
        throw new InvalidOperationException("Failed to write translated text to " + Translate2DescribeUnitTarget(unit) + ": " + ex.Message, ex);
    }

    int styleSpanCount = htmlResult.StyleSpans == null ? 0 : htmlResult.StyleSpans.Count;
    int semanticOpCount = semanticResult.SemanticOps == null ? 0 : semanticResult.SemanticOps.Count;
    // The downgrade is counted once per unit, whatever the amount of formatting. For example, 3
    // spans and 0 ops add 1, while 0 spans and 0 ops add nothing.
    if (styleSpanCount > 0 || semanticOpCount > 0)
    {
        diagnostics.Pass3FormattingDowngrades++;
        Translate2Log("Pass3",
            "formatting-downgrade plain-unit line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
            " target=" + Translate2DescribeUnitTarget(unit) +
            " styleSpans=" + styleSpanCount.ToString(CultureInfo.InvariantCulture) +
            " semanticOps=" + semanticOpCount.ToString(CultureInfo.InvariantCulture));
    }

    Translate2Log("Pass3", "completed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
}
    }
}
