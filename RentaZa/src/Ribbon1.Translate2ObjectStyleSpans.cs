/*
 * Applies character formatting from a list of style spans (bold, italic, underline, strike, size
 * and colour) to an Office TextRange2 that already holds a final string. The spans go through
 * Translate2MergeAdjacentStyleSpans first. The underline of the whole range is then reset as a
 * baseline. Each span's zero-based StartIndex is mapped to a one-based Characters range, and the
 * span is formatted one attribute at a time. Each Office call is wrapped so that a failure loses
 * only that attribute or span, and formats that cannot be reproduced are counted in
 * diagnostics.Pass3FormattingDowngrades and logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace RentaZa
{
public partial class Ribbon1
{
        /// <summary>
        /// Span offsets and the baseline length are measured against finalText, so it has to match
        /// the text now in textRange; unit only supplies the line number and target for log lines.
        /// </summary>
        private void Translate2ApplyObjectStyleSpans(Microsoft.Office.Core.TextRange2 textRange, List<Translate2StyleSpan> spans, string finalText, Translate2Diagnostics diagnostics, Translate2CellUnit unit)
        {
            // With a null range, no spans or empty text, the method returns without touching the
            // range, the log or diagnostics.
            if (textRange == null || spans == null || spans.Count == 0 || string.IsNullOrEmpty(finalText))
            {
                return;
            }
            // Only the merged list is applied and counted in the log; the incoming spans list is
            // not used again.
            List<Translate2StyleSpan> mergedSpans = Translate2MergeAdjacentStyleSpans(spans);
            bool underlineCleared = false;
            try
            {
                // Characters is one-based, so [1, finalText.Length] covers the whole final text.
                // Clearing underline here leaves only spans flagged Underline underlined; bold,
                // italic, strike, size and colour are not reset.
                dynamic wholeRange = textRange.Characters[1, finalText.Length];
                if (wholeRange != null)
                {
                    dynamic font = wholeRange.Font;
                    if (font != null)
                    {
                        try
                        {
                            font.Underline = Microsoft.Office.Core.MsoTriState.msoFalse;
                            underlineCleared = true;
                        }
                        catch
                        {
                            // This runs when setting Underline throws. If both attempts fail, the
                            // baseline is left as it was and underlineCleared stays false, which
                            // shows only in the log.
                            try
                            {
                                font.UnderlineStyle = 0;
                                underlineCleared = true;
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            Translate2LogVerbose("Pass3.ObjectStyle", "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", baselineUnderlineCleared=" + underlineCleared.ToString(CultureInfo.InvariantCulture) + ", styleSpanCount=" + mergedSpans.Count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < mergedSpans.Count; i++)
            {
                Translate2StyleSpan span = mergedSpans[i];
                // Unusable spans are skipped; for example, with a 10-character finalText, a span
                // with StartIndex 10, StartIndex -1 or Length 0 is dropped.
                if (span == null || span.Style == null || span.Length <= 0 || span.StartIndex < 0 || span.StartIndex >= finalText.Length)
                {
                    continue;
                }
                // A span that runs past the end is clamped: with length 10, StartIndex 7 and
                // Length 5 give spanLength 3, so characters 8 to 10 are formatted.
                int spanLength = Math.Min(span.Length, finalText.Length - span.StartIndex);
                if (spanLength <= 0)
                {
                    continue;
                }
                try
                {
                    // StartIndex is zero-based while Characters is one-based, hence the +1.
                    dynamic spanRange = textRange.Characters[span.StartIndex + 1, spanLength];
                    if (spanRange == null)
                    {
                        continue;
                    }
                    dynamic spanFont = spanRange.Font;
                    if (spanFont == null)
                    {
                        continue;
                    }
                    // spanText feeds only the log line, and its bounds test keeps Substring from
                    // throwing.
                    string spanText = ((span.StartIndex >= 0 && span.StartIndex + spanLength <= finalText.Length) ? finalText.Substring(span.StartIndex, spanLength) : string.Empty);
                    Translate2LogVerbose("Pass3.ObjectSpan", "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", start=" + span.StartIndex.ToString(CultureInfo.InvariantCulture) + ", length=" + spanLength.ToString(CultureInfo.InvariantCulture) + ", underline=" + span.Style.Underline.ToString(CultureInfo.InvariantCulture) + ", spanText=" + Translate2TruncateForPayload(spanText));
                    // Each attribute has its own try, so a failing one is logged and the rest of
                    // the span is still formatted; attributes are only switched on, never off.
                    if (span.Style.Bold)
                    {
                        try
                        {
                            spanFont.Bold = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch (Exception ex)
                        {
                            Translate2LogBestEffortFailure("Pass3.ObjectSpan bold-apply", ex);
                        }
                    }
                    if (span.Style.Italic)
                    {
                        try
                        {
                            spanFont.Italic = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch (Exception ex)
                        {
                            Translate2LogBestEffortFailure("Pass3.ObjectSpan italic-apply", ex);
                        }
                    }
                    if (span.Style.Underline)
                    {
                        try
                        {
                            spanFont.Underline = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch
                        {
                            try
                            {
                                // This is the fallback when the Underline property is rejected.
                                // 2 is msoUnderlineSingleLine; 1 would underline the words only.
                                spanFont.UnderlineStyle = 2;
                            }
                            catch (Exception ex)
                            {
                                Translate2LogBestEffortFailure("Pass3.ObjectSpan underline-style-apply", ex);
                            }
                        }
                    }
                    // DoubleStrike is applied as a single strike, trying Strike first and then
                    // Strikethrough.
                    if (span.Style.Strike || span.Style.DoubleStrike)
                    {
                        try
                        {
                            spanFont.Strike = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch
                        {
                            try
                            {
                                spanFont.Strikethrough = Microsoft.Office.Core.MsoTriState.msoTrue;
                            }
                            catch (Exception ex)
                            {
                                Translate2LogBestEffortFailure("Pass3.ObjectSpan strike-fallback-apply", ex);
                            }
                        }
                        // The downgrade is counted even when neither strike property could be set.
                        if (span.Style.DoubleStrike)
                        {
                            diagnostics.Pass3FormattingDowngrades++;
                            Translate2Log("Pass3", "downgrade double-strike->strike " + Translate2DescribeUnitTarget(unit));
                        }
                    }
                    // A zero or negative size is ignored and the range keeps its current size.
                    if (span.Style.FontSizePt.HasValue && span.Style.FontSizePt.Value > 0.0)
                    {
                        try
                        {
                            spanFont.Size = span.Style.FontSizePt.Value;
                        }
                        catch (Exception ex)
                        {
                            Translate2LogBestEffortFailure("Pass3.ObjectSpan size-apply", ex);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(span.Style.FontColorHex))
                    {
                        // When the hex string does not convert, colouring is skipped without a
                        // downgrade count.
                        int? fontColor = Translate2HexToOleColor(span.Style.FontColorHex);
                        if (fontColor.HasValue)
                        {
                            try
                            {
                                // Fill.ForeColor.RGB is preferred, and Color is used only when no
                                // fill is exposed; if reading Fill throws, the catch retries with
                                // Color.
                                if (spanFont.Fill != null && spanFont.Fill.ForeColor != null)
                                {
                                    spanFont.Fill.ForeColor.RGB = fontColor.Value;
                                }
                                else
                                {
                                    spanFont.Color = fontColor.Value;
                                }
                            }
                            catch
                            {
                                try
                                {
                                    spanFont.Color = fontColor.Value;
                                }
                                catch (Exception ex)
                                {
                                    Translate2LogBestEffortFailure("Pass3.ObjectSpan color-fallback-apply", ex);
                                }
                            }
                        }
                    }
                    // A background colour is never applied to a span; each such span only adds a
                    // downgrade and a log line.
                    if (!string.IsNullOrWhiteSpace(span.Style.BackgroundColorHex))
                    {
                        diagnostics.Pass3FormattingDowngrades++;
                        Translate2Log("Pass3", "downgrade partial-background-skip line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
                    }
                }
                catch (Exception ex)
                {
                    // A failure that the per-attribute handlers do not catch, such as getting the
                    // range or font, counts one downgrade for the span, and the loop moves on to
                    // the next span.
                    diagnostics.Pass3FormattingDowngrades++;
                    Translate2Log("Pass3", "style-span-apply-failed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit) + " msg=" + ex.Message);
                }
            }
        }
    }
}
