using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;
using Microsoft.Win32;
namespace RentaZa
{
public partial class Ribbon1
{
        /// <summary>
        /// Reapplies captured character styles to the translated text of a drawing object. Spans
        /// are 0-based offsets into finalText, while TextRange2.Characters is 1-based, so every
        /// range start adds one. Each span and each attribute is applied on its own, and a failure
        /// skips only that attribute or span.
        /// </summary>
        private void Translate2ApplyObjectStyleSpans(Microsoft.Office.Core.TextRange2 textRange, List<Translate2StyleSpan> spans, string finalText, Translate2Diagnostics diagnostics, Translate2CellUnit unit)
        {
            // With no spans or no text there is nothing to restyle, so even the baseline underline
            // reset is skipped.
            if (textRange == null || spans == null || spans.Count == 0 || string.IsNullOrEmpty(finalText))
            {
                return;
            }
            // Adjacent spans are merged first, so fewer COM range calls are made and the logged
            // span count is the merged count.
            List<Translate2StyleSpan> list = Translate2MergeAdjacentStyleSpans(spans);
            bool flag = false;
            try
            {
                // Underline is cleared over the whole text first, because the translated text can
                // keep an underline from earlier text. Only spans marked underlined get it back
                // below. Without this reset, underline would spread to text that had none.
                dynamic val = textRange.Characters[1, finalText.Length];
                if (val != null)
                {
                    dynamic font = val.Font;
                    if (font != null)
                    {
                        try
                        {
                            // Setting Underline can throw on some font objects, so UnderlineStyle
                            // is tried next. The flag records whether either write worked.
                            font.Underline = Microsoft.Office.Core.MsoTriState.msoFalse;
                            flag = true;
                        }
                        catch
                        {
                            try
                            {
                                font.UnderlineStyle = 0;
                                flag = true;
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
            Translate2LogVerbose("Pass3.ObjectStyle", "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", baselineUnderlineCleared=" + flag.ToString(CultureInfo.InvariantCulture) + ", styleSpanCount=" + list.Count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < list.Count; i++)
            {
                Translate2StyleSpan translate2StyleSpan = list[i];
                // Spans that start past the end of the translated text are dropped. Translation
                // can make the text shorter than the original.
                if (translate2StyleSpan == null || translate2StyleSpan.Style == null || translate2StyleSpan.Length <= 0 || translate2StyleSpan.StartIndex < 0 || translate2StyleSpan.StartIndex >= finalText.Length)
                {
                    continue;
                }
                // A span is clipped to the text end. For example, start 8 and length 10 on a
                // 12-character text gives 4 characters.
                int num = Math.Min(translate2StyleSpan.Length, finalText.Length - translate2StyleSpan.StartIndex);
                if (num <= 0)
                {
                    continue;
                }
                try
                {
                    dynamic val2 = textRange.Characters[translate2StyleSpan.StartIndex + 1, num];
                    if (val2 == null)
                    {
                        continue;
                    }
                    dynamic font2 = val2.Font;
                    if (font2 == null)
                    {
                        continue;
                    }
                    // This text is only for the log line. The range check repeats the guard above,
                    // so the empty fallback is not reached.
                    string text = ((translate2StyleSpan.StartIndex >= 0 && translate2StyleSpan.StartIndex + num <= finalText.Length) ? finalText.Substring(translate2StyleSpan.StartIndex, num) : string.Empty);
                    Translate2LogVerbose("Pass3.ObjectSpan", "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", start=" + translate2StyleSpan.StartIndex.ToString(CultureInfo.InvariantCulture) + ", length=" + num.ToString(CultureInfo.InvariantCulture) + ", underline=" + translate2StyleSpan.Style.Underline.ToString(CultureInfo.InvariantCulture) + ", spanText=" + Translate2TruncateForPayload(text));
                    // Styles are only switched on, never off. Plain text relies on the text
                    // range's existing state, and only underline has a baseline reset.
                    if (translate2StyleSpan.Style.Bold)
                    {
                        try
                        {
                            font2.Bold = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch (Exception ex)
                        {
                            Translate2LogBestEffortFailure("Pass3.ObjectSpan bold-apply", ex);
                        }
                    }
                    if (translate2StyleSpan.Style.Italic)
                    {
                        try
                        {
                            font2.Italic = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch (Exception ex)
                        {
                            Translate2LogBestEffortFailure("Pass3.ObjectSpan italic-apply", ex);
                        }
                    }
                    if (translate2StyleSpan.Style.Underline)
                    {
                        try
                        {
                            font2.Underline = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch
                        {
                            try
                            {
                                // This is the fallback when the Underline property is rejected.
                                // 2 is msoUnderlineSingleLine; 1 would underline the words only.
                                font2.UnderlineStyle = 2;
                            }
                            catch (Exception ex)
                            {
                                Translate2LogBestEffortFailure("Pass3.ObjectSpan underline-style-apply", ex);
                            }
                        }
                    }
                    // Double strike is written as single strike. It is then counted as a
                    // downgrade, because the object font path here sets only one strike line.
                    if (translate2StyleSpan.Style.Strike || translate2StyleSpan.Style.DoubleStrike)
                    {
                        try
                        {
                            font2.Strike = Microsoft.Office.Core.MsoTriState.msoTrue;
                        }
                        catch
                        {
                            try
                            {
                                font2.Strikethrough = Microsoft.Office.Core.MsoTriState.msoTrue;
                            }
                            catch (Exception ex)
                            {
                                Translate2LogBestEffortFailure("Pass3.ObjectSpan strike-fallback-apply", ex);
                            }
                        }
                        if (translate2StyleSpan.Style.DoubleStrike)
                        {
                            Translate2Diagnostics translate2Diagnostics = diagnostics;
                            int pass3FormattingDowngrades = translate2Diagnostics.Pass3FormattingDowngrades;
                            translate2Diagnostics.Pass3FormattingDowngrades = pass3FormattingDowngrades + 1;
                            Translate2Log("Pass3", "downgrade double-strike->strike " + Translate2DescribeUnitTarget(unit));
                        }
                    }
                    // Zero or negative sizes are ignored, so the current size stays.
                    if (translate2StyleSpan.Style.FontSizePt.HasValue && translate2StyleSpan.Style.FontSizePt.Value > 0.0)
                    {
                        try
                        {
                            font2.Size = translate2StyleSpan.Style.FontSizePt.Value;
                        }
                        catch (Exception ex)
                        {
                            Translate2LogBestEffortFailure("Pass3.ObjectSpan size-apply", ex);
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(translate2StyleSpan.Style.FontColorHex))
                    {
                        // A colour that does not parse returns no value and is skipped without
                        // counting a downgrade.
                        int? num2 = Translate2HexToOleColor(translate2StyleSpan.Style.FontColorHex);
                        if (num2.HasValue)
                        {
                            try
                            {
                                // Fill.ForeColor is tried first. When it is missing or throws, the
                                // code falls back to the Color property.
                                if (font2.Fill != null && font2.Fill.ForeColor != null)
                                {
                                    font2.Fill.ForeColor.RGB = num2.Value;
                                }
                                else
                                {
                                    font2.Color = num2.Value;
                                }
                            }
                            catch
                            {
                                try
                                {
                                    font2.Color = num2.Value;
                                }
                                catch (Exception ex)
                                {
                                    Translate2LogBestEffortFailure("Pass3.ObjectSpan color-fallback-apply", ex);
                                }
                            }
                        }
                    }
                    // A background on part of the text is never applied to an object. It is only
                    // counted and logged as a downgrade.
                    if (!string.IsNullOrWhiteSpace(translate2StyleSpan.Style.BackgroundColorHex))
                    {
                        Translate2Diagnostics translate2Diagnostics2 = diagnostics;
                        int pass3FormattingDowngrades = translate2Diagnostics2.Pass3FormattingDowngrades;
                        translate2Diagnostics2.Pass3FormattingDowngrades = pass3FormattingDowngrades + 1;
                        Translate2Log("Pass3", "downgrade partial-background-skip line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
                    }
                }
                catch (Exception ex2)
                {
                    // Any other failure for this span, such as a bad Characters range, counts as a
                    // single downgrade. The loop then moves on to the next span.
                    Translate2Diagnostics translate2Diagnostics3 = diagnostics;
                    int pass3FormattingDowngrades = translate2Diagnostics3.Pass3FormattingDowngrades;
                    translate2Diagnostics3.Pass3FormattingDowngrades = pass3FormattingDowngrades + 1;
                    Translate2Log("Pass3", "style-span-apply-failed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit) + " msg=" + ex2.Message);
                }
            }
        }
    }
}
