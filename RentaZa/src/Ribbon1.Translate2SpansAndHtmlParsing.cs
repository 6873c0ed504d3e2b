/*
 * Turns translated text that carries a small HTML subset into plain text plus style spans, and
 * applies those spans and semantic ops (superscript, subscript, hyperlink) to an Excel cell or to
 * an Office TextRange2. Translate2TryParseHtml walks the string with a stack of tag frames; each
 * frame holds the full style in effect, so every text segment is recorded with the top frame's
 * style. The apply methods take zero-based StartIndex values into finalText, clip them to its
 * length, and add one for the one-based Characters API. Formatting that cannot be reproduced, or
 * that fails, adds to Pass3FormattingDowngrades and is logged. A failure on one span or op does
 * not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
namespace RentaZa
{
    public partial class Ribbon1
    {
        // ---------- Translate2 helpers ----------
        private void Translate2ApplyObjectSemanticOps(
            Microsoft.Office.Core.TextRange2 textRange,
            List<Translate2SemanticOp> ops,
            string finalText,
            Translate2Diagnostics diagnostics,
            Translate2CellUnit unit)
        {
            // An empty finalText leaves no valid character range, so there is nothing to format.
            if (textRange == null || ops == null || ops.Count == 0 || string.IsNullOrEmpty(finalText))
            {
                return;
            }

            // Shape text gets no hyperlinks here. However many are skipped, they produce a single
            // downgrade after the loop.
            int hyperlinkSkips = 0;
            for (int i = 0; i < ops.Count; i++)
            {
                Translate2SemanticOp op = ops[i];
                if (op == null || op.Length <= 0)
                {
                    continue;
                }

                if (op.Kind == Translate2SemanticOpKind.Hyperlink)
                {
                    hyperlinkSkips++;
                    continue;
                }

                if (op.StartIndex < 0 || op.StartIndex >= finalText.Length)
                {
                    continue;
                }

                // Clips the op to the text. For example, with finalText of length 10 and an op at
                // start 8 with length 5, the length becomes 2 and covers characters 9 to 10.
                int length = Math.Min(op.Length, finalText.Length - op.StartIndex);
                if (length <= 0)
                {
                    continue;
                }

                try
                {
                    // TextRange2.Characters is one-based, hence the +1. The range and font are
                    // late-bound through dynamic.
                    dynamic appliedRange = textRange.Characters[op.StartIndex + 1, length];
                    dynamic appliedFont = appliedRange != null ? appliedRange.Font : null;
                    if (appliedFont == null)
                    {
                        continue;
                    }

                    // Superscript and subscript are expressed as a baseline offset: a positive
                    // value raises the text and a negative value lowers it. Each set has its own
                    // try, so a failure here is logged as best-effort and is not counted as a
                    // downgrade.
                    if (op.Kind == Translate2SemanticOpKind.Superscript)
                    {
                        try { appliedFont.BaselineOffset = 0.35f; } catch (Exception applyEx) { Translate2LogBestEffortFailure("Pass3.ObjectSemantic superscript-apply", applyEx); }
                    }
                    else if (op.Kind == Translate2SemanticOpKind.Subscript)
                    {
                        try { appliedFont.BaselineOffset = -0.20f; } catch (Exception applyEx) { Translate2LogBestEffortFailure("Pass3.ObjectSemantic subscript-apply", applyEx); }
                    }
                }
                catch (Exception ex)
                {
                    // Only a failure to get the range or font reaches this catch. It counts as a
                    // downgrade, and the loop moves on to the next op.
                    diagnostics.Pass3FormattingDowngrades++;
                    Translate2Log(
                        "Pass3",
                        "semantic-format-failed line=" +
                        unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
                        " target=" + Translate2DescribeUnitTarget(unit) +
                        " kind=" + op.Kind.ToString() +
                        " msg=" + ex.Message);
                }
            }

            if (hyperlinkSkips > 0)
            {
                diagnostics.Pass3FormattingDowngrades++;
                Translate2Log("Pass3", "downgrade partial-or-multi-hyperlink-skip line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " target=" + Translate2DescribeUnitTarget(unit));
            }
        }
        /// <summary>
        /// Applies parsed style spans to an Excel cell. Font flags are only ever switched on: a
        /// span whose Bold is false leaves any existing bold in place. A background can only be the
        /// whole cell interior, so it is used only when one colour covers the entire text.
        /// </summary>
        private void Translate2ApplyStyleSpans(
            Microsoft.Office.Interop.Excel.Range cell,
            List<Translate2StyleSpan> spans,
            string finalText,
            Translate2Diagnostics diagnostics,
            Translate2CellUnit unit)
        {
            if (cell == null || spans == null || spans.Count == 0 || string.IsNullOrEmpty(finalText))
            {
                return;
            }

            // Merging first lets a background split over neighbouring segments count as one
            // full-length span in the per-span check below.
            List<Translate2StyleSpan> normalized = Translate2MergeAdjacentStyleSpans(spans);

            // Prefer full-range background fill first.
            string uniformBackgroundHex = Translate2TryResolveUniformBackgroundHex(normalized, finalText.Length);
            // Once a uniform interior is set, this flag turns off the per-span background path, so
            // no partial-background downgrades are logged for that cell.
            bool appliedUniformInterior = false;
            if (!string.IsNullOrWhiteSpace(uniformBackgroundHex))
            {
                try
                {
                    // If the hex does not convert, the interior is left unchanged and the flag
                    // stays false, so the per-span background check still runs.
                    int? bgColor = Translate2HexToOleColor(uniformBackgroundHex);
                    if (bgColor.HasValue)
                    {
                        cell.Interior.Color = bgColor.Value;
                        appliedUniformInterior = true;
                    }
                }
                catch (Exception ex)
                {
                    diagnostics.Pass3FormattingDowngrades++;
                    Translate2Log("Pass3", "uniform-background-apply-failed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " cell=" + Translate2DescribeCell(cell) + " msg=" + ex.Message);
                }
            }

            for (int i = 0; i < normalized.Count; i++)
            {
                Translate2StyleSpan span = normalized[i];
                if (span == null || span.Length <= 0)
                {
                    continue;
                }

                if (span.StartIndex < 0 || span.StartIndex >= finalText.Length)
                {
                    continue;
                }

                int length = Math.Min(span.Length, finalText.Length - span.StartIndex);
                if (length <= 0)
                {
                    continue;
                }

                try
                {
                    // Excel Characters positions are one-based. A span at StartIndex 0 becomes
                    // Characters[1, length].
                    Microsoft.Office.Interop.Excel.Characters characters = cell.Characters[span.StartIndex + 1, length];
                    Microsoft.Office.Interop.Excel.Font font = characters != null ? characters.Font : null;

                    if (font != null)
                    {
                        if (span.Style.Bold)
                        {
                            font.Bold = true;
                        }
                        if (span.Style.Italic)
                        {
                            font.Italic = true;
                        }
                        if (span.Style.Underline)
                        {
                            font.Underline = Microsoft.Office.Interop.Excel.XlUnderlineStyle.xlUnderlineStyleSingle;
                        }
                        // The Excel font has only single strikethrough, so double strike is
                        // applied as strike and counted once per span.
                        if (span.Style.Strike || span.Style.DoubleStrike)
                        {
                            font.Strikethrough = true;
                            if (span.Style.DoubleStrike)
                            {
                                diagnostics.Pass3FormattingDowngrades++;
                                Translate2Log("Pass3", "downgrade double-strike->strike " + Translate2DescribeCell(cell));
                            }
                        }
                        // A missing or non-positive size keeps the cell's current size.
                        if (span.Style.FontSizePt.HasValue && span.Style.FontSizePt.Value > 0d)
                        {
                            font.Size = span.Style.FontSizePt.Value;
                        }
                        if (!string.IsNullOrWhiteSpace(span.Style.FontColorHex))
                        {
                            int? fontColor = Translate2HexToOleColor(span.Style.FontColorHex);
                            if (fontColor.HasValue)
                            {
                                font.Color = fontColor.Value;
                            }
                        }
                    }

                    // This is the fallback when no uniform colour was applied. With text of length
                    // 6, a span covering 0 to 6 sets the interior, while a span at 2 with length 4
                    // is skipped as a downgrade.
                    if (!string.IsNullOrWhiteSpace(span.Style.BackgroundColorHex) && !appliedUniformInterior)
                    {
                        if (span.StartIndex == 0 && length == finalText.Length)
                        {
                            int? bgColor = Translate2HexToOleColor(span.Style.BackgroundColorHex);
                            if (bgColor.HasValue)
                            {
                                cell.Interior.Color = bgColor.Value;
                            }
                        }
                        else
                        {
                            diagnostics.Pass3FormattingDowngrades++;
                            Translate2Log("Pass3", "downgrade partial-background-skip line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " cell=" + Translate2DescribeCell(cell));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Properties already set on this span before the exception stay applied.
                    diagnostics.Pass3FormattingDowngrades++;
                    Translate2Log("Pass3", "style-span-apply-failed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " cell=" + Translate2DescribeCell(cell) + " msg=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns a background hex only when every character is covered by spans that all share
        /// one colour, compared case-insensitively. Otherwise it returns null. For example, with
        /// text of length 5, spans [0,3) "#FF0000" and [3,5) "#ff0000" return the first span's
        /// spelling. Any span with a different background returns null at once. Spans without a
        /// background neither break uniformity nor count toward coverage.
        /// </summary>
        private static string Translate2TryResolveUniformBackgroundHex(List<Translate2StyleSpan> spans, int textLength)
        {
            if (spans == null || spans.Count == 0 || textLength <= 0)
            {
                return null;
            }

            string uniformHex = null;
            // Holds one flag per character of the text, set when a background span covers it.
            bool[] covered = new bool[textLength];
            for (int i = 0; i < spans.Count; i++)
            {
                Translate2StyleSpan span = spans[i];
                if (span == null || span.Style == null || span.Length <= 0)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(span.Style.BackgroundColorHex))
                {
                    continue;
                }

                if (uniformHex == null)
                {
                    uniformHex = span.Style.BackgroundColorHex;
                }
                else if (!string.Equals(uniformHex, span.Style.BackgroundColorHex, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }

                // Coverage is clipped to the text. A span starting out of range adds no coverage,
                // but its colour still took part in the equality check above.
                if (span.StartIndex >= 0 && span.StartIndex < textLength)
                {
                    int available = textLength - span.StartIndex;
                    int len = Math.Min(span.Length, available);
                    for (int j = 0; j < len; j++)
                    {
                        covered[span.StartIndex + j] = true;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(uniformHex))
            {
                return null;
            }

            // Any gap, such as an unstyled first character, means the colour is not uniform.
            for (int k = 0; k < covered.Length; k++)
            {
                if (!covered[k])
                {
                    return null;
                }
            }

            return uniformHex;
        }

        /// <summary>
        /// Applies superscript, subscript and hyperlinks to an Excel cell. Existing hyperlinks are
        /// deleted first, so old links are removed even when no new link is added. Errors during
        /// that deletion are ignored.
        /// </summary>
        private void Translate2ApplySemanticOps(
            Microsoft.Office.Interop.Excel.Range cell,
            List<Translate2SemanticOp> ops,
            string finalText,
            Translate2Diagnostics diagnostics,
            Translate2CellUnit unit)
        {
            if (cell == null || ops == null)
            {
                return;
            }

            try
            {
                Microsoft.Office.Interop.Excel.Hyperlinks hyperlinks = cell.Hyperlinks;
                if (hyperlinks != null && hyperlinks.Count > 0)
                {
                    hyperlinks.Delete();
                }
            }
            catch
            {
            }

            for (int i = 0; i < ops.Count; i++)
            {
                Translate2SemanticOp op = ops[i];
                if (op == null || op.Length <= 0 || op.Kind == Translate2SemanticOpKind.Hyperlink || op.StartIndex < 0)
                {
                    continue;
                }

                // A null finalText is treated as empty, so every op is skipped.
                if (op.StartIndex >= (finalText ?? string.Empty).Length)
                {
                    continue;
                }

                int length = Math.Min(op.Length, (finalText ?? string.Empty).Length - op.StartIndex);
                if (length <= 0)
                {
                    continue;
                }

                try
                {
                    // Setting one flag clears the other, so a cell range is never marked both
                    // superscript and subscript. The clearing is best-effort.
                    Microsoft.Office.Interop.Excel.Font font = cell.Characters[op.StartIndex + 1, length].Font;
                    if (op.Kind == Translate2SemanticOpKind.Superscript)
                    {
                        font.Superscript = true;
                        try { font.Subscript = false; } catch (Exception clearEx) { Translate2LogBestEffortFailure("Pass3.CellSemantic superscript-clear-subscript", clearEx); }
                    }
                    else if (op.Kind == Translate2SemanticOpKind.Subscript)
                    {
                        font.Subscript = true;
                        try { font.Superscript = false; } catch (Exception clearEx) { Translate2LogBestEffortFailure("Pass3.CellSemantic subscript-clear-superscript", clearEx); }
                    }
                }
                catch (Exception ex)
                {
                    diagnostics.Pass3FormattingDowngrades++;
                    Translate2Log(
                        "Pass3",
                        "semantic-format-failed line=" +
                        unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
                        " cell=" + Translate2DescribeCell(cell) +
                        " kind=" + op.Kind.ToString() +
                        " msg=" + ex.Message);
                }
            }

            // Hyperlink ops with a blank Url are dropped here without counting a downgrade.
            List<Translate2SemanticOp> hyperlinkOps = ops
                .Where(o => o != null && o.Kind == Translate2SemanticOpKind.Hyperlink && o.Length > 0 && !string.IsNullOrWhiteSpace(o.Url))
                .ToList();
            if (hyperlinkOps.Count == 0)
            {
                return;
            }

            // Excel attaches a hyperlink to the cell, not to characters. So only a single link
            // spanning the whole text, from StartIndex 0 over the full length, can be reproduced.
            if (hyperlinkOps.Count == 1 && hyperlinkOps[0].StartIndex == 0 && hyperlinkOps[0].Length == (finalText ?? string.Empty).Length)
            {
                try
                {
                    string rawUrl = hyperlinkOps[0].Url ?? string.Empty;
                    string address = rawUrl;
                    string subAddress = string.Empty;
                    // Splits the URL into an address and a sub-address. "#Sheet2!A1" becomes
                    // address "" and sub-address "Sheet2!A1". "doc.xlsx#Sheet2!A1" becomes address
                    // "doc.xlsx" and sub-address "Sheet2!A1". Only the first '#' is used to split.
                    if (rawUrl.StartsWith("#", StringComparison.Ordinal))
                    {
                        address = string.Empty;
                        subAddress = rawUrl.Substring(1);
                    }
                    else
                    {
                        int hashIndex = rawUrl.IndexOf('#');
                        if (hashIndex >= 0)
                        {
                            address = rawUrl.Substring(0, hashIndex);
                            subAddress = rawUrl.Substring(hashIndex + 1);
                        }
                    }

                    // Passing finalText as the display text keeps the translated text visible in
                    // the cell. A blank sub-address is passed as Type.Missing.
                    _ = cell.Hyperlinks.Add(
                        cell,
                        string.IsNullOrWhiteSpace(address) ? string.Empty : address,
                        string.IsNullOrWhiteSpace(subAddress) ? Type.Missing : subAddress,
                        Type.Missing,
                        finalText ?? string.Empty);
                }
                catch (Exception ex)
                {
                    diagnostics.Pass3FormattingDowngrades++;
                    Translate2Log("Pass3", "hyperlink-apply-failed line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " cell=" + Translate2DescribeCell(cell) + " msg=" + ex.Message);
                }
                return;
            }

            // Several links, or one covering only part of the text, are skipped together as a
            // single downgrade.
            diagnostics.Pass3FormattingDowngrades++;
            Translate2Log("Pass3", "downgrade partial-or-multi-hyperlink-skip line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + " cell=" + Translate2DescribeCell(cell));
        }

        /// <summary>
        /// Parses the tags b, i, u, s, ds and span with a style attribute. It returns false for a
        /// '&lt;' with no closing '&gt;', any other tag, a mismatched close, or tags left open at
        /// the end. On false, result still holds the original text and no spans from the first
        /// assignment.
        /// </summary>
        private static bool Translate2TryParseHtml(string finalTranslated, out Translate2HtmlParseResult result)
        {
            result = new Translate2HtmlParseResult
            {
                PlainTextWithSemanticTokens = finalTranslated ?? string.Empty,
                StyleSpans = new List<Translate2StyleSpan>()
            };

            string source = finalTranslated ?? string.Empty;
            // Text with no '<' passes through unchanged, so entities in it are not decoded.
            if (source.IndexOf('<') < 0)
            {
                return true;
            }

            Stack<Translate2TagFrame> stack = new Stack<Translate2TagFrame>();
            // The root frame has an empty style. Translate2PopTag never removes it, so Peek is
            // always valid.
            stack.Push(new Translate2TagFrame { TagName = "#root", Style = new Translate2CharacterStyle() });

            StringBuilder text = new StringBuilder(source.Length);
            List<Translate2StyleSpan> spans = new List<Translate2StyleSpan>();

            int i = 0;
            while (i < source.Length)
            {
                if (source[i] == '<')
                {
                    // A tag runs from '<' to the first following '>'.
                    int close = source.IndexOf('>', i + 1);
                    if (close < 0)
                    {
                        return false;
                    }

                    string rawTag = source.Substring(i, close - i + 1);
                    if (!Translate2ApplyHtmlTag(rawTag, stack))
                    {
                        return false;
                    }

                    i = close + 1;
                    continue;
                }

                int next = source.IndexOf('<', i);
                if (next < 0)
                {
                    next = source.Length;
                }

                // Span indexes refer to positions in the decoded output, not the source. For
                // example, "H<b>ello</b>" gives the text "Hello" and one bold span at 1 with
                // length 4.
                string segment = Translate2DecodeHtmlText(source.Substring(i, next - i));
                if (segment.Length > 0)
                {
                    int segmentStart = text.Length;
                    text.Append(segment);
                    // The frame style is cumulative. It is cloned so later tags cannot change
                    // spans already recorded.
                    Translate2CharacterStyle activeStyle = stack.Peek().Style;
                    if (Translate2CharacterStyleHasAny(activeStyle))
                    {
                        spans.Add(new Translate2StyleSpan
                        {
                            StartIndex = segmentStart,
                            Length = segment.Length,
                            Style = activeStyle.Clone()
                        });
                    }
                }

                i = next;
            }

            // More than the root frame left means some tag was never closed.
            if (stack.Count != 1)
            {
                return false;
            }

            result = new Translate2HtmlParseResult
            {
                PlainTextWithSemanticTokens = text.ToString(),
                StyleSpans = Translate2MergeAdjacentStyleSpans(spans)
            };
            return true;
        }

        /// <summary>
        /// Tags are matched after trimming and lowercasing, so "&lt;B&gt;" is accepted but "&lt;b
        /// &gt;" or a tag with any attribute is rejected. Closing tags must match the top of the
        /// stack, so "&lt;b&gt;&lt;i&gt;&lt;/b&gt;&lt;/i&gt;" fails.
        /// </summary>
        private static bool Translate2ApplyHtmlTag(string tag, Stack<Translate2TagFrame> stack)
        {
            if (string.IsNullOrWhiteSpace(tag) || stack == null || stack.Count == 0)
            {
                return false;
            }

            string trimmed = tag.Trim();
            string lower = trimmed.ToLowerInvariant();

            if (lower == "<b>") return Translate2PushModifiedTag(stack, "b", style => style.Bold = true);
            if (lower == "</b>") return Translate2PopTag(stack, "b");
            if (lower == "<i>") return Translate2PushModifiedTag(stack, "i", style => style.Italic = true);
            if (lower == "</i>") return Translate2PopTag(stack, "i");
            if (lower == "<u>") return Translate2PushModifiedTag(stack, "u", style => style.Underline = true);
            if (lower == "</u>") return Translate2PopTag(stack, "u");
            if (lower == "<s>") return Translate2PushModifiedTag(stack, "s", style => style.Strike = true);
            if (lower == "</s>") return Translate2PopTag(stack, "s");
            if (lower == "<ds>") return Translate2PushModifiedTag(stack, "ds", style => style.DoubleStrike = true);
            if (lower == "</ds>") return Translate2PopTag(stack, "ds");
            if (lower == "</span>") return Translate2PopTag(stack, "span");

            // An opening span must carry exactly one double-quoted style attribute and nothing
            // else.
            Match spanOpen = Regex.Match(trimmed, @"^<span\s+style\s*=\s*""(?<style>[^""]*)""\s*>$", RegexOptions.IgnoreCase);
            if (!spanOpen.Success)
            {
                return false;
            }

            Translate2CharacterStyle parsed;
            if (!Translate2TryParseStrictSpanStyle(spanOpen.Groups["style"].Value ?? string.Empty, out parsed))
            {
                return false;
            }

            // A span inherits every property from the enclosing frame and overrides only the ones
            // it declares. Bold and other flags carry through unchanged.
            Translate2CharacterStyle next = stack.Peek().Style.Clone();
            if (parsed.FontColorHex != null) next.FontColorHex = parsed.FontColorHex;
            if (parsed.BackgroundColorHex != null) next.BackgroundColorHex = parsed.BackgroundColorHex;
            if (parsed.FontSizePt.HasValue) next.FontSizePt = parsed.FontSizePt;
            stack.Push(new Translate2TagFrame { TagName = "span", Style = next });
            return true;
        }

        /// <summary>
        /// Copies the parent style, applies the change to the copy, and pushes a new frame, so the
        /// parent frame is never modified.
        /// </summary>
        private static bool Translate2PushModifiedTag(Stack<Translate2TagFrame> stack, string tagName, Action<Translate2CharacterStyle> modify)
        {
            if (stack == null || stack.Count == 0)
            {
                return false;
            }

            Translate2CharacterStyle next = stack.Peek().Style.Clone();
            modify(next);
            stack.Push(new Translate2TagFrame { TagName = tagName, Style = next });
            return true;
        }

        /// <summary>
        /// Pops only when the top frame has the same name. A stack of count 1, the root alone,
        /// refuses, so a stray closing tag fails the parse.
        /// </summary>
        private static bool Translate2PopTag(Stack<Translate2TagFrame> stack, string tagName)
        {
            if (stack == null || stack.Count <= 1)
            {
                return false;
            }

            if (!string.Equals(stack.Peek().TagName, tagName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            stack.Pop();
            return true;
        }

        /// <summary>
        /// Accepts only color and background-color, each valid under Translate2IsHexColor and
        /// stored upper-cased, and font-size in pt. Empty declarations, such as one after a
        /// trailing ';', are dropped by the split. An empty style string yields an empty style and
        /// true.
        /// </summary>
        private static bool Translate2TryParseStrictSpanStyle(string styleText, out Translate2CharacterStyle style)
        {
            style = new Translate2CharacterStyle();
            if (styleText == null)
            {
                return true;
            }

            string[] declarations = styleText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < declarations.Length; i++)
            {
                string declaration = declarations[i].Trim();
                int colon = declaration.IndexOf(':');
                // A declaration with no colon, or one that starts with a colon, rejects the span.
                if (colon <= 0)
                {
                    return false;
                }

                string property = declaration.Substring(0, colon).Trim().ToLowerInvariant();
                string value = declaration.Substring(colon + 1).Trim();

                if (property == "color")
                {
                    if (!Translate2IsHexColor(value)) return false;
                    style.FontColorHex = value.ToUpperInvariant();
                    continue;
                }
                if (property == "background-color")
                {
                    if (!Translate2IsHexColor(value)) return false;
                    style.BackgroundColorHex = value.ToUpperInvariant();
                    continue;
                }
                if (property == "font-size")
                {
                    if (!value.EndsWith("pt", StringComparison.OrdinalIgnoreCase)) return false;
                    double pt;
                    // Invariant culture makes "10.5pt" parse as 10.5 whatever the system locale. A
                    // bare "pt" fails here. A zero or negative size is accepted at this point, but
                    // Translate2ApplyStyleSpans ignores it later.
                    if (!double.TryParse(value.Substring(0, value.Length - 2), NumberStyles.Float, CultureInfo.InvariantCulture, out pt)) return false;
                    style.FontSizePt = pt;
                    continue;
                }

                // Any other property rejects this tag, and therefore the whole parse.
                return false;
            }

            return true;
        }
    }
}
