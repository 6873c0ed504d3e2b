/*
 * Converts between Word content and a small HTML-like markup used for translation, and keeps each
 * side consistent with the other. One set of helpers checks element attributes and turns span
 * style declarations into a style state. Those styles are recorded as merged character spans.
 * Another set repairs background highlighting in returned HTML: it takes short highlighted
 * snippets from the source markup, finds each one exactly once in the locked plain text, and
 * rebuilds the highlight spans by mapping plain-text positions to HTML positions. Paragraph units
 * are packed into "[Line-N]: " blocks and parsed back into dictionaries keyed by line number. The
 * remaining helpers trim Word ranges, build range keys and normalize raw Word text and values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Word = Microsoft.Office.Interop.Word;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Throws InvalidOperationException naming the element when it carries any attribute at
        /// all; a null element passes without error.
        /// </summary>
        private static void EnsureTranslate2NoAttributes(XElement element)
        {
            if (element == null)
            {
                return;
            }

            if (element.Attributes().Any())
            {
                throw new InvalidOperationException("Attributes are not allowed on <" + element.Name.LocalName + ">.");
            }
        }

        /// <summary>
        /// Reads the one allowed attribute of a span into style. With no attributes, style is left
        /// unchanged. More than one attribute, or a single one not named "style"
        /// (case-insensitive), throws. Each ';'-separated "prop:value" declaration is handled on
        /// its own. A property name is lowercased, so "COLOR" matches. Invalid values and
        /// unsupported properties are logged and skipped, and a later valid declaration of the same
        /// property overwrites an earlier one. For example, "color:#FF0000; font-weight:bold" sets
        /// FontColorRgb and logs font-weight as unsupported.
        /// </summary>
        private static void ApplyTranslate2SpanStyleAttributes(XElement element, Translate2HtmlStyleState style)
        {
            if (element == null || style == null)
            {
                return;
            }

            var attributes = element.Attributes().ToList();
            if (attributes.Count == 0)
            {
                return;
            }

            if (attributes.Count != 1 || !string.Equals(attributes[0].Name.LocalName, "style", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("<span> may only have a style attribute.");
            }

            var styleText = attributes[0].Value ?? string.Empty;
            var declarations = styleText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var declarationRaw in declarations)
            {
                var declaration = declarationRaw ?? string.Empty;
                var colon = declaration.IndexOf(':');
                // A colon at index 0 or no colon at all skips the declaration, so entries like
                // ":red" or "bold" are ignored without logging.
                if (colon <= 0)
                {
                    continue;
                }

                var prop = declaration.Substring(0, colon).Trim().ToLowerInvariant();
                // Only the first colon splits the declaration, so any later colons stay inside the
                // value.
                var value = declaration.Substring(colon + 1).Trim();
                if (prop == "color")
                {
                    if (!TryParseTranslate2CssHexColor(value, out int colorRgb))
                    {
                        LogTranslate2("Pass3 HTML parse: ignoring invalid span color value: " + value);
                        continue;
                    }

                    style.FontColorRgb = colorRgb;
                    continue;
                }

                if (prop == "background-color")
                {
                    if (!TryParseTranslate2CssHexColor(value, out int backgroundRgb))
                    {
                        LogTranslate2("Pass3 HTML parse: ignoring invalid span background-color value: " + value);
                        continue;
                    }

                    style.BackgroundColorRgb = backgroundRgb;
                    continue;
                }

                if (prop == "font-size")
                {
                    if (!TryParseTranslate2CssFontSizePt(value, out double sizePt))
                    {
                        LogTranslate2("Pass3 HTML parse: ignoring invalid span font-size value: " + value);
                        continue;
                    }

                    style.FontSizePt = sizePt;
                    continue;
                }

                LogTranslate2("Pass3 HTML parse: ignoring unsupported span style property: " + prop);
            }
        }

        /// <summary>
        /// Records a styled character range in order. When the last span ends exactly at startIndex
        /// and has an equal style, it grows that span instead of adding a new one. For example, a
        /// last span (0, 3) followed by a call with (3, 2) and the same style becomes (0, 5).
        /// Nothing is recorded for a non-positive length or for a style with no properties set.
        /// </summary>
        private static void AppendTranslate2StyleSpan(IList<Translate2StyleSpan> spans, int startIndex, int length, Translate2HtmlStyleState style)
        {
            if (spans == null || style == null || length <= 0 || !style.HasAnyStyle)
            {
                return;
            }

            if (spans.Count > 0)
            {
                var last = spans[spans.Count - 1];
                // Adjacency must be exact: a gap or an overlap with the previous span starts a new
                // span even when the styles match.
                if (last != null && last.StartIndex + last.Length == startIndex && last.Style != null && last.Style.StyleEquals(style))
                {
                    last.Length += length;
                    return;
                }
            }

            // The span stores style.Clone() rather than the caller's style object, which the
            // caller may keep changing as parsing goes on.
            spans.Add(new Translate2StyleSpan
            {
                StartIndex = startIndex,
                Length = length,
                Style = style.Clone()
            });
        }

        private static string StripTranslate2HtmlTagsAndDecode(string html)
        {
            var htmlText = html ?? string.Empty;
            // Tags are stripped before entities are decoded, so an encoded "&lt;b&gt;" survives as
            // the literal text "<b>".
            return WebUtility.HtmlDecode(Translate2HtmlTagStripRegex.Replace(htmlText, string.Empty));
        }

        /// <summary>
        /// Guards against output whose background highlighting covers much more text than the
        /// source did. It takes short highlighted snippets (anchors) from the source markup and
        /// finds where each one sits in the locked plain text. When measured coverage passes the
        /// threshold, it removes every background from the span styles and injects one fresh
        /// background span per target. Every early exit returns formattedHtml unchanged.
        /// </summary>
        private static string Translate2ClampOverAppliedBackgroundFromSource(string sourceReferenceHtml, string formattedHtml, string lockedText)
        {
            var sourceText = sourceReferenceHtml ?? string.Empty;
            var formatted = formattedHtml ?? string.Empty;
            var locked = lockedText ?? string.Empty;
            if (sourceText.Length == 0 || formatted.Length == 0 || locked.Length == 0)
            {
                return formatted;
            }

            // Locked text that contains "[[" is returned unchanged; the semantic token markers
            // checked elsewhere in this class all begin with it.
            if (locked.IndexOf("[[", StringComparison.Ordinal) >= 0)
            {
                return formatted;
            }

            var sourceHasBackground = sourceText.IndexOf("background-color", StringComparison.OrdinalIgnoreCase) >= 0;
            var formattedHasBackground = formatted.IndexOf("background-color", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!sourceHasBackground || !formattedHasBackground)
            {
                return formatted;
            }

            var anchors = Translate2ExtractBackgroundAnchors(sourceText);
            if (anchors.Count == 0)
            {
                return formatted;
            }

            var resolvedTargets = Translate2ResolveUniqueBackgroundTargets(locked, anchors);
            if (resolvedTargets.Count == 0)
            {
                return formatted;
            }

            // Coverage counts characters outside tags that sit inside any highlighted span, while
            // the anticipated value counts only the characters of the resolved targets.
            var coverageBefore = Translate2CountBackgroundCoverageInHtml(formatted);
            var anticipatedCoverage = resolvedTargets.Sum(t => t.Length);
            // The threshold is the larger of twice the anticipated coverage and anticipated plus
            // two. For 5 anticipated characters the limit is max(10, 7) = 10, so the rewrite only
            // runs when more than 10 characters are covered. For 1 anticipated character the limit
            // is max(2, 3) = 3.
            if (anticipatedCoverage <= 0 || coverageBefore <= Math.Max(anticipatedCoverage * 2, anticipatedCoverage + 2))
            {
                return formatted;
            }

            var rebuilt = Translate2RemoveBackgroundColorFromSpanStyles(formatted);
            // Each injection maps plain positions again on the current rebuilt string. The mapper
            // skips tags, so spans inserted earlier do not shift the plain indices of later
            // targets.
            foreach (var target in resolvedTargets.OrderByDescending(t => t.StartIndex))
            {
                rebuilt = Translate2InjectBackgroundSpanAtPlainRange(rebuilt, target.StartIndex, target.Length, target.BackgroundHex);
                // An empty result means a position could not be mapped, so the whole rewrite is
                // abandoned and the original is kept.
                if (rebuilt.Length == 0)
                {
                    return formatted;
                }
            }

            // The rebuilt markup is accepted only if it decodes to exactly the locked text,
            // compared ordinally.
            var rebuiltPlain = StripTranslate2HtmlTagsAndDecode(rebuilt);
            if (!string.Equals(rebuiltPlain, locked, StringComparison.Ordinal))
            {
                return formatted;
            }

            return rebuilt;
        }

        /// <summary>
        /// Collects distinct (text, background) anchors from the styled spans that the span regex
        /// matches in the source markup. A span counts only when its style yields a normalized
        /// background hex and its decoded, trimmed inner text is between 1 and 24 characters.
        /// Duplicates are matched on the exact text and a case-insensitive hex.
        /// </summary>
        private static List<Translate2BackgroundAnchor> Translate2ExtractBackgroundAnchors(string sourceReferenceHtml)
        {
            var anchors = new List<Translate2BackgroundAnchor>();
            if (string.IsNullOrWhiteSpace(sourceReferenceHtml))
            {
                return anchors;
            }

            var matches = Translate2SpanWithStyleRegex.Matches(sourceReferenceHtml);
            foreach (Match match in matches)
            {
                var styleText = match.Groups["style"] != null ? (match.Groups["style"].Value ?? string.Empty) : string.Empty;
                var backgroundHex = Translate2ExtractNormalizedBackgroundHex(styleText);
                if (string.IsNullOrWhiteSpace(backgroundHex))
                {
                    continue;
                }

                var innerHtml = match.Groups["inner"] != null ? (match.Groups["inner"].Value ?? string.Empty) : string.Empty;
                // Inner markup is stripped of tags and decoded before trimming, so "<b>Sale</b> "
                // becomes the anchor text "Sale".
                var plainText = (StripTranslate2HtmlTagsAndDecode(innerHtml) ?? string.Empty).Trim();
                if (plainText.Length == 0 || plainText.Length > 24)
                {
                    continue;
                }

                var duplicate = anchors.Any(a =>
                    string.Equals(a.Text, plainText, StringComparison.Ordinal) &&
                    string.Equals(a.BackgroundHex, backgroundHex, StringComparison.OrdinalIgnoreCase));
                if (duplicate)
                {
                    continue;
                }

                anchors.Add(new Translate2BackgroundAnchor
                {
                    Text = plainText,
                    BackgroundHex = backgroundHex
                });
            }

            return anchors;
        }

        /// <summary>
        /// Turns anchors into positioned targets in the locked text. An anchor whose text appears
        /// zero times, or more than once, is dropped because its position would be ambiguous. An
        /// anchor that overlaps a target already accepted is also dropped, so the earlier anchor in
        /// the list wins. For example, with locked text "cat and cat dog", "cat" is skipped and
        /// "dog" becomes (12, 3).
        /// </summary>
        private static List<Translate2BackgroundTarget> Translate2ResolveUniqueBackgroundTargets(string lockedText, IList<Translate2BackgroundAnchor> anchors)
        {
            var targets = new List<Translate2BackgroundTarget>();
            if (string.IsNullOrEmpty(lockedText) || anchors == null || anchors.Count == 0)
            {
                return targets;
            }

            foreach (var anchor in anchors)
            {
                if (anchor == null || string.IsNullOrEmpty(anchor.Text))
                {
                    continue;
                }

                var chosenText = anchor.Text;
                var chosenStart = Translate2TryFindUniqueOccurrenceStart(lockedText, chosenText);
                if (chosenStart < 0)
                {
                    var trimmed = chosenText.Trim();
                    // The trimmed retry runs only when trimming changes the text and leaves at
                    // least two characters.
                    if (!string.Equals(trimmed, chosenText, StringComparison.Ordinal) && trimmed.Length >= 2)
                    {
                        chosenStart = Translate2TryFindUniqueOccurrenceStart(lockedText, trimmed);
                        if (chosenStart >= 0)
                        {
                            chosenText = trimmed;
                        }
                    }
                }

                if (chosenStart < 0)
                {
                    continue;
                }

                var overlapsExisting = targets.Any(t => Translate2RangesOverlap(t.StartIndex, t.Length, chosenStart, chosenText.Length));
                if (overlapsExisting)
                {
                    continue;
                }

                targets.Add(new Translate2BackgroundTarget
                {
                    StartIndex = chosenStart,
                    Length = chosenText.Length,
                    BackgroundHex = anchor.BackgroundHex
                });
            }

            return targets;
        }

        /// <summary>
        /// Returns the first index only when the needle occurs exactly once, and -1 otherwise. The
        /// second search starts after the end of the first match, so overlapping repeats are not
        /// counted: "aa" in "aaa" is found at 0, the search from 2 finds nothing, and 0 is
        /// returned.
        /// </summary>
        private static int Translate2TryFindUniqueOccurrenceStart(string haystack, string needle)
        {
            if (string.IsNullOrEmpty(haystack) || string.IsNullOrEmpty(needle))
            {
                return -1;
            }

            var first = haystack.IndexOf(needle, StringComparison.Ordinal);
            if (first < 0)
            {
                return -1;
            }

            var second = haystack.IndexOf(needle, first + needle.Length, StringComparison.Ordinal);
            if (second >= 0)
            {
                return -1;
            }

            return first;
        }

        /// <summary>
        /// Treats both ranges as half-open [start, start + length), so touching ranges such as (0,
        /// 3) and (3, 2) do not overlap.
        /// </summary>
        private static bool Translate2RangesOverlap(int aStart, int aLength, int bStart, int bLength)
        {
            var aEnd = aStart + aLength;
            var bEnd = bStart + bLength;
            return aStart < bEnd && bStart < aEnd;
        }

        /// <summary>
        /// Returns the background color from the background regex's "hex" group in uppercase, or
        /// null when the style is blank or has no match. A four-character value is taken as '#'
        /// plus three digits and expanded, so "#a1f" becomes "#AA11FF". Longer values are only
        /// uppercased.
        /// </summary>
        private static string Translate2ExtractNormalizedBackgroundHex(string styleText)
        {
            if (string.IsNullOrWhiteSpace(styleText))
            {
                return null;
            }

            var match = Translate2BackgroundCssRegex.Match(styleText);
            if (!match.Success)
            {
                return null;
            }

            var hex = match.Groups["hex"] != null ? (match.Groups["hex"].Value ?? string.Empty) : string.Empty;
            if (hex.Length == 4)
            {
                var r = char.ToUpperInvariant(hex[1]);
                var g = char.ToUpperInvariant(hex[2]);
                var b = char.ToUpperInvariant(hex[3]);
                return "#" + r + r + g + g + b + b;
            }

            return hex.ToUpperInvariant();
        }

        /// <summary>
        /// Counts the characters outside tags that fall inside a highlighted span. The stack holds
        /// one flag per open span, true when that span's style has a background color. Closing span
        /// tags pop the stack, and an unmatched closing tag is ignored. Non-span tags neither push
        /// nor pop. An unterminated '&lt;' ends the scan. Characters are counted raw, so an entity
        /// such as "&amp;amp;" adds 5.
        /// </summary>
        private static int Translate2CountBackgroundCoverageInHtml(string html)
        {
            var source = html ?? string.Empty;
            var spanStack = new List<bool>();
            var coveredPlainChars = 0;
            var index = 0;

            while (index < source.Length)
            {
                if (source[index] == '<')
                {
                    var close = source.IndexOf('>', index + 1);
                    if (close < 0)
                    {
                        break;
                    }

                    var tag = source.Substring(index, close - index + 1);
                    var isCloseSpan = Translate2SpanCloseTagRegex.IsMatch(tag);
                    if (isCloseSpan)
                    {
                        if (spanStack.Count > 0)
                        {
                            spanStack.RemoveAt(spanStack.Count - 1);
                        }
                    }
                    else
                    {
                        var openMatch = Translate2SpanOpenTagRegex.Match(tag);
                        if (openMatch.Success)
                        {
                            var attrs = openMatch.Groups["attrs"] != null ? (openMatch.Groups["attrs"].Value ?? string.Empty) : string.Empty;
                            var styleMatch = Translate2StyleAttributeRegex.Match(attrs);
                            var styleText = styleMatch.Success && styleMatch.Groups["style"] != null
                                ? (styleMatch.Groups["style"].Value ?? string.Empty)
                                : string.Empty;
                            var hasBackground = !string.IsNullOrWhiteSpace(Translate2ExtractNormalizedBackgroundHex(styleText));
                            spanStack.Add(hasBackground);
                        }
                    }

                    index = close + 1;
                    continue;
                }

                // Any open highlighted span counts, not just the innermost one, so plain text in a
                // span nested inside a highlighted span is still covered.
                var inBackgroundSpan = spanStack.Any(v => v);
                if (inBackgroundSpan)
                {
                    coveredPlainChars++;
                }

                index++;
            }

            return coveredPlainChars;
        }

        /// <summary>
        /// Rewrites every opening span tag so it has no background-color. The remaining
        /// declarations are rebuilt as "prop:value" pairs joined by "; ", and a bare "&lt;span&gt;"
        /// is emitted when nothing is left or no style attribute is found. Other attributes are
        /// dropped. For example, &lt;span class="x" style="color:#111;background-color:#FF0"&gt;
        /// becomes &lt;span style="color:#111"&gt;. Closing tags are left alone, so the number of
        /// spans and their nesting stay the same.
        /// </summary>
        private static string Translate2RemoveBackgroundColorFromSpanStyles(string html)
        {
            var source = html ?? string.Empty;
            return Regex.Replace(source, "<span\\b[^>]*>", m =>
            {
                var tag = m.Value ?? string.Empty;
                var openMatch = Translate2SpanOpenTagRegex.Match(tag);
                if (!openMatch.Success)
                {
                    return "<span>";
                }

                var attrs = openMatch.Groups["attrs"] != null ? (openMatch.Groups["attrs"].Value ?? string.Empty) : string.Empty;
                var styleMatch = Translate2StyleAttributeRegex.Match(attrs);
                if (!styleMatch.Success)
                {
                    return "<span>";
                }

                var styleText = styleMatch.Groups["style"] != null ? (styleMatch.Groups["style"].Value ?? string.Empty) : string.Empty;
                var kept = new List<string>();
                var declarations = styleText.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var declRaw in declarations)
                {
                    var decl = (declRaw ?? string.Empty).Trim();
                    if (decl.Length == 0)
                    {
                        continue;
                    }

                    var colonIndex = decl.IndexOf(':');
                    if (colonIndex <= 0)
                    {
                        continue;
                    }

                    var prop = decl.Substring(0, colonIndex).Trim();
                    var value = decl.Substring(colonIndex + 1).Trim();
                    // Declarations with an empty value, such as "color:", are dropped rather than
                    // written back.
                    if (prop.Length == 0 || value.Length == 0)
                    {
                        continue;
                    }

                    if (prop.Equals("background-color", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    kept.Add(prop + ":" + value);
                }

                return kept.Count > 0
                    ? ("<span style=\"" + string.Join("; ", kept) + "\">")
                    : "<span>";
            }, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Wraps the plain-text range [plainStart, plainStart + length) in a new background span.
        /// It returns an empty string on invalid input or when a position cannot be mapped. For
        /// example, with "&lt;b&gt;Hi&lt;/b&gt; there", plainStart 3 and length 5, plain 3 maps to
        /// 10 and the last character, plain 7, maps to 14. The result is "&lt;b&gt;Hi&lt;/b&gt;
        /// &lt;span style=\"background-color:#FFFF00\"&gt;there&lt;/span&gt;".
        /// </summary>
        private static string Translate2InjectBackgroundSpanAtPlainRange(string html, int plainStart, int length, string backgroundHex)
        {
            if (string.IsNullOrEmpty(html) || plainStart < 0 || length <= 0 || string.IsNullOrWhiteSpace(backgroundHex))
            {
                return string.Empty;
            }

            var htmlStart = Translate2MapPlainIndexToHtmlIndex(html, plainStart);
            // The end is taken just after the range's last character, so tags between the range
            // and the next text stay outside the injected span and the markup stays nested.
            var htmlLast = Translate2MapPlainIndexToHtmlIndex(html, plainStart + length - 1);
            var htmlEnd = htmlLast < 0 ? -1 : htmlLast + 1;
            // The range fails when either end cannot be mapped.
            if (htmlStart < 0 || htmlEnd < htmlStart)
            {
                return string.Empty;
            }

            var openTag = "<span style=\"background-color:" + backgroundHex + "\">";
            return html.Substring(0, htmlStart) + openTag + html.Substring(htmlStart, htmlEnd - htmlStart) + "</span>" + html.Substring(htmlEnd);
        }

        /// <summary>
        /// Walks the HTML while skipping whole tags and counting every other character as one plain
        /// character. It returns the HTML index of the character at the target plain index, so a
        /// position just after a tag lands past that tag. A target equal to the total plain length
        /// maps to html.Length, and anything beyond that, or an unterminated tag, gives -1. For
        /// example, in "&lt;b&gt;Hi&lt;/b&gt;" plain 1 maps to 4 and plain 2 maps to 9. Empty HTML
        /// maps only position 0.
        /// </summary>
        private static int Translate2MapPlainIndexToHtmlIndex(string html, int plainIndexTarget)
        {
            if (string.IsNullOrEmpty(html))
            {
                return plainIndexTarget == 0 ? 0 : -1;
            }

            if (plainIndexTarget < 0)
            {
                return -1;
            }

            var plainIndex = 0;
            var i = 0;
            while (i < html.Length)
            {
                if (html[i] == '<')
                {
                    var close = html.IndexOf('>', i + 1);
                    if (close < 0)
                    {
                        return -1;
                    }

                    i = close + 1;
                    continue;
                }

                if (plainIndex == plainIndexTarget)
                {
                    return i;
                }

                i++;
                plainIndex++;
            }

            return plainIndex == plainIndexTarget ? html.Length : -1;
        }

        /// <summary>
        /// Reports whether the allowed-tag regex matches anywhere in the text; it does not check
        /// that the markup is well formed.
        /// </summary>
        private static bool LooksLikeTranslate2Html(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return Translate2AllowedTagRegex.IsMatch(text);
        }

        /// <summary>
        /// Looks for any of four literal marker prefixes. The check is ordinal and case-sensitive,
        /// so "[[sup:" does not count.
        /// </summary>
        private static bool ContainsTranslate2SemanticTokenMarker(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return text.IndexOf("[[SUP:", StringComparison.Ordinal) >= 0
                || text.IndexOf("[[SUB:", StringComparison.Ordinal) >= 0
                || text.IndexOf("[[LINK:", StringComparison.Ordinal) >= 0
                || text.IndexOf("[[/LINK]]", StringComparison.Ordinal) >= 0;
        }

        private static bool ContainsTranslate2AllowedHtmlTag(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            return Translate2AllowedTagRegex.IsMatch(text);
        }

        /// <summary>
        /// Groups non-null units into batches of at most batchSize, using 25 when batchSize is
        /// below 1. A batch is closed only when the next unit arrives and the batch is already
        /// full, so 60 units with size 25 give batches of 25, 25 and 10. Each LineBlock joins
        /// "[Line-N]: text" lines with CRLF, where N is the unit's own LineNumber rather than its
        /// position, and null text becomes empty.
        /// </summary>
        private static List<Translate2Pass1Batch> BuildTranslate2Pass1Batches(IList<Translate2ParagraphUnit> units, int batchSize)
        {
            var batches = new List<Translate2Pass1Batch>();
            if (units == null || units.Count == 0)
            {
                return batches;
            }

            if (batchSize < 1)
            {
                batchSize = 25;
            }

            var currentUnits = new List<Translate2ParagraphUnit>();
            var currentBuilder = new StringBuilder();
            foreach (var unit in units)
            {
                if (unit == null)
                {
                    continue;
                }

                if (currentUnits.Count >= batchSize)
                {
                    batches.Add(new Translate2Pass1Batch
                    {
                        Units = currentUnits,
                        LineBlock = currentBuilder.ToString()
                    });
                    // A new list is made instead of clearing the old one, which was just handed to
                    // the finished batch; the builder can be cleared because its text was already
                    // captured by ToString.
                    currentUnits = new List<Translate2ParagraphUnit>();
                    currentBuilder.Clear();
                }

                currentUnits.Add(unit);
                if (currentBuilder.Length > 0)
                {
                    currentBuilder.Append("\r\n");
                }

                currentBuilder
                    .Append("[Line-")
                    .Append(unit.LineNumber)
                    .Append("]: ")
                    .Append(unit.SourceTextWithSemanticTokens ?? string.Empty);
            }

            if (currentUnits.Count > 0)
            {
                batches.Add(new Translate2Pass1Batch
                {
                    Units = currentUnits,
                    LineBlock = currentBuilder.ToString()
                });
            }

            return batches;
        }

        /// <summary>
        /// Parses a bracketed response block into a map from line number to text, using the
        /// bracketed-line regex groups "num" and "text". Lines are split on CRLF or LF. Blank
        /// lines, lines that do not match, and numbers that do not fit an int are skipped without
        /// error. A number that appears twice throws, and line numbers that never appear are simply
        /// missing from the result.
        /// </summary>
        private static Dictionary<int, string> ParseTranslate2BracketedLineBlock(string lineBlock)
        {
            var lines = new Dictionary<int, string>();
            if (string.IsNullOrWhiteSpace(lineBlock))
            {
                return lines;
            }

            var splitLines = lineBlock.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var lineRaw in splitLines)
            {
                if (string.IsNullOrWhiteSpace(lineRaw))
                {
                    continue;
                }

                var match = Translate2BracketedLineRegex.Match(lineRaw);
                if (!match.Success)
                {
                    continue;
                }

                int lineNumber;
                if (!int.TryParse(match.Groups["num"].Value, out lineNumber))
                {
                    continue;
                }

                if (lines.ContainsKey(lineNumber))
                {
                    throw new InvalidOperationException("Duplicate [Line-" + lineNumber.ToString(CultureInfo.InvariantCulture) + "] in Pass1 response.");
                }

                lines[lineNumber] = match.Groups["text"].Value ?? string.Empty;
            }

            return lines;
        }

        /// <summary>
        /// Maps "Korean", "ko" and "ko-KR" to "ko", and "English", "en" and "en-US" to "en",
        /// ignoring case. Null or blank input becomes "ko". Any other value is returned trimmed but
        /// otherwise as given, so " fr " becomes "fr".
        /// </summary>
        private static string NormalizeTranslate2TargetLanguage(string targetLanguage)
        {
            var normalized = (targetLanguage ?? string.Empty).Trim();
            if (normalized.Length == 0)
            {
                return "ko";
            }

            if (string.Equals(normalized, "Korean", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "ko", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "ko-KR", StringComparison.OrdinalIgnoreCase))
            {
                return "ko";
            }

            if (string.Equals(normalized, "English", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "en", StringComparison.OrdinalIgnoreCase)
                || string.Equals(normalized, "en-US", StringComparison.OrdinalIgnoreCase))
            {
                return "en";
            }

            return normalized;
        }

        /// <summary>
        /// Combines the hyperlink's Address and SubAddress into one string, reading each in its own
        /// try so a failing COM read counts as empty. With no address, only the subaddress is
        /// returned. An address that already contains '#' is returned as is. Otherwise the result
        /// is "address#subaddress", for example "page.htm" and "Top" give "page.htm#Top".
        /// </summary>
        private static string BuildTranslate2HyperlinkUrl(Word.Hyperlink hyperlink)
        {
            if (hyperlink == null)
            {
                return string.Empty;
            }

            var address = string.Empty;
            var subAddress = string.Empty;
            try
            {
                address = hyperlink.Address ?? string.Empty;
            }
            catch
            {
                address = string.Empty;
            }

            try
            {
                subAddress = hyperlink.SubAddress ?? string.Empty;
            }
            catch
            {
                subAddress = string.Empty;
            }

            if (address.Length == 0)
            {
                return subAddress;
            }

            if (subAddress.Length == 0)
            {
                return address;
            }

            if (address.IndexOf("#", StringComparison.Ordinal) >= 0)
            {
                return address;
            }

            return address + "#" + subAddress;
        }

        private static Word.Range TryGetParagraphContentRange(Word.Range paragraphRange)
        {
            if (paragraphRange == null)
            {
                return null;
            }

            Word.Range work;
            try
            {
                work = paragraphRange.Duplicate;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Translate could not duplicate a paragraph range.", ex);
            }

            if (work == null)
            {
                throw new InvalidOperationException("Translate could not duplicate a paragraph range (null).");
            }

            while (work.End > work.Start)
            {
                Word.Range tail;
                string tailText;
                try
                {
                    tail = work.Duplicate;
                    // The tail covers exactly the last character of the current working range.
                    tail.SetRange(work.End - 1, work.End);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Translate could not inspect terminal markers for a paragraph range.", ex);
                }

                try
                {
                    tailText = tail.Text ?? string.Empty;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("Translate could not read terminal marker text for a paragraph range.", ex);
                }

                if (!string.Equals(tailText, "\r", StringComparison.Ordinal)
                    && !string.Equals(tailText, "\u0007", StringComparison.Ordinal)
                    && !string.Equals(tailText, "\r\u0007", StringComparison.Ordinal))
                {
                    break;
                }

                work.End = work.End - 1;
            }

            return work;
        }

        private static Word.Range TryGetTranslate2UnitContentRange(Translate2ParagraphUnit unit)
        {
            if (unit == null)
            {
                return null;
            }

            return TryGetTranslate2UnitContentRange(unit.ParagraphRange, unit.TrimTrailingParagraphMark);
        }

        /// <summary>
        /// Without trimming, this returns a plain duplicate and turns a failure into null. With
        /// trimming, failures from TryGetParagraphContentRange propagate as exceptions instead.
        /// </summary>
        private static Word.Range TryGetTranslate2UnitContentRange(Word.Range range, bool trimTrailingParagraphMark)
        {
            if (range == null)
            {
                return null;
            }

            if (!trimTrailingParagraphMark)
            {
                try
                {
                    return range.Duplicate;
                }
                catch
                {
                    return null;
                }
            }

            return TryGetParagraphContentRange(range);
        }

        /// <summary>
        /// Builds "storyType:start:end" as invariant integers, for example "1:10:25" for characters
        /// 10 to 25 of the main text story. A null range always gives "null". A range whose
        /// properties cannot be read gets a new "unknown:" key with a fresh GUID, so such a key
        /// never equals any other key.
        /// </summary>
        private static string BuildTranslate2RangeKey(Word.Range range)
        {
            if (range == null)
            {
                return "null";
            }

            try
            {
                return ((int)range.StoryType).ToString(CultureInfo.InvariantCulture) + ":"
                    + range.Start.ToString(CultureInfo.InvariantCulture) + ":"
                    + range.End.ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return "unknown:" + Guid.NewGuid().ToString("N");
            }
        }

        /// <summary>
        /// Prefixes the scope and '|' when the scope is not blank, for example "body|1:10:25".
        /// </summary>
        private static string BuildTranslate2ScopedRangeKey(Word.Range range, string scope)
        {
            var rangeKey = BuildTranslate2RangeKey(range);
            if (string.IsNullOrWhiteSpace(scope))
            {
                return rangeKey;
            }

            return scope + "|" + rangeKey;
        }

        /// <summary>
        /// Treats the selection as the whole document when it starts at or before the content start
        /// and ends at or after content.End - 1, so a selection that leaves out only the final
        /// paragraph mark still counts. Any exception along the way gives false.
        /// </summary>
        private static bool IsWholeDocumentSelectionTranslate2(Word.Application application, Word.Selection selection)
        {
            try
            {
                Word.Document document = application != null ? application.ActiveDocument : null;
                if (document == null || selection == null || selection.Range == null)
                {
                    return false;
                }

                Word.Range content = document.Content;
                if (content == null)
                {
                    return false;
                }

                var selectionRange = selection.Range;
                var covers = (selectionRange.Start <= content.Start)
                    && (selectionRange.End >= content.End - 1);

                return covers;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Flattens Word text into one chunk. With preserveInlineBreakTokens, CR, LF and VT become
        /// their inline tokens. Without it, CR is dropped and LF and VT become spaces. For example,
        /// "A\r\nB" becomes "A B" without tokens, or "A", the CR token, the LF token, then "B" with
        /// tokens.
        /// </summary>
        private static string NormalizeTranslate2Chunk(string text, bool preserveInlineBreakTokens)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var normalized = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                if (c == '\r')
                {
                    if (preserveInlineBreakTokens)
                    {
                        normalized.Append(InlineTokenCr13);
                    }
                    continue;
                }

                if (c == '\n')
                {
                    if (preserveInlineBreakTokens)
                    {
                        normalized.Append(InlineTokenLf10);
                    }
                    else
                    {
                        normalized.Append(' ');
                    }
                    continue;
                }

                if (c == '\v')
                {
                    if (preserveInlineBreakTokens)
                    {
                        normalized.Append(InlineTokenVt11);
                    }
                    else
                    {
                        normalized.Append(' ');
                    }
                    continue;
                }

                if (c == '\a')
                {
                    // Word table cell markers.
                    continue;
                }

                normalized.Append(c);
            }

            return normalized.ToString();
        }

        /// <summary>
        /// Flattens object text by turning CR, BEL, VT and tab into spaces, trimming, and then
        /// collapsing double spaces until none are left. For example, "a\t\tb\r" becomes "a  b "
        /// and then "a b". LF is not replaced, so a "\n" stays in the result.
        /// </summary>
        private static string NormalizeTranslate2ObjectText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var normalized = (text ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\a", " ")
                .Replace("\v", " ")
                .Replace("\t", " ")
                .Trim();

            // A single Replace pass can leave doubles behind ("    " becomes "  "), so the loop
            // repeats until no double space remains.
            while (normalized.IndexOf("  ", StringComparison.Ordinal) >= 0)
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized;
        }

        /// <summary>
        /// Converts with invariant culture and returns 0 when conversion throws, so 0 cannot be
        /// told apart from a failure. Convert.ToInt32 returns 0 for null and rounds half to even,
        /// so 2.5 gives 2 and 3.5 gives 4.
        /// </summary>
        private static int Translate2ToInt(object value)
        {
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses Convert.ToBoolean, so the strings "True" and "false" parse, any nonzero number is
        /// true, and a value that cannot be converted gives false.
        /// </summary>
        private static bool Translate2ToBool(object value)
        {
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
        /// Returns true when the text, after leading whitespace, starts with '=' or contains '!'
        /// anywhere. A sheet reference such as "Sheet1!A1" counts, and so does any other text with
        /// an exclamation mark.
        /// </summary>
        private static bool Translate2LooksLikeFormula(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.TrimStart();
            return trimmed.StartsWith("=", StringComparison.Ordinal) || trimmed.IndexOf("!", StringComparison.Ordinal) >= 0;
        }
    }
}
