/*
 * Helps the Translate2 feature move Word formatting into an HTML-like markup and back, and write
 * diagnostic log lines about what was read. The color helpers convert between Word's
 * blue-green-red packed integers and 0xRRGGBB values, map Word's fixed highlight palette in both
 * directions, and apply a color as font shading. A Translate2HtmlStyleState is turned into nested
 * opening tags, an optional span style attribute and matching closing tags, and CSS hex colors and
 * point sizes are parsed back into numbers. The Describe and Log helpers turn selections, ranges,
 * fonts and styled runs into one-line text. Most Word reads are wrapped in try/catch, so a failing
 * read turns into a placeholder or false instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Word = Microsoft.Office.Interop.Word;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Converts the 0xRRGGBB value to Word's packed order and writes it as the font shading's
        /// background. The texture is cleared and the foreground set to automatic so only the flat
        /// background color shows. Returns false for a null range, a null Font or Shading, or any
        /// exception thrown while setting it. In that case the range may already be partly changed.
        /// For example, yellow 0xFFFF00 becomes the Word value 0x00FFFF.
        /// </summary>
        private static bool TryApplyWordBackgroundShading(Word.Range range, int rgb)
        {
            if (range == null)
                return false;

            Word.WdColor wordColor = (Word.WdColor)RgbToWordColor(rgb);

            // WordDOCX only updates native background/shading.
            try
            {
                Word.Shading shading = range.Font?.Shading;
                if (shading != null)
                {
                    shading.Texture = Word.WdTextureIndex.wdTextureNone;
                    shading.BackgroundPatternColor = wordColor;
                    shading.ForegroundPatternColorIndex = Word.WdColorIndex.wdAuto;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }
        /// <summary>
        /// Treats a highlight or color index as "no color" when it is wdAuto or the raw value 0.
        /// </summary>
        private static bool IsWordAutoColorIndex(int colorIndex)
        {
            return colorIndex == (int)Word.WdColorIndex.wdAuto || colorIndex == 0;
        }

        /// <summary>
        /// False for wdColorAutomatic and for wdUndefined, which Word returns when a range mixes
        /// several colors. Only values that pass this check should go to WordColorToRgb.
        /// </summary>
        private static bool IsWordSpecifiedColor(int colorValue)
        {
            return colorValue != (int)Word.WdColor.wdColorAutomatic
                && colorValue != unchecked((int)Word.WdConstants.wdUndefined);
        }

        /// <summary>
        /// Word reports tri-state font flags as integers: 0 is off, a nonzero value is on, and
        /// wdUndefined means the range is mixed. A mixed range therefore counts as false here.
        /// Values that are not numeric fall back to Convert.ToBoolean, for example the string
        /// "True". Null and anything that can't be converted give false.
        /// </summary>
        private static bool IsWordTrue(object value)
        {
            if (TryConvertInt32(value, out int intValue))
            {
                return intValue != 0 && intValue != unchecked((int)Word.WdConstants.wdUndefined);
            }

            try
            {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any underline style other than none counts as enabled. A range with mixed underline
        /// (wdUndefined) does not. Unlike IsWordTrue, there is no boolean fallback, so a value that
        /// isn't numeric is false.
        /// </summary>
        private static bool IsUnderlineEnabled(object value)
        {
            if (!TryConvertInt32(value, out int intValue))
            {
                return false;
            }

            return intValue != 0 && intValue != unchecked((int)Word.WdConstants.wdUndefined);
        }

        /// <summary>
        /// Wraps Convert.ToInt32 so that null, bad formats and overflow all end as false with
        /// parsed set to 0. Fractional inputs are rounded by Convert's usual rules rather than
        /// truncated. Strings are read with the invariant culture.
        /// </summary>
        private static bool TryConvertInt32(object value, out int parsed)
        {
            try
            {
                if (value == null)
                {
                    parsed = 0;
                    return false;
                }

                parsed = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                parsed = 0;
                return false;
            }
        }

        /// <summary>
        /// Same pattern as TryConvertInt32, for doubles: null or any conversion failure gives false
        /// and 0.0, and strings are read with the invariant culture.
        /// </summary>
        private static bool TryConvertDouble(object value, out double parsed)
        {
            try
            {
                if (value == null)
                {
                    parsed = 0.0;
                    return false;
                }

                parsed = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                parsed = 0.0;
                return false;
            }
        }

        /// <summary>
        /// Word packs colors as 0xBBGGRR. The high byte is dropped first, so any meaning carried
        /// there is lost. For example, Word's 0x0000FF (red) gives 0xFF0000.
        /// </summary>
        private static int WordColorToRgb(int wordColor)
        {
            int bbggrr = wordColor & 0xFFFFFF;
            int red = bbggrr & 0xFF;
            int green = (bbggrr >> 8) & 0xFF;
            int blue = (bbggrr >> 16) & 0xFF;
            return (red << 16) | (green << 8) | blue;
        }

        /// <summary>
        /// Exact inverse of WordColorToRgb for 24-bit values. Any bits above the low 24 in rgb are
        /// ignored. For example, 0x336699 gives the Word value 0x996633.
        /// </summary>
        private static int RgbToWordColor(int rgb)
        {
            int red = (rgb >> 16) & 0xFF;
            int green = (rgb >> 8) & 0xFF;
            int blue = rgb & 0xFF;
            return (blue << 16) | (green << 8) | red;
        }

        /// <summary>
        /// Translates the 15 named highlight indexes into their RGB equivalents. Any other index,
        /// including wdAuto (no highlight), returns false with rgb 0. Every pair here matches
        /// TryMapRgbToWordHighlight, so these colors survive a round trip unchanged.
        /// </summary>
        private static bool TryMapWordHighlightToRgb(int highlight, out int rgb)
        {
            switch ((Word.WdColorIndex)highlight)
            {
                case Word.WdColorIndex.wdYellow:
                    rgb = 0xFFFF00;
                    return true;
                case Word.WdColorIndex.wdBrightGreen:
                    rgb = 0x00FF00;
                    return true;
                case Word.WdColorIndex.wdTurquoise:
                    rgb = 0x00FFFF;
                    return true;
                case Word.WdColorIndex.wdPink:
                    rgb = 0xFF00FF;
                    return true;
                case Word.WdColorIndex.wdBlue:
                    rgb = 0x0000FF;
                    return true;
                case Word.WdColorIndex.wdRed:
                    rgb = 0xFF0000;
                    return true;
                case Word.WdColorIndex.wdDarkBlue:
                    rgb = 0x000080;
                    return true;
                case Word.WdColorIndex.wdTeal:
                    rgb = 0x008080;
                    return true;
                case Word.WdColorIndex.wdGreen:
                    rgb = 0x008000;
                    return true;
                case Word.WdColorIndex.wdViolet:
                    rgb = 0x800080;
                    return true;
                case Word.WdColorIndex.wdDarkRed:
                    rgb = 0x800000;
                    return true;
                case Word.WdColorIndex.wdDarkYellow:
                    rgb = 0x808000;
                    return true;
                case Word.WdColorIndex.wdGray50:
                    rgb = 0x808080;
                    return true;
                case Word.WdColorIndex.wdGray25:
                    rgb = 0xC0C0C0;
                    return true;
                case Word.WdColorIndex.wdBlack:
                    rgb = 0x000000;
                    return true;
                default:
                    rgb = 0;
                    return false;
            }
        }

        /// <summary>
        /// Only exact matches with the 15 palette colors succeed, after the high byte is masked
        /// off. A near color such as 0xFEFF00 returns false with wdAuto. Callers can then use
        /// shading instead, since highlights are limited to this palette.
        /// </summary>
        private static bool TryMapRgbToWordHighlight(int rgb, out Word.WdColorIndex highlight)
        {
            switch (rgb & 0xFFFFFF)
            {
                case 0xFFFF00:
                    highlight = Word.WdColorIndex.wdYellow;
                    return true;
                case 0x00FF00:
                    highlight = Word.WdColorIndex.wdBrightGreen;
                    return true;
                case 0x00FFFF:
                    highlight = Word.WdColorIndex.wdTurquoise;
                    return true;
                case 0xFF00FF:
                    highlight = Word.WdColorIndex.wdPink;
                    return true;
                case 0x0000FF:
                    highlight = Word.WdColorIndex.wdBlue;
                    return true;
                case 0xFF0000:
                    highlight = Word.WdColorIndex.wdRed;
                    return true;
                case 0x000080:
                    highlight = Word.WdColorIndex.wdDarkBlue;
                    return true;
                case 0x008080:
                    highlight = Word.WdColorIndex.wdTeal;
                    return true;
                case 0x008000:
                    highlight = Word.WdColorIndex.wdGreen;
                    return true;
                case 0x800080:
                    highlight = Word.WdColorIndex.wdViolet;
                    return true;
                case 0x800000:
                    highlight = Word.WdColorIndex.wdDarkRed;
                    return true;
                case 0x808000:
                    highlight = Word.WdColorIndex.wdDarkYellow;
                    return true;
                case 0x808080:
                    highlight = Word.WdColorIndex.wdGray50;
                    return true;
                case 0xC0C0C0:
                    highlight = Word.WdColorIndex.wdGray25;
                    return true;
                case 0x000000:
                    highlight = Word.WdColorIndex.wdBlack;
                    return true;
                default:
                    highlight = Word.WdColorIndex.wdAuto;
                    return false;
            }
        }

        /// <summary>
        /// Null or empty text gives an empty string. For example, "a&lt;b &amp; c" becomes
        /// "a&amp;lt;b &amp;amp; c".
        /// </summary>
        private static string EncodeTranslate2HtmlText(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            // The ampersand must be replaced first. Otherwise the "&" in "&lt;" would be escaped
            // again as "&amp;lt;". Quotes are not escaped because the text never sits inside an
            // attribute.
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        /// <summary>
        /// Tags open in a fixed order: b, i, u, s, ds, then the span.
        /// AppendTranslate2CloseStyleTags emits them in reverse, so the markup stays properly
        /// nested. For example, bold red text opens with "&lt;b&gt;&lt;span
        /// style=\"color:#FF0000;\"&gt;". Nothing is written when sb or style is null.
        /// </summary>
        private static void AppendTranslate2OpenStyleTags(System.Text.StringBuilder sb, Translate2HtmlStyleState style)
        {
            if (sb == null || style == null)
                return;

            if (style.Bold) sb.Append("<b>");
            if (style.Italic) sb.Append("<i>");
            if (style.Underline) sb.Append("<u>");
            if (style.Strike) sb.Append("<s>");
            if (style.DoubleStrike) sb.Append("<ds>");

            string styleAttribute = BuildTranslate2SpanStyleAttribute(style);
            if (styleAttribute != null)
            {
                sb.Append("<span style=\"").Append(styleAttribute).Append("\">");
            }
        }

        /// <summary>
        /// Rebuilds the span attribute to decide whether a span was opened. The same style,
        /// unchanged since the opening call, must be passed, or the closing tags will not match the
        /// opening ones. Null arguments write nothing.
        /// </summary>
        private static void AppendTranslate2CloseStyleTags(System.Text.StringBuilder sb, Translate2HtmlStyleState style)
        {
            if (sb == null || style == null)
                return;

            if (BuildTranslate2SpanStyleAttribute(style) != null) sb.Append("</span>");
            if (style.DoubleStrike) sb.Append("</ds>");
            if (style.Strike) sb.Append("</s>");
            if (style.Underline) sb.Append("</u>");
            if (style.Italic) sb.Append("</i>");
            if (style.Bold) sb.Append("</b>");
        }

        /// <summary>
        /// Each declaration ends with "; ", and the final Trim removes the last space, so the
        /// result ends with ";". Null is returned when nothing applies, which tells both tag
        /// writers to skip the span.
        /// </summary>
        private static string BuildTranslate2SpanStyleAttribute(Translate2HtmlStyleState style)
        {
            if (style == null)
                return null;

            System.Text.StringBuilder css = new System.Text.StringBuilder();
            // "X6" pads to six uppercase hex digits, for example 0xFF gives "0000FF".
            if (style.FontColorRgb.HasValue)
            {
                css.Append("color:#")
                   .Append(style.FontColorRgb.Value.ToString("X6", CultureInfo.InvariantCulture))
                   .Append("; ");
            }

            if (style.BackgroundColorRgb.HasValue)
            {
                css.Append("background-color:#")
                   .Append(style.BackgroundColorRgb.Value.ToString("X6", CultureInfo.InvariantCulture))
                   .Append("; ");
            }

            // Sizes of zero or below are left out. Whole numbers print without decimals and others
            // with up to two: 12 gives "12pt", 10.5 gives "10.5pt", 10.333 gives "10.33pt".
            if (style.FontSizePt.HasValue && style.FontSizePt.Value > 0.0)
            {
                css.Append("font-size:")
                   .Append(style.FontSizePt.Value.ToString(style.FontSizePt.Value % 1.0 == 0.0 ? "0" : "0.##", CultureInfo.InvariantCulture))
                   .Append("pt; ");
            }

            // For example, red text at 11pt gives "color:#FF0000; font-size:11pt;".
            string resolved = css.ToString().Trim();
            return resolved.Length == 0 ? null : resolved;
        }

        /// <summary>
        /// Accepts only the exact form "#RRGGBB" after trimming. Shorthand such as "#FFF", color
        /// names and rgb() all return false with rgb 0. For example, "#1F4E79" gives 0x1F4E79.
        /// </summary>
        private static bool TryParseTranslate2CssHexColor(string cssValue, out int rgb)
        {
            rgb = 0;

            string normalized = (cssValue ?? string.Empty).Trim();
            if (normalized.Length != 7 || normalized[0] != '#')
            {
                return false;
            }

            if (!int.TryParse(normalized.Substring(1),
                NumberStyles.HexNumber,
                CultureInfo.InvariantCulture,
                out int value))
            {
                return false;
            }

            rgb = value & 0xFFFFFF;
            return true;
        }

        /// <summary>
        /// Only point units are accepted; "12px" or a bare "12" returns false. The number is read
        /// with the invariant culture, so "10.5pt" gives 10.5 and "10,5pt" fails. For "0pt" or a
        /// negative size the method returns false, yet points still holds the parsed value, so
        /// callers must check the return value.
        /// </summary>
        private static bool TryParseTranslate2CssFontSizePt(string cssValue, out double points)
        {
            points = 0.0;
            string normalized = (cssValue ?? string.Empty).Trim();
            if (!normalized.EndsWith("pt", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string numericText = normalized.Substring(0, normalized.Length - 2).Trim();
            if (!double.TryParse(numericText,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out points))
            {
                return false;
            }

            return points > 0.0;
        }

        /// <summary>
        /// Builds one log line about the current selection. The flags and count supplied by the
        /// caller are echoed unchanged, and Word is queried for the range, text and type.
        /// </summary>
        private static string DescribeTranslate2SelectionForLog(
            Word.Application application,
            Word.Selection selection,
            bool hasSelectedShapes,
            bool hasSelectedTableCells,
            bool hasSelectedInlineSupportedObjects,
            int inlineShapeCount)
        {
            if (selection == null)
                return "Selection: (null)";

            string range = "(unavailable)";
            string raw = "(unavailable)";
            // The outer catch resets both fields if reading the range fails. The inner try means a
            // failure reading only the text still keeps the range description.
            try
            {
                Word.Range selectionRange = selection.Range;
                range = DescribeTranslate2RangeForLog(selectionRange);
                string rawText = string.Empty;
                try
                {
                    rawText = selectionRange != null ? (selectionRange.Text ?? string.Empty) : string.Empty;
                }
                catch
                {
                    rawText = string.Empty;
                }

                // The selected text is capped at 240 characters' worth of summary so long
                // selections don't flood the log.
                raw = SummarizeTranslate2TextForLog(rawText, 240);
            }
            catch
            {
                range = "(unavailable)";
                raw = "(unavailable)";
            }

            bool hasNonWholeSelection = HasTranslate2NonWholeSelection(application, selection);
            string selectionType = "(unknown)";
            // Read separately so a failing Type property shows "(unavailable)" without losing the
            // other fields.
            try
            {
                selectionType = selection.Type.ToString();
            }
            catch
            {
                selectionType = "(unavailable)";
            }

            return "Selection: " +
                   "HasNonWholeTextSelection=" + hasNonWholeSelection.ToString(CultureInfo.InvariantCulture) +
                   ", Type=" + selectionType +
                   ", HasSelectedShapes=" + hasSelectedShapes.ToString(CultureInfo.InvariantCulture) +
                   ", HasSelectedTableCells=" + hasSelectedTableCells.ToString(CultureInfo.InvariantCulture) +
                   ", InlineShapeCount=" + inlineShapeCount.ToString(CultureInfo.InvariantCulture) +
                   ", HasSelectedInlineSupportedObjects=" + hasSelectedInlineSupportedObjects.ToString(CultureInfo.InvariantCulture) +
                   ", Range=" + range +
                   ", Raw=" + raw;
        }

        private static string DescribeTranslate2RangeForLog(Word.Range range)
        {
            if (range == null)
                return "(null)";

            try
            {
                // Clamped so a reversed or collapsed range logs Len=0 rather than a negative
                // length. For example, Start=10 and End=25 log Len=15.
                int length = Math.Max(0, range.End - range.Start);
                return "Story=" + ((int)range.StoryType).ToString(CultureInfo.InvariantCulture) +
                       ", Start=" + range.Start.ToString(CultureInfo.InvariantCulture) +
                       ", End=" + range.End.ToString(CultureInfo.InvariantCulture) +
                       ", Len=" + length.ToString(CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged, keeping the line short.
                return "(range-error:" + ex.GetType().Name + ")";
            }
        }

        private static string DescribeTranslate2InlineFormattingForLog(Word.Range range)
        {
            if (range == null)
                return "(no-range)";

            try
            {
                Word.Font font = range.Font;
                // When Font is null, typed nulls are passed so each property still appears with
                // whatever DescribeTranslate2WordFontValue prints for null. Highlight is read from
                // the range itself, not from the font.
                return "Bold=" + DescribeTranslate2WordFontValue(font == null ? (int?)null : font.Bold) +
                       ", Italic=" + DescribeTranslate2WordFontValue(font == null ? (int?)null : font.Italic) +
                       ", Underline=" + DescribeTranslate2WordFontValue(font == null ? (Word.WdUnderline?)null : font.Underline) +
                       ", Strike=" + DescribeTranslate2WordFontValue(font == null ? (int?)null : font.StrikeThrough) +
                       ", DoubleStrike=" + DescribeTranslate2WordFontValue(font == null ? (int?)null : font.DoubleStrikeThrough) +
                       ", Size=" + DescribeTranslate2WordFontValue(font == null ? (float?)null : font.Size) +
                       ", Color=" + DescribeTranslate2WordFontValue(font == null ? (Word.WdColor?)null : font.Color) +
                       ", Highlight=" + DescribeTranslate2WordFontValue(range.HighlightColorIndex);
            }
            catch (Exception ex)
            {
                return "(formatting-error:" + ex.GetType().Name + ")";
            }
        }

        private static void LogTranslate2SourceRunSummary(Word.Range contentRange, IList<Translate2StyledTextRun> styledRuns)
        {
            // Null or empty lists log nothing at all, not even the summary line.
            if (styledRuns == null || styledRuns.Count == 0)
                return;

            int backgroundRuns = 0;
            int fontColorRuns = 0;
            int decoratedRuns = 0;
            // One run can count toward several totals. Null runs and runs with no style are
            // skipped here but still included in Count. A run counts as decorated if it has any
            // set font size, including one that BuildTranslate2SpanStyleAttribute would omit.
            foreach (Translate2StyledTextRun run in styledRuns)
            {
                Translate2HtmlStyleState style = run == null ? null : run.Style;
                if (style == null)
                    continue;

                if (style.BackgroundColorRgb.HasValue)
                    backgroundRuns++;

                if (style.FontColorRgb.HasValue)
                    fontColorRuns++;

                if (style.Bold ||
                    style.Italic ||
                    style.Underline ||
                    style.Strike ||
                    style.DoubleStrike ||
                    style.FontSizePt.HasValue)
                {
                    decoratedRuns++;
                }
            }

            LogTranslate2(
                "Pass2 source runs: Count=" + styledRuns.Count.ToString(CultureInfo.InvariantCulture) +
                ", BackgroundRuns=" + backgroundRuns.ToString(CultureInfo.InvariantCulture) +
                ", FontColorRuns=" + fontColorRuns.ToString(CultureInfo.InvariantCulture) +
                ", DecoratedRuns=" + decoratedRuns.ToString(CultureInfo.InvariantCulture) +
                ", Range=" + DescribeTranslate2RangeForLog(contentRange));

            // Only the first Translate2SourceRunPreviewLimit runs are logged one by one, numbered
            // from 1. A null run is skipped but keeps its number, so the logged indexes can show
            // gaps.
            int limit = Math.Min(styledRuns.Count, Translate2SourceRunPreviewLimit);
            for (int i = 0; i < limit; i++)
            {
                Translate2StyledTextRun run = styledRuns[i];
                if (run == null)
                    continue;

                string summary = DescribeTranslate2StyleStateForLog(run.Style);
                LogTranslate2(
                    "Pass2 source run[" + (i + 1).ToString(CultureInfo.InvariantCulture) + "/" +
                    styledRuns.Count.ToString(CultureInfo.InvariantCulture) + "]: Style=" + summary +
                    ", Text=" + SummarizeTranslate2TextForLog(run.Text ?? string.Empty, 96));
            }

            // A single notice records how many runs were left out of the preview.
            if (styledRuns.Count > limit)
            {
                LogTranslate2(
                    "Pass2 source run preview truncated: showing " +
                    limit.ToString(CultureInfo.InvariantCulture) + " of " +
                    styledRuns.Count.ToString(CultureInfo.InvariantCulture) + " runs.");
            }
        }

        /// <summary>
        /// Produces a compact token list for logs, for example bold italic red text gives
        /// "b,i,color:#FF0000", and an empty style gives "plain". Unlike the span builder, it also
        /// prints sizes of zero or below.
        /// </summary>
        private static string DescribeTranslate2StyleStateForLog(Translate2HtmlStyleState style)
        {
            if (style == null)
                return "(null-style)";

            List<string> parts = new List<string>();
            if (style.Bold) parts.Add("b");
            if (style.Italic) parts.Add("i");
            if (style.Underline) parts.Add("u");
            if (style.Strike) parts.Add("s");
            if (style.DoubleStrike) parts.Add("ds");
            if (style.FontColorRgb.HasValue)
                parts.Add("color:#" + style.FontColorRgb.Value.ToString("X6", CultureInfo.InvariantCulture));
            if (style.BackgroundColorRgb.HasValue)
                parts.Add("bg:#" + style.BackgroundColorRgb.Value.ToString("X6", CultureInfo.InvariantCulture));
            if (style.FontSizePt.HasValue)
                parts.Add("size:" + style.FontSizePt.Value.ToString(style.FontSizePt.Value % 1.0 == 0.0 ? "0" : "0.##", CultureInfo.InvariantCulture) + "pt");

            return parts.Count == 0 ? "plain" : string.Join(",", parts);
        }

        /// <summary>
        /// emittedCount belongs to the caller and is passed by ref, so one counter caps samples
        /// across all calls for a unit. Only styles with a background color are logged.
        /// </summary>
        private static void MaybeLogTranslate2SourceBackgroundSample(
            string sourceLabel,
            Word.Range range,
            string normalizedText,
            Translate2HtmlStyleState style,
            ref int emittedCount)
        {
            if (style == null || !style.BackgroundColorRgb.HasValue)
                return;

            if (emittedCount >= Translate2SourceBackgroundSampleLimit)
                return;

            // The counter is incremented before logging, so samples are numbered 1 through the
            // limit.
            emittedCount++;
            LogTranslate2(
                "Pass2 source bg-sample[" + emittedCount.ToString(CultureInfo.InvariantCulture) + "/" +
                Translate2SourceBackgroundSampleLimit.ToString(CultureInfo.InvariantCulture) + "]: " +
                "Origin=" + (sourceLabel ?? "(unknown)") +
                ", Applied=#" + style.BackgroundColorRgb.Value.ToString("X6", CultureInfo.InvariantCulture) +
                ", Text=" + SummarizeTranslate2TextForLog(normalizedText ?? string.Empty, 72) +
                ", Raw=" + DescribeTranslate2BackgroundRawForLog(range));

            // The suppression notice is written exactly once, on the call that reaches the limit.
            // Later calls return at the check above.
            if (emittedCount == Translate2SourceBackgroundSampleLimit)
            {
                LogTranslate2("Pass2 source bg-sample: limit reached; suppressing additional background sample logs for this unit.");
            }
        }

        /// <summary>
        /// Lists the raw Word sources of background color side by side: the highlight index, the
        /// font shading and the range shading. A sample line can then be compared with the color
        /// that was applied. Any exception is reported by its type name.
        /// </summary>
        private static string DescribeTranslate2BackgroundRawForLog(Word.Range range)
        {
            if (range == null)
                return "(no-range)";

            try
            {
                string highlight = DescribeTranslate2WordRawIntForLog(range.HighlightColorIndex, false);
                string fontShading = DescribeTranslate2ShadingForLog(range.Font == null ? null : range.Font.Shading);
                string rangeShading = DescribeTranslate2ShadingForLog(range.Shading);
                return "Highlight=" + highlight +
                       ", FontShading={" + fontShading + "}" +
                       ", RangeShading={" + rangeShading + "}";
            }
            catch (Exception ex)
            {
                return "(bg-raw-error:" + ex.GetType().Name + ")";
            }
        }
    }
}
