/*
 * Writes one unit's translated text back into Word and then re-creates its formatting. The unit's
 * final or locked translation is first parsed as a small HTML subset into plain text plus style
 * spans; if that parse fails, the tags are stripped instead. The result is then parsed for
 * [[SUP:]], [[SUB:]] and [[LINK:]] tokens, which yields the visible text, the superscript,
 * subscript and link spans, and a map from tokenized offsets to visible offsets. Document-range
 * units have their range text replaced, rebound and read back for checking, and then get style
 * spans, sub/superscript and hyperlinks applied by offset. Object-text units hand the visible text
 * to a delegate instead. Every formatting step that fails adds to one shared downgrade counter
 * rather than aborting the unit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.Office.Interop.Word;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Object-text units branch off first. All other kinds go through replace, rebind, verify
        /// and format, and a failure to resolve, rebind or verify the range throws instead of
        /// formatting at the wrong offsets.
        /// </summary>
        private static Translate2Pass3Result ApplyTranslate2Pass3ToUnit(
            Application application,
            Translate2ParagraphUnit unit,
            Translate2Diagnostics diagnostics)
        {
            if (unit != null && unit.Kind == Translate2UnitKind.ObjectText)
            {
                return ApplyTranslate2Pass3ToObjectTextUnit(unit);
            }

            Translate2Pass3Result result = new Translate2Pass3Result();
            // FinalTranslated wins over LockedTranslatedText, and the source becomes empty when
            // both are null.
            string source = unit.FinalTranslated ?? unit.LockedTranslatedText ?? string.Empty;
            if (unit.Kind == Translate2UnitKind.InlineSelection)
            {
                // Inline-selection text is decoded before HTML detection, so the detection and
                // parsing below see the decoded form.
                source = DecodeTranslate2InlineSelectionText(source);
            }
            Translate2ParsedHtml parsedHtml;

            string htmlError;
            if (LooksLikeTranslate2Html(source))
            {
                // On parse failure the stripped text still carries the semantic tokens, but there
                // are no style spans. Only sup/sub/link formatting is rebuilt, and
                // UsedHtmlParseFallback reports this to the caller.
                if (!TryParseHtmlSubset(source, out parsedHtml, out htmlError))
                {
                    result.UsedHtmlParseFallback = true;
                    result.PlainTextWithSemanticTokens = StripTranslate2HtmlTagsAndDecode(source);
                    parsedHtml = new Translate2ParsedHtml
                    {
                        PlainTextWithSemanticTokens = result.PlainTextWithSemanticTokens,
                        StyleSpans = new List<Translate2StyleSpan>()
                    };
                    LogTranslate2(string.Format(
                        "Pass3 Line-{0}: HTML parse failed ({1}); stripping tags and continuing with semantic tokens only.",
                        unit.LineNumber,
                        htmlError));
                }
            }
            else
            {
                parsedHtml = new Translate2ParsedHtml
                {
                    PlainTextWithSemanticTokens = source,
                    StyleSpans = new List<Translate2StyleSpan>()
                };
            }

            result.PlainTextWithSemanticTokens = parsedHtml.PlainTextWithSemanticTokens ?? string.Empty;
            // Style spans from the HTML parse are still in tokenized coordinates at this point;
            // the boundary map produced here converts them later.
            Translate2SemanticParseResult semanticParsed = ParseTranslate2SemanticTokens(result.PlainTextWithSemanticTokens);
            result.SemanticVisibleText = semanticParsed.FinalVisibleText ?? string.Empty;

            Range contentRange = TryGetTranslate2UnitContentRange(unit);
            if (contentRange == null)
            {
                throw new InvalidOperationException(string.Format(
                    "Pass3 could not resolve unit content range for Line-{0}.",
                    unit.LineNumber));
            }

            int replaceStart;
            try
            {
                // The start is captured before the text is replaced, because the rebind below
                // anchors the new range at this offset.
                replaceStart = contentRange.Start;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(string.Format(
                    "Pass3 could not read replace start for Line-{0}.",
                    unit.LineNumber), ex);
            }
            // Only the token-free visible text goes into the document, so every later span offset
            // is measured against this exact string.
            contentRange.Text = result.SemanticVisibleText;
            if (unit.Kind == Translate2UnitKind.InlineSelection ||
                unit.Kind == Translate2UnitKind.Paragraph)
            {
                // The rebound range runs from replaceStart to the end of the inserted text. For
                // example, start 120 with 15 characters gives 120..135. Because it ends right at
                // the text, trailing-mark trimming is switched off for paragraph units.
                Range reboundRange =
                    TryRebindTranslate2InlineSelectionRangeAfterReplace(
                        unit.ParagraphRange,
                        replaceStart,
                        result.SemanticVisibleText.Length);
                if (reboundRange == null)
                {
                    throw new InvalidOperationException(string.Format(
                        "Pass3 could not rebind text range after replace for Line-{0}.",
                        unit.LineNumber));
                }

                unit.ParagraphRange = reboundRange;
                if (unit.Kind == Translate2UnitKind.Paragraph)
                {
                    unit.TrimTrailingParagraphMark = false;
                }
                LogTranslate2(string.Format(
                    "Pass3 Line-{0}: rebound {1} range after replace. {2}",
                    unit.LineNumber,
                    unit.Kind,
                    DescribeTranslate2RangeForLog(reboundRange)));
            }
            // The range is resolved again after replacement so that the comparison below checks
            // what Word actually holds.
            Range postReplaceRange = TryGetTranslate2UnitContentRange(unit);
            if (postReplaceRange == null)
            {
                throw new InvalidOperationException(string.Format(
                    "Pass3 could not re-resolve unit content range after replace for Line-{0}.",
                    unit.LineNumber));
            }

            string postReplaceText = postReplaceRange.Text ?? string.Empty;
            // An ordinal comparison is used, so any character difference (for example a changed
            // line break) stops the unit before offset-based formatting could land on the wrong
            // characters.
            if (!string.Equals(postReplaceText, result.SemanticVisibleText, StringComparison.Ordinal))
            {
                LogTranslate2(string.Format(
                    "Pass3 Line-{0}: post-replace mismatch. ExpectedLen={1}, ActualLen={2}, ExpectedTail={3}, ActualTail={4}",
                    unit.LineNumber,
                    result.SemanticVisibleText.Length,
                    postReplaceText.Length,
                    EscapeTranslate2TraceTail(result.SemanticVisibleText),
                    EscapeTranslate2TraceTail(postReplaceText)));
                throw new InvalidOperationException(string.Format(
                    "Pass3 post-replace mismatch for Line-{0}.",
                    unit.LineNumber));
            }
            // One counter is shared by both formatting calls, so the result reports their failures
            // together.
            int downgradeCount = 0;
            // Spans are moved from tokenized offsets to visible-text offsets; a span that falls
            // entirely inside a token marker is dropped there.
            List<Translate2StyleSpan> mappedSpans =
                MapTranslate2StyleSpansToFinalText(parsedHtml.StyleSpans, semanticParsed.TokenizedBoundaryToFinal);
            // Style spans go first and semantic formatting second. Hyperlink insertion, which adds
            // field characters, therefore comes after every other offset-based step.
            result.AppliedStyleSpanCount = ApplyTranslate2StyleSpansToParagraph(
                unit.ParagraphRange,
                mappedSpans,
                ref downgradeCount,
                unit.TrimTrailingParagraphMark);
            ApplyTranslate2SemanticFormattingToParagraph(
                application,
                unit.ParagraphRange,
                semanticParsed,
                ref downgradeCount,
                unit.TrimTrailingParagraphMark);
            result.FormattingDowngradeCount = downgradeCount;

            // This last check only logs a warning; the result is returned either way.
            Range finalRange = TryGetTranslate2UnitContentRange(unit);
            string finalVisibleText = (finalRange == null ? null : finalRange.Text) ?? string.Empty;
            if (ContainsTranslate2SemanticTokenMarker(finalVisibleText)
                || ContainsTranslate2AllowedHtmlTag(finalVisibleText))
            {
                LogTranslate2(string.Format(
                    "Pass3 Line-{0}: warning - visible text still contains markup-like content after reconstruction.",
                    unit.LineNumber));
            }

            return result;

        }

        /// <summary>
        /// Object-text units take the same two parse steps, but the visible text is handed to
        /// ObjectTextApplyAction, and the style spans are not applied. A null unit yields an empty
        /// result. Read-back is optional and only ever logs.
        /// </summary>
        private static Translate2Pass3Result ApplyTranslate2Pass3ToObjectTextUnit(Translate2ParagraphUnit unit)
        {
            Translate2Pass3Result result = new Translate2Pass3Result();
            if (unit == null)
            {
                return result;
            }

            string source = unit.FinalTranslated ?? unit.LockedTranslatedText ?? string.Empty;
            Translate2ParsedHtml parsedHtml;
            if (LooksLikeTranslate2Html(source))
            {
                string htmlError;
                if (!TryParseHtmlSubset(source, out parsedHtml, out htmlError))
                {
                    result.UsedHtmlParseFallback = true;
                    result.PlainTextWithSemanticTokens = StripTranslate2HtmlTagsAndDecode(source);
                    parsedHtml = new Translate2ParsedHtml
                    {
                        PlainTextWithSemanticTokens = result.PlainTextWithSemanticTokens,
                        StyleSpans = new List<Translate2StyleSpan>()
                    };
                    LogTranslate2(string.Format(
                        "Pass3 Line-{0}: HTML parse failed for object unit ({1}); stripping tags and continuing with semantic tokens only.",
                        unit.LineNumber,
                        htmlError));
                }
            }
            else
            {
                parsedHtml = new Translate2ParsedHtml
                {
                    PlainTextWithSemanticTokens = source,
                    StyleSpans = new List<Translate2StyleSpan>()
                };
            }

            result.PlainTextWithSemanticTokens = parsedHtml.PlainTextWithSemanticTokens ?? string.Empty;
            Translate2SemanticParseResult semanticParsed = ParseTranslate2SemanticTokens(result.PlainTextWithSemanticTokens);
            result.SemanticVisibleText = semanticParsed.FinalVisibleText ?? string.Empty;

            // A unit without an apply action cannot receive text, so it throws rather than
            // silently reporting success.
            if (unit.ObjectTextApplyAction == null)
            {
                throw new InvalidOperationException(string.Format(
                    "Pass3 object unit has no apply action for Line-{0}.",
                    unit.LineNumber));
            }
            unit.ObjectTextApplyAction.Invoke(result.SemanticVisibleText);

            if (unit.ObjectTextReadFunc != null)
            {
                string readBackText = string.Empty;
                try
                {
                    // A failing read is logged and treated like an empty read-back, which skips
                    // the comparison below.
                    readBackText = unit.ObjectTextReadFunc.Invoke() ?? string.Empty;
                }
                catch (Exception ex)
                {
                    LogTranslate2(string.Format(
                        "Pass3 Line-{0}: object readback failed ({1}).",
                        unit.LineNumber,
                        ex.Message));
                    readBackText = string.Empty;
                }

                // An empty read-back counts as "unknown" rather than a mismatch, so only non-empty
                // differing text is logged.
                if (readBackText.Length > 0 && !string.Equals(readBackText, result.SemanticVisibleText, StringComparison.Ordinal))
                {
                    LogTranslate2(string.Format(
                        "Pass3 Line-{0}: object readback mismatch. Expected={1}, Actual={2}",
                        unit.LineNumber,
                        DescribeTranslate2PayloadForLog(result.SemanticVisibleText),
                        DescribeTranslate2PayloadForLog(readBackText)));
                }
            }

            return result;
        }

        /// <summary>
        /// Rebuilds a range over the inserted text from a duplicate, so the original range object
        /// is not moved. A negative length is clamped to zero. Any COM failure returns null, which
        /// the caller turns into an exception.
        /// </summary>
        private static Range TryRebindTranslate2InlineSelectionRangeAfterReplace(
            Range originalSelectionRange,
            int replaceStart,
            int replacementLength)
        {
            if (originalSelectionRange == null)
            {
                return null;
            }

            try
            {
                Range reboundRange = originalSelectionRange.Duplicate;
                int safeLength = Math.Max(0, replacementLength);
                reboundRange.SetRange(replaceStart, replaceStart + safeLength);
                return reboundRange;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps only the last Translate2SourceBackgroundSampleLimit characters and writes CR, LF,
        /// vertical tab and bell as visible escapes, so a trace entry stays on one line. For
        /// example, "end\r" is logged as "end\r" with a literal backslash.
        /// </summary>
        private static string EscapeTranslate2TraceTail(string text)
        {
            string value = text ?? string.Empty;
            if (value.Length > Translate2SourceBackgroundSampleLimit)
            {
                value = value.Substring(value.Length - Translate2SourceBackgroundSampleLimit);
            }
            return value
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\v", "\\v")
                .Replace("\a", "\\a");
        }

        /// <summary>
        /// Returns how many spans had at least one property set successfully. Each span is clamped
        /// to the current content length before a range is built, and every failed property counts
        /// as one downgrade.
        /// </summary>
        private static int ApplyTranslate2StyleSpansToParagraph(
            Range paragraphRange,
            IList<Translate2StyleSpan> styleSpans,
            ref int downgradeCount,
            bool trimTrailingParagraphMark)
        {
            if (paragraphRange == null || styleSpans == null || styleSpans.Count == 0)
            {
                return 0;
            }

            Range contentRange = TryGetTranslate2UnitContentRange(paragraphRange, trimTrailingParagraphMark);
            if (contentRange == null)
            {
                return 0;
            }

            int appliedCount = 0;
            int contentStart = contentRange.Start;
            int contentLength = Math.Max(0, contentRange.End - contentRange.Start);
            // Colour and background resets run only when some span sets them, so text outside the
            // coloured spans ends up automatic rather than keeping its earlier colour.
            bool hasForeground = styleSpans.Any(s => s != null && s.Style != null && s.Style.FontColorRgb.HasValue);
            bool hasBackground = styleSpans.Any(s => s != null && s.Style != null && s.Style.BackgroundColorRgb.HasValue);

            if (hasForeground)
            {
                try
                {
                    contentRange.Font.Color = WdColor.wdColorAutomatic;
                }
                catch
                {
                    downgradeCount++;
                }
            }

            if (hasBackground)
            {
                try
                {
                    contentRange.HighlightColorIndex = WdColorIndex.wdAuto;
                }
                catch
                {
                    downgradeCount++;
                }

                try
                {
                    // Shading is reset as well as highlight, because a span's background may be
                    // applied through either one below.
                    Shading shading = contentRange.Font?.Shading;
                    if (shading != null)
                    {
                        shading.Texture = WdTextureIndex.wdTextureNone;
                        shading.BackgroundPatternColorIndex = WdColorIndex.wdAuto;
                        shading.ForegroundPatternColorIndex = WdColorIndex.wdAuto;
                    }
                }
                catch
                {
                    downgradeCount++;
                }
            }

            foreach (Translate2StyleSpan span in styleSpans)
            {
                // Empty spans and spans with no style are skipped here; they would otherwise only
                // cost COM calls.
                if (span == null || span.Length <= 0 || span.Style == null || !span.Style.HasAnyStyle)
                {
                    continue;
                }

                // Clamping example: with content length 15, a span starting at 10 with length 8
                // ends at 15 and covers contentStart+10 to contentStart+15. A span starting at 15
                // or later is skipped.
                int localStart = Math.Max(0, span.StartIndex);
                int localEnd = Math.Max(localStart, span.StartIndex + span.Length);
                if (localStart >= contentLength)
                {
                    continue;
                }
                if (localEnd > contentLength)
                {
                    localEnd = contentLength;
                }
                if (localEnd <= localStart)
                {
                    continue;
                }

                Range spanRange = null;
                try
                {
                    spanRange = paragraphRange.Duplicate;
                    spanRange.SetRange(contentStart + localStart, contentStart + localEnd);
                }
                catch
                {
                    downgradeCount++;
                    continue;
                }

                Translate2HtmlStyleState style = span.Style;
                bool appliedAnyForSpan = false;

                // Every flag is written even when false, so a span explicitly clears bold or
                // italic inherited from the replaced text; Word uses -1 for true. Each property is
                // tried on its own, so one failure does not stop the rest.
                appliedAnyForSpan |= TryApplyWordFontAction(
                    spanRange,
                    f => f.Bold = style.Bold ? -1 : 0,
                    ref downgradeCount);
                appliedAnyForSpan |= TryApplyWordFontAction(
                    spanRange,
                    f => f.Italic = style.Italic ? -1 : 0,
                    ref downgradeCount);
                appliedAnyForSpan |= TryApplyWordFontAction(
                    spanRange,
                    f => f.Underline = style.Underline ? WdUnderline.wdUnderlineSingle : WdUnderline.wdUnderlineNone,
                    ref downgradeCount);
                appliedAnyForSpan |= TryApplyWordFontAction(
                    spanRange,
                    f => f.StrikeThrough = style.Strike ? -1 : 0,
                    ref downgradeCount);
                appliedAnyForSpan |= TryApplyWordFontAction(
                    spanRange,
                    f => f.DoubleStrikeThrough = style.DoubleStrike ? -1 : 0,
                    ref downgradeCount);

                if (style.FontSizePt.HasValue)
                {
                    appliedAnyForSpan |= TryApplyWordFontAction(
                        spanRange,
                        f => f.Size = (float)style.FontSizePt.Value,
                        ref downgradeCount);
                }

                if (style.FontColorRgb.HasValue)
                {
                    appliedAnyForSpan |= TryApplyWordFontAction(
                        spanRange,
                        f => f.Color = (WdColor)RgbToWordColor(style.FontColorRgb.Value),
                        ref downgradeCount);
                }

                // A background colour uses a highlight index when it maps onto Word's highlight
                // palette, falls back to character shading otherwise, and counts a downgrade when
                // neither works.
                if (style.BackgroundColorRgb.HasValue)
                {
                    WdColorIndex mapped;
                    if (TryMapRgbToWordHighlight(style.BackgroundColorRgb.Value, out mapped))
                    {
                        try
                        {
                            spanRange.HighlightColorIndex = mapped;
                            appliedAnyForSpan = true;
                        }
                        catch
                        {
                            downgradeCount++;
                        }
                    }
                    else if (TryApplyWordBackgroundShading(spanRange, style.BackgroundColorRgb.Value))
                    {
                        appliedAnyForSpan = true;
                    }
                    else
                    {
                        downgradeCount++;
                    }
                }

                if (appliedAnyForSpan)
                {
                    appliedCount++;
                }
            }

            return appliedCount;
        }

        /// <summary>
        /// Applies superscript and subscript spans, then hyperlinks, all at offsets relative to the
        /// start of the content range measured once up front. Each failure adds one downgrade and
        /// moves on to the next span.
        /// </summary>
        private static void ApplyTranslate2SemanticFormattingToParagraph(
            Application application,
            Range paragraphRange,
            Translate2SemanticParseResult semanticParsed,
            ref int downgradeCount,
            bool trimTrailingParagraphMark)
        {
            if (paragraphRange == null || semanticParsed == null)
            {
                return;
            }

            Range contentRange = TryGetTranslate2UnitContentRange(paragraphRange, trimTrailingParagraphMark);
            if (contentRange == null)
            {
                return;
            }

            int contentStart = contentRange.Start;
            int contentLength = Math.Max(0, contentRange.End - contentRange.Start);

            // Superscript spans run before subscript spans, and each call clears the opposite
            // flag, so any overlap ends as subscript.
            foreach (Translate2SemanticTextSpan span in semanticParsed.SuperscriptSpans)
            {
                ApplyTranslate2SemanticFontFlag(
                    paragraphRange,
                    contentStart,
                    contentLength,
                    span,
                    isSuperscript: true,
                    downgradeCount: ref downgradeCount);
            }

            foreach (Translate2SemanticTextSpan span in semanticParsed.SubscriptSpans)
            {
                ApplyTranslate2SemanticFontFlag(
                    paragraphRange,
                    contentStart,
                    contentLength,
                    span,
                    isSuperscript: false,
                    downgradeCount: ref downgradeCount);
            }
            // Links are added last first: each hyperlink field inserts its code characters, which
            // would move every later offset.
            foreach (Translate2SemanticHyperlinkSpan span in semanticParsed.HyperlinkSpans.OrderByDescending(s => s?.StartIndex ?? 0))
            {
                // A span with a blank URL cannot become a link, so it is skipped without counting
                // as a downgrade.
                if (span == null || span.Length <= 0 || string.IsNullOrWhiteSpace(span.Url))
                {
                    continue;
                }

                // The same clamping as for style spans: starts past the content are skipped, and
                // ends past it are cut to the content length.
                int localStart = Math.Max(0, span.StartIndex);
                int localEnd = Math.Max(localStart, span.StartIndex + span.Length);
                if (localStart >= contentLength)
                {
                    continue;
                }
                if (localEnd > contentLength)
                {
                    localEnd = contentLength;
                }
                if (localEnd <= localStart)
                {
                    continue;
                }

                try
                {
                    Range range = paragraphRange.Duplicate;
                    range.SetRange(contentStart + localStart, contentStart + localEnd);
                    // The range's own document takes the link, whichever document is active now;
                    // the active one is used only when the range has none.
                    Document document = paragraphRange.Document ?? (application != null ? application.ActiveDocument : null);
                    if (document == null)
                    {
                        downgradeCount++;
                        continue;
                    }
                    object missing = Type.Missing;
                    object address = span.Url;
                    // Only the address is passed; the other optional arguments go in as
                    // Type.Missing, as the COM signature requires by reference.
                    document.Hyperlinks.Add(range, ref address, ref missing, ref missing, ref missing, ref missing);
                }
                catch
                {
                    downgradeCount++;
                }
            }
        }

        /// <summary>
        /// Sets either superscript or subscript on one clamped span and clears the other flag
        /// first, so the text ends up with only the requested one. A span outside the content is
        /// silently ignored, while a COM failure counts a downgrade.
        /// </summary>
        private static void ApplyTranslate2SemanticFontFlag(
            Range paragraphRange,
            int contentStart,
            int contentLength,
            Translate2SemanticTextSpan span,
            bool isSuperscript,
            ref int downgradeCount)
        {
            if (paragraphRange == null || span == null || span.Length <= 0)
            {
                return;
            }

            int localStart = Math.Max(0, span.StartIndex);
            int localEnd = Math.Max(localStart, span.StartIndex + span.Length);
            if (localStart >= contentLength)
            {
                return;
            }

            if (localEnd > contentLength)
            {
                localEnd = contentLength;
            }

            if (localEnd <= localStart)
            {
                return;
            }

            try
            {
                Range range = paragraphRange.Duplicate;
                range.SetRange(contentStart + localStart, contentStart + localEnd);
                if (isSuperscript)
                {
                    range.Font.Subscript = 0;
                    range.Font.Superscript = -1;
                }
                else
                {
                    range.Font.Superscript = 0;
                    range.Font.Subscript = -1;
                }
            }
            catch
            {
                downgradeCount++;
            }
        }

        /// <summary>
        /// Reports true only when the action ran without throwing. Both a null Font and an
        /// exception count as one downgrade, and exceptions never propagate.
        /// </summary>
        private static bool TryApplyWordFontAction(
            Range range,
            Action<Font> action,
            ref int downgradeCount)
        {
            try
            {
                Font font = range != null ? range.Font : null;
                if (font == null)
                {
                    downgradeCount++;
                    return false;
                }

                action(font);
                return true;
            }
            catch
            {
                downgradeCount++;
                return false;
            }
        }

        /// <summary>
        /// Converts spans from tokenized offsets to visible-text offsets through the boundary map.
        /// For "a[[SUP:2]]b" the map is 0,1,1,1,1,1,1,1,2,2,2,3, so a bold span over tokenized
        /// 10..11 ("b") becomes 2..3, and a span over the whole input becomes 0..3.
        /// </summary>
        private static List<Translate2StyleSpan> MapTranslate2StyleSpansToFinalText(
            IList<Translate2StyleSpan> tokenizedSpans,
            int[] boundaryMap)
        {
            List<Translate2StyleSpan> mapped = new List<Translate2StyleSpan>();
            if (tokenizedSpans == null || tokenizedSpans.Count == 0 || boundaryMap == null || boundaryMap.Length == 0)
            {
                return mapped;
            }

            foreach (Translate2StyleSpan span in tokenizedSpans)
            {
                if (span == null || span.Length <= 0 || span.Style == null || !span.Style.HasAnyStyle)
                {
                    continue;
                }

                // Both ends are clamped into the map, whose last index equals the tokenized
                // length, so a span running past the end is cut at the end of the text.
                int tokenizedStart = Math.Max(0, Math.Min(span.StartIndex, boundaryMap.Length - 1));
                int tokenizedEnd = Math.Max(tokenizedStart, Math.Min(span.StartIndex + span.Length, boundaryMap.Length - 1));
                int finalStart = boundaryMap[tokenizedStart];
                int finalEnd = boundaryMap[tokenizedEnd];
                // A span that covers only marker characters maps to zero length and is dropped.
                int finalLength = finalEnd - finalStart;
                if (finalLength <= 0)
                {
                    continue;
                }

                AppendTranslate2StyleSpan(mapped, finalStart, finalLength, span.Style);
            }

            return mapped;
        }

        /// <summary>
        /// Walks the tokenized text once and builds the visible text, the span lists and a boundary
        /// map with one entry per tokenized position plus one for the end. A token without an
        /// unescaped closing "]]" is not matched, so its characters stay as literal visible text.
        /// </summary>
        private static Translate2SemanticParseResult ParseTranslate2SemanticTokens(string input)
        {
            string source = input ?? string.Empty;
            Translate2SemanticParseResult result = new Translate2SemanticParseResult
            {
                SuperscriptSpans = new List<Translate2SemanticTextSpan>(),
                SubscriptSpans = new List<Translate2SemanticTextSpan>(),
                HyperlinkSpans = new List<Translate2SemanticHyperlinkSpan>(),
                TokenizedBoundaryToFinal = new int[source.Length + 1]
            };

            StringBuilder final = new StringBuilder();
            Stack<string> linkStack = new Stack<string>();
            int tokenizedIndex = 0;
            int finalIndex = 0;

            while (tokenizedIndex < source.Length)
            {
                // Each tokenized position records the visible offset it corresponds to before that
                // position is consumed.
                result.TokenizedBoundaryToFinal[tokenizedIndex] = finalIndex;

                string linkUrl;
                int linkStartTagLength;
                if (TryMatchTranslate2LinkStart(source, tokenizedIndex, out linkUrl, out linkStartTagLength))
                {
                    // The loop runs up to and including the position after the marker, so the
                    // boundary right after a link marker maps to the same visible offset as its
                    // start.
                    for (int i = tokenizedIndex; i <= tokenizedIndex + linkStartTagLength && i < result.TokenizedBoundaryToFinal.Length; i++)
                    {
                        result.TokenizedBoundaryToFinal[i] = finalIndex;
                    }
                    tokenizedIndex += linkStartTagLength;
                    // Links nest through a stack, and characters are attributed to the innermost
                    // URL. An end marker with no open link is consumed and ignored.
                    linkStack.Push(linkUrl ?? string.Empty);
                    continue;
                }

                int linkEndTagLength;
                if (TryMatchTranslate2LinkEnd(source, tokenizedIndex, out linkEndTagLength))
                {
                    for (int i = tokenizedIndex; i <= tokenizedIndex + linkEndTagLength && i < result.TokenizedBoundaryToFinal.Length; i++)
                    {
                        result.TokenizedBoundaryToFinal[i] = finalIndex;
                    }
                    tokenizedIndex += linkEndTagLength;
                    if (linkStack.Count > 0)
                    {
                        linkStack.Pop();
                    }
                    continue;
                }

                bool isSuperscript;
                string payload;
                int payloadStart;
                int payloadEndExclusive;
                int tokenLength;
                if (TryMatchTranslate2SupSubToken(
                    source,
                    tokenizedIndex,
                    out isSuperscript,
                    out payload,
                    out payloadStart,
                    out payloadEndExclusive,
                    out tokenLength))
                {
                    int markerStartFinalIndex = finalIndex;
                    // All positions across the "[[SUP:" or "[[SUB:" prefix map to where the
                    // payload begins in the visible text.
                    for (int i = tokenizedIndex; i <= payloadStart && i < result.TokenizedBoundaryToFinal.Length; i++)
                    {
                        result.TokenizedBoundaryToFinal[i] = finalIndex;
                    }

                    for (int payloadIndex = payloadStart; payloadIndex < payloadEndExclusive; payloadIndex++)
                    {
                        result.TokenizedBoundaryToFinal[payloadIndex] = finalIndex;
                        char payloadChar = source[payloadIndex];
                        // A backslash is dropped and the next character is kept literally, and
                        // both positions map to the same visible offset. For example, payload
                        // "a\]b" yields "a]b" with three visible characters.
                        if (payloadChar == '\\' && payloadIndex + 1 < payloadEndExclusive)
                        {
                            payloadIndex++;
                            result.TokenizedBoundaryToFinal[payloadIndex] = finalIndex;
                            payloadChar = source[payloadIndex];
                        }

                        final.Append(payloadChar);
                        // Payload characters inside an open link also extend that link's span.
                        AppendTranslate2HyperlinkCharIfActive(result.HyperlinkSpans, linkStack, finalIndex);
                        finalIndex++;
                        if (payloadIndex + 1 < result.TokenizedBoundaryToFinal.Length)
                        {
                            result.TokenizedBoundaryToFinal[payloadIndex + 1] = finalIndex;
                        }
                    }

                    // The closing "]]" positions map to the visible offset just after the payload.
                    for (int i = payloadEndExclusive; i <= tokenizedIndex + tokenLength && i < result.TokenizedBoundaryToFinal.Length; i++)
                    {
                        result.TokenizedBoundaryToFinal[i] = finalIndex;
                    }

                    // An empty payload such as "[[SUP:]]" adds no span.
                    int markerLength = finalIndex - markerStartFinalIndex;
                    if (markerLength > 0)
                    {
                        List<Translate2SemanticTextSpan> target = isSuperscript
                            ? result.SuperscriptSpans
                            : result.SubscriptSpans;
                        target.Add(new Translate2SemanticTextSpan
                        {
                            StartIndex = markerStartFinalIndex,
                            Length = markerLength
                        });
                    }

                    tokenizedIndex += tokenLength;
                    continue;
                }

                // Ordinary characters copy straight through, one tokenized position to one visible
                // position.
                final.Append(source[tokenizedIndex]);
                AppendTranslate2HyperlinkCharIfActive(result.HyperlinkSpans, linkStack, finalIndex);
                tokenizedIndex++;
                finalIndex++;
                result.TokenizedBoundaryToFinal[tokenizedIndex] = finalIndex;
            }

            // The end boundary is set explicitly, so an empty input still yields a one-entry map
            // of 0.
            result.TokenizedBoundaryToFinal[source.Length] = finalIndex;
            result.FinalVisibleText = final.ToString();
            return result;
        }

        /// <summary>
        /// Grows the last hyperlink span when this character directly follows it with the same URL;
        /// otherwise it starts a new one-character span. After an inner link closes, the outer link
        /// therefore continues in a new span. An empty URL on top of the stack produces no span.
        /// </summary>
        private static void AppendTranslate2HyperlinkCharIfActive(
            IList<Translate2SemanticHyperlinkSpan> hyperlinkSpans,
            Stack<string> linkStack,
            int finalIndex)
        {
            if (hyperlinkSpans == null || linkStack == null || linkStack.Count == 0)
            {
                return;
            }

            string activeUrl = linkStack.Peek();
            if (string.IsNullOrEmpty(activeUrl))
            {
                return;
            }

            if (hyperlinkSpans.Count > 0)
            {
                Translate2SemanticHyperlinkSpan previous = hyperlinkSpans[hyperlinkSpans.Count - 1];
                if (previous.Length > 0
                    && previous.StartIndex + previous.Length == finalIndex
                    && string.Equals(previous.Url, activeUrl, StringComparison.Ordinal))
                {
                    previous.Length++;
                    return;
                }
            }

            hyperlinkSpans.Add(new Translate2SemanticHyperlinkSpan
            {
                StartIndex = finalIndex,
                Length = 1,
                Url = activeUrl
            });
        }

        /// <summary>
        /// Returns the index of the first ']' of the first unescaped "]]" at or after startIndex,
        /// or -1 when there is none.
        /// </summary>
        private static int FindTranslate2TokenClose(string source, int startIndex)
        {
            if (string.IsNullOrEmpty(source) || startIndex < 0)
            {
                return -1;
            }

            for (int i = startIndex; i < source.Length - 1; i++)
            {
                if (source[i] == ']' && source[i + 1] == ']' && !IsTranslate2Escaped(source, i))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A character is escaped when an odd number of backslashes directly precedes it. For
        /// example, "\]" is escaped, while "\\]" is not, because its two backslashes escape each
        /// other.
        /// </summary>
        private static bool IsTranslate2Escaped(string source, int index)
        {
            if (string.IsNullOrEmpty(source) || index <= 0 || index >= source.Length)
            {
                return false;
            }

            int backslashes = 0;
            for (int i = index - 1; i >= 0 && source[i] == '\\'; i--)
            {
                backslashes++;
            }
            return backslashes % 2 == 1;
        }

        /// <summary>
        /// Matches "[[LINK:" at the index and reads the URL up to the next unescaped "]]". For
        /// "[[LINK:u]]" at index 0, close is 8 and tokenLength is 10, which covers the closing
        /// brackets.
        /// </summary>
        private static bool TryMatchTranslate2LinkStart(
            string source,
            int index,
            out string url,
            out int tokenLength)
        {
            url = null;
            tokenLength = 0;
            if (string.IsNullOrEmpty(source) || index < 0 || index >= source.Length)
            {
                return false;
            }

            const string startPrefix = "[[LINK:";
            if (string.Compare(source, index, startPrefix, 0, startPrefix.Length, StringComparison.Ordinal) != 0)
            {
                return false;
            }

            int close = FindTranslate2TokenClose(source, index + startPrefix.Length);
            if (close < 0)
            {
                return false;
            }

            string payload = source.Substring(index + startPrefix.Length, close - (index + startPrefix.Length));
            url = UnescapeTranslate2SemanticTokenPayload(payload);
            tokenLength = close + 2 - index;
            return true;
        }

        /// <summary>
        /// Only the exact, case-sensitive text "[[/LINK]]" (nine characters) counts as a link end.
        /// </summary>
        private static bool TryMatchTranslate2LinkEnd(
            string source,
            int index,
            out int tokenLength)
        {
            tokenLength = 0;
            const string endMarker = "[[/LINK]]";
            if (string.IsNullOrEmpty(source) || index < 0 || index + endMarker.Length > source.Length)
            {
                return false;
            }

            if (string.Compare(source, index, endMarker, 0, endMarker.Length, StringComparison.Ordinal) != 0)
            {
                return false;
            }

            tokenLength = endMarker.Length;
            return true;
        }

        /// <summary>
        /// Recognises "[[SUP:" or "[[SUB:" case-sensitively and reports the raw payload bounds plus
        /// the total token length through "]]". The caller relies on the raw bounds, which still
        /// contain backslashes, to build its boundary map.
        /// </summary>
        private static bool TryMatchTranslate2SupSubToken(
            string source,
            int index,
            out bool isSuperscript,
            out string payload,
            out int payloadStartIndex,
            out int payloadEndIndexExclusive,
            out int tokenLength)
        {
            isSuperscript = false;
            payload = null;
            payloadStartIndex = 0;
            payloadEndIndexExclusive = 0;
            tokenLength = 0;

            if (string.IsNullOrEmpty(source) || index < 0 || index >= source.Length)
            {
                return false;
            }

            string prefix;
            if (string.Compare(source, index, "[[SUP:", 0, 6, StringComparison.Ordinal) == 0)
            {
                isSuperscript = true;
                prefix = "[[SUP:";
            }
            else if (string.Compare(source, index, "[[SUB:", 0, 6, StringComparison.Ordinal) == 0)
            {
                isSuperscript = false;
                prefix = "[[SUB:";
            }
            else
            {
                return false;
            }

            int close = FindTranslate2TokenClose(source, index + prefix.Length);
            if (close < 0)
            {
                return false;
            }

            payloadStartIndex = index + prefix.Length;
            payloadEndIndexExclusive = close;
            string rawPayload = source.Substring(payloadStartIndex, payloadEndIndexExclusive - payloadStartIndex);
            payload = UnescapeTranslate2SemanticTokenPayload(rawPayload);
            tokenLength = close + 2 - index;
            return true;
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for ']' are not doubled again.
        /// For example, "a]b" becomes "a\]b" and "a\b" becomes "a\\b".
        /// </summary>
        private static string EscapeTranslate2SemanticTokenPayload(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value
                .Replace("\\", "\\\\")
                .Replace("]", "\\]");
        }

        /// <summary>
        /// Reverses the escaping: a backslash is dropped and the following character kept as is,
        /// and a lone trailing backslash is kept literally.
        /// </summary>
        private static string UnescapeTranslate2SemanticTokenPayload(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(value.Length);
            bool escaped = false;
            foreach (char ch in value)
            {
                if (escaped)
                {
                    sb.Append(ch);
                    escaped = false;
                    continue;
                }

                if (ch == '\\')
                {
                    escaped = true;
                    continue;
                }

                sb.Append(ch);
            }

            if (escaped)
            {
                sb.Append('\\');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Wrapping in a root element lets bare text and several top-level tags parse as one XML
        /// document. PreserveWhitespace keeps spaces, so the offsets match the text. An HTML-only
        /// entity such as &amp;nbsp; is not defined in XML, so it makes the parse fail and sends
        /// the caller down the strip-tags path.
        /// </summary>
        private static bool TryParseHtmlSubset(string html, out Translate2ParsedHtml parsed, out string error)
        {
            parsed = null;
            error = null;
            try
            {
                string wrapped = "<root>" + (html ?? string.Empty) + "</root>";
                XElement root = XElement.Parse(wrapped, LoadOptions.PreserveWhitespace);
                StringBuilder plainText = new StringBuilder();
                List<Translate2StyleSpan> spans = new List<Translate2StyleSpan>();
                Translate2HtmlStyleState initialState = new Translate2HtmlStyleState();
                foreach (XNode node in root.Nodes())
                {
                    VisitTranslate2HtmlNode(node, initialState, plainText, spans);
                }

                parsed = new Translate2ParsedHtml
                {
                    PlainTextWithSemanticTokens = plainText.ToString(),
                    StyleSpans = spans
                };
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, including the unsupported-tag errors thrown by the visitor,
                // becomes a false return carrying the message.
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Depth-first walk that appends text in document order and records a span for every text
        /// node carrying style. Child elements get a cloned style, so formatting never leaks to
        /// siblings. For example, "&lt;b&gt;x&lt;i&gt;y&lt;/i&gt;&lt;/b&gt;" gives "x" bold and "y"
        /// bold and italic.
        /// </summary>
        private static void VisitTranslate2HtmlNode(
            XNode node,
            Translate2HtmlStyleState currentStyle,
            StringBuilder plainText,
            IList<Translate2StyleSpan> spans)
        {
            // CDATA sections derive from XText, so they are taken as plain text here.
            if (node is XText textNode)
            {
                if (textNode.Value.Length == 0)
                {
                    return;
                }

                int startIndex = plainText.Length;
                plainText.Append(textNode.Value);
                if (currentStyle != null && currentStyle.HasAnyStyle)
                {
                    AppendTranslate2StyleSpan(spans, startIndex, plainText.Length - startIndex, currentStyle);
                }
                return;
            }

            // Comments and processing instructions are neither text nor elements, so they fail the
            // whole parse.
            if (!(node is XElement element))
            {
                throw new InvalidOperationException("Unsupported XML node in Translate HTML subset.");
            }

            // Tag names are lower-cased, so "<B>" is accepted like "<b>".
            string tagName = element.Name.LocalName.ToLowerInvariant();
            Translate2HtmlStyleState childStyle = currentStyle == null
                ? new Translate2HtmlStyleState()
                : currentStyle.Clone();

            switch (tagName)
            {
                case "b":
                    EnsureTranslate2NoAttributes(element);
                    childStyle.Bold = true;
                    break;
                case "i":
                    EnsureTranslate2NoAttributes(element);
                    childStyle.Italic = true;
                    break;
                case "u":
                    EnsureTranslate2NoAttributes(element);
                    childStyle.Underline = true;
                    break;
                case "s":
                    EnsureTranslate2NoAttributes(element);
                    childStyle.Strike = true;
                    break;
                case "ds":
                    EnsureTranslate2NoAttributes(element);
                    childStyle.DoubleStrike = true;
                    break;
                case "span":
                    ApplyTranslate2SpanStyleAttributes(element, childStyle);
                    break;
                default:
                    // Any tag outside this set aborts the parse, and the caller then strips the
                    // tags and keeps only the semantic tokens.
                    throw new InvalidOperationException("Unsupported tag in Translate HTML subset: <" + tagName + ">");
            }

            foreach (XNode childNode in element.Nodes())
            {
                VisitTranslate2HtmlNode(childNode, childStyle, plainText, spans);
            }
        }
    }
}
