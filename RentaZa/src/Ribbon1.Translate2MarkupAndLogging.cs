/*
 * Turns tokenized markup text into plain visible text plus position-based superscript, subscript
 * and hyperlink operations, and carries those operations and character style spans across text
 * changes through source-to-target index maps. The semantic parser and the break-token decoder
 * each return such a map, with -1 for token characters that vanish. The remap methods walk the
 * maps to cut spans into contiguous target runs, then hand them to the merge and normalize
 * helpers. It also strips and escapes HTML, compares character styles, reads loosely typed Excel
 * and Office formatting values, and writes diagnostic lines to a current-user registry key only
 * when registry settings enable it, rereading those settings on each log call.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Declaration order matters: Translate2NormalizeSemanticOps sorts by Kind first, so
        /// superscripts group before subscripts, and subscripts before hyperlinks, during merging.
        /// </summary>
        private enum Translate2SemanticOpKind
        {
            Superscript,
            Subscript,
            Hyperlink
        }


        /// <summary>
        /// Walks the tokenized text once. Superscript and subscript contents are copied to the
        /// visible text and recorded as ops. A link prefix pushes its URL onto a stack, and a link
        /// suffix pops the most recent open link, so nested links close innermost first. Example:
        /// "H" + sub prefix + "2]]O" yields visible "H2O", one Subscript op at 1 with length 1, and
        /// a map of H→0, prefix→-1, '2'→1, "]]"→-1, 'O'→2. Returns false, with result left null, on
        /// an unclosed superscript, subscript or link prefix, or on a suffix with no open link.
        /// </summary>
        private static bool Translate2TryParseSemanticTokens(string tokenizedText, out Translate2SemanticParseResult result)
        {
            result = null;

            // Null input is parsed as empty text and succeeds with no ops and an empty map.
            if (tokenizedText == null) tokenizedText = string.Empty;

            // Every entry starts at -1 so that only characters actually copied to the visible text
            // receive a final index.
            var tokenizedToFinal = new int[tokenizedText.Length];
            for (int i = 0; i < tokenizedToFinal.Length; i++) tokenizedToFinal[i] = -1;

            var visible = new System.Text.StringBuilder(tokenizedText.Length);
            var semantic = new List<Translate2SemanticOp>();
            var openLinks = new Stack<Translate2OpenLink>();

            int idx = 0;
            while (idx < tokenizedText.Length)
            {
                if (Translate2StartsWith(tokenizedText, idx, Translate2SemanticSupPrefix))
                {
                    int contentStart = idx + Translate2SemanticSupPrefix.Length;
                    // Content runs to the first "]]" and is copied verbatim, so any other token
                    // inside a superscript is not parsed and appears literally in the visible
                    // text.
                    int close = tokenizedText.IndexOf("]]", contentStart, StringComparison.Ordinal);
                    if (close < 0) return false;

                    for (int k = idx; k < contentStart; k++) tokenizedToFinal[k] = -1;

                    // The op's start is the visible length before the content is appended, so its
                    // length is exactly the number of content characters, and it can be zero for
                    // empty content.
                    int startFinal = visible.Length;
                    for (int k = contentStart; k < close; k++)
                    {
                        tokenizedToFinal[k] = visible.Length;
                        visible.Append(tokenizedText[k]);
                    }

                    tokenizedToFinal[close] = -1;
                    if (close + 1 < tokenizedToFinal.Length) tokenizedToFinal[close + 1] = -1;

                    semantic.Add(new Translate2SemanticOp
                    {
                        Kind = Translate2SemanticOpKind.Superscript,
                        StartIndex = startFinal,
                        Length = visible.Length - startFinal
                    });

                    // Skips the two closing bracket characters, which were marked -1 above.
                    idx = close + 2;
                    continue;
                }

                if (Translate2StartsWith(tokenizedText, idx, Translate2SemanticSubPrefix))
                {
                    int contentStart = idx + Translate2SemanticSubPrefix.Length;
                    int close = tokenizedText.IndexOf("]]", contentStart, StringComparison.Ordinal);
                    if (close < 0) return false;

                    for (int k = idx; k < contentStart; k++) tokenizedToFinal[k] = -1;

                    int startFinal = visible.Length;
                    for (int k = contentStart; k < close; k++)
                    {
                        tokenizedToFinal[k] = visible.Length;
                        visible.Append(tokenizedText[k]);
                    }

                    tokenizedToFinal[close] = -1;
                    if (close + 1 < tokenizedToFinal.Length) tokenizedToFinal[close + 1] = -1;

                    semantic.Add(new Translate2SemanticOp
                    {
                        Kind = Translate2SemanticOpKind.Subscript,
                        StartIndex = startFinal,
                        Length = visible.Length - startFinal
                    });

                    idx = close + 2;
                    continue;
                }

                if (Translate2StartsWith(tokenizedText, idx, Translate2SemanticLinkPrefix))
                {
                    int urlStart = idx + Translate2SemanticLinkPrefix.Length;
                    int close = tokenizedText.IndexOf("]]", urlStart, StringComparison.Ordinal);
                    if (close < 0) return false;

                    // The prefix, the URL and the closing "]]" are all unmapped because the URL
                    // never becomes visible text.
                    for (int k = idx; k < close + 2 && k < tokenizedToFinal.Length; k++) tokenizedToFinal[k] = -1;

                    string url = tokenizedText.Substring(urlStart, close - urlStart);
                    // The link starts at the current visible length, so it covers whatever visible
                    // text is appended before its matching suffix, including superscript or
                    // subscript content.
                    openLinks.Push(new Translate2OpenLink
                    {
                        Url = url,
                        StartIndex = visible.Length
                    });

                    idx = close + 2;
                    continue;
                }

                if (Translate2StartsWith(tokenizedText, idx, Translate2SemanticLinkSuffix))
                {
                    for (int k = idx; k < idx + Translate2SemanticLinkSuffix.Length && k < tokenizedToFinal.Length; k++)
                    {
                        tokenizedToFinal[k] = -1;
                    }

                    // A suffix with nothing open makes the whole parse fail instead of being
                    // dropped.
                    if (openLinks.Count == 0)
                    {
                        return false;
                    }

                    // Ops are added in closing order, so an inner link's op precedes its outer
                    // link's op in the list.
                    Translate2OpenLink link = openLinks.Pop();
                    semantic.Add(new Translate2SemanticOp
                    {
                        Kind = Translate2SemanticOpKind.Hyperlink,
                        StartIndex = link.StartIndex,
                        Length = visible.Length - link.StartIndex,
                        Url = link.Url
                    });

                    idx += Translate2SemanticLinkSuffix.Length;
                    continue;
                }

                // Ordinary characters map one-to-one to the next visible position.
                tokenizedToFinal[idx] = visible.Length;
                visible.Append(tokenizedText[idx]);
                idx++;
            }

            // Unlike superscript and subscript, an unclosed link is tolerated and extended to the
            // end of the visible text.
            while (openLinks.Count > 0)
            {
                Translate2OpenLink link = openLinks.Pop();
                semantic.Add(new Translate2SemanticOp
                {
                    Kind = Translate2SemanticOpKind.Hyperlink,
                    StartIndex = link.StartIndex,
                    Length = visible.Length - link.StartIndex,
                    Url = link.Url
                });
            }

            result = new Translate2SemanticParseResult
            {
                VisiblePlainText = visible.ToString(),
                SemanticOps = semantic,
                TokenizedIndexToFinalIndex = tokenizedToFinal
            };
            return true;
        }

        /// <summary>
        /// Clips each span to [0, sourceLength), maps each source index, and groups consecutive
        /// target indices into segments. A -1 or a non-consecutive target ends a segment, so one
        /// span can become several. Example: a span at 2 with length 4 over map 2→5, 3→6, 4→-1, 5→9
        /// gives spans (5,2) and (9,1), each with a cloned style. Returns an empty list for null or
        /// empty spans or a null map.
        /// </summary>
        private static List<Translate2StyleSpan> Translate2RemapStyleSpans(
            List<Translate2StyleSpan> spans,
            int[] sourceToTargetIndexMap,
            int sourceLength)
        {
            var mapped = new List<Translate2StyleSpan>();
            if (spans == null || spans.Count == 0 || sourceToTargetIndexMap == null) return mapped;

            for (int s = 0; s < spans.Count; s++)
            {
                Translate2StyleSpan span = spans[s];
                if (span == null || span.Length <= 0) continue;

                int begin = Math.Max(0, span.StartIndex);
                // Spans reaching past sourceLength are truncated, and spans entirely outside the
                // source are skipped.
                int end = Math.Min(sourceLength, span.StartIndex + span.Length);
                if (end <= begin) continue;

                int segmentStart = -1;
                int prevMapped = -1;

                for (int i = begin; i < end; i++)
                {
                    // Indices past the end of the map are ignored. Because indices ascend, this
                    // only trims the tail when sourceLength exceeds the map length.
                    if (i < 0 || i >= sourceToTargetIndexMap.Length) continue;

                    int mappedIndex = sourceToTargetIndexMap[i];
                    // An unmapped character, such as a removed token character, ends the current
                    // segment without adding anything for itself.
                    if (mappedIndex < 0)
                    {
                        if (segmentStart >= 0)
                        {
                            mapped.Add(new Translate2StyleSpan
                            {
                                StartIndex = segmentStart,
                                Length = prevMapped - segmentStart + 1,
                                Style = span.Style.Clone()
                            });
                            segmentStart = -1;
                            prevMapped = -1;
                        }
                        continue;
                    }

                    if (segmentStart < 0)
                    {
                        segmentStart = mappedIndex;
                        prevMapped = mappedIndex;
                        continue;
                    }

                    // Only the exact next target index extends a segment. A reordered or gapped
                    // target closes it and starts a new one.
                    if (mappedIndex == prevMapped + 1)
                    {
                        prevMapped = mappedIndex;
                        continue;
                    }

                    mapped.Add(new Translate2StyleSpan
                    {
                        StartIndex = segmentStart,
                        Length = prevMapped - segmentStart + 1,
                        Style = span.Style.Clone()
                    });
                    segmentStart = mappedIndex;
                    prevMapped = mappedIndex;
                }

                // Flushes the segment still open when the span's last source index was mapped.
                if (segmentStart >= 0)
                {
                    mapped.Add(new Translate2StyleSpan
                    {
                        StartIndex = segmentStart,
                        Length = prevMapped - segmentStart + 1,
                        Style = span.Style.Clone()
                    });
                }
            }

            // Touching pieces with equal styles, including pieces from different original spans,
            // are joined here.
            return Translate2MergeAdjacentStyleSpans(mapped);
        }

        /// <summary>
        /// Uses the same segment-splitting walk as the style-span remap. Each piece keeps the op's
        /// Kind and Url. Normalization afterwards rejoins overlapping or touching pieces of the
        /// same kind and URL.
        /// </summary>
        private static List<Translate2SemanticOp> Translate2RemapSemanticOps(
            List<Translate2SemanticOp> ops,
            int[] sourceToTargetIndexMap,
            int sourceLength)
        {
            var mapped = new List<Translate2SemanticOp>();
            if (ops == null || ops.Count == 0 || sourceToTargetIndexMap == null) return mapped;

            for (int s = 0; s < ops.Count; s++)
            {
                Translate2SemanticOp op = ops[s];
                if (op == null || op.Length <= 0) continue;

                int begin = Math.Max(0, op.StartIndex);
                int end = Math.Min(sourceLength, op.StartIndex + op.Length);
                if (end <= begin) continue;

                int segmentStart = -1;
                int prevMapped = -1;

                for (int i = begin; i < end; i++)
                {
                    if (i < 0 || i >= sourceToTargetIndexMap.Length) continue;

                    int mappedIndex = sourceToTargetIndexMap[i];
                    if (mappedIndex < 0)
                    {
                        if (segmentStart >= 0)
                        {
                            mapped.Add(new Translate2SemanticOp
                            {
                                Kind = op.Kind,
                                Url = op.Url,
                                StartIndex = segmentStart,
                                Length = prevMapped - segmentStart + 1
                            });
                            segmentStart = -1;
                            prevMapped = -1;
                        }
                        continue;
                    }

                    if (segmentStart < 0)
                    {
                        segmentStart = mappedIndex;
                        prevMapped = mappedIndex;
                        continue;
                    }

                    if (mappedIndex == prevMapped + 1)
                    {
                        prevMapped = mappedIndex;
                        continue;
                    }

                    mapped.Add(new Translate2SemanticOp
                    {
                        Kind = op.Kind,
                        Url = op.Url,
                        StartIndex = segmentStart,
                        Length = prevMapped - segmentStart + 1
                    });
                    segmentStart = mappedIndex;
                    prevMapped = mappedIndex;
                }

                if (segmentStart >= 0)
                {
                    mapped.Add(new Translate2SemanticOp
                    {
                        Kind = op.Kind,
                        Url = op.Url,
                        StartIndex = segmentStart,
                        Length = prevMapped - segmentStart + 1
                    });
                }
            }

            return Translate2NormalizeSemanticOps(mapped);
        }

        /// <summary>
        /// Replaces each carriage-return, line-feed and vertical-tab token with its single control
        /// character. In the map, the token's first character points to that character's decoded
        /// index and the remaining token characters are -1, so a span covering a token survives as
        /// covering one character. Example: with a token of length L at source index 3, map[3] = 3,
        /// map[4..3+L-1] = -1, and the next source character maps to 4.
        /// </summary>
        private static int[] Translate2BuildBreakTokenDecodeMap(string source, out string decoded)
        {
            if (source == null) source = string.Empty;

            var map = new int[source.Length];
            for (int i = 0; i < map.Length; i++) map[i] = -1;

            var sb = new System.Text.StringBuilder(source.Length);
            int idx = 0;
            while (idx < source.Length)
            {
                if (Translate2StartsWith(source, idx, Translate2InlineTokenCr13))
                {
                    map[idx] = sb.Length;
                    sb.Append('\r');
                    idx = Translate2MarkSkippedTokenChars(map, idx, Translate2InlineTokenCr13.Length);
                    continue;
                }

                if (Translate2StartsWith(source, idx, Translate2InlineTokenLf10))
                {
                    map[idx] = sb.Length;
                    sb.Append('\n');
                    idx = Translate2MarkSkippedTokenChars(map, idx, Translate2InlineTokenLf10.Length);
                    continue;
                }

                if (Translate2StartsWith(source, idx, Translate2InlineTokenVt11))
                {
                    map[idx] = sb.Length;
                    sb.Append('\v');
                    idx = Translate2MarkSkippedTokenChars(map, idx, Translate2InlineTokenVt11.Length);
                    continue;
                }

                map[idx] = sb.Length;
                sb.Append(source[idx]);
                idx++;
            }

            // The decoded text and the map are produced together, so map values always index into
            // decoded.
            decoded = sb.ToString();
            return map;
        }

        /// <summary>
        /// Leaves the token's first slot for the caller to fill, marks the rest -1 (clipped to the
        /// array end), and returns the index just after the token.
        /// </summary>
        private static int Translate2MarkSkippedTokenChars(int[] map, int startIndex, int tokenLength)
        {
            int end = Math.Min(map.Length, startIndex + tokenLength);
            for (int i = startIndex + 1; i < end; i++)
            {
                map[i] = -1;
            }
            return startIndex + tokenLength;
        }

        /// <summary>
        /// Drops null or empty ops, then sorts by Kind, Url (null treated as empty) and start.
        /// Within one kind and URL, it merges ops that overlap or touch, because previousEnd &gt;=
        /// current start. Example: two Hyperlink ops with the same URL at (0,3) and (3,2) become
        /// (0,5), while different URLs stay apart. The result is re-sorted by start and then
        /// length.
        /// </summary>
        private static List<Translate2SemanticOp> Translate2NormalizeSemanticOps(List<Translate2SemanticOp> ops)
        {
            var normalized = new List<Translate2SemanticOp>();
            if (ops == null || ops.Count == 0) return normalized;

            var ordered = ops
                .Where(op => op != null && op.Length > 0)
                .OrderBy(op => op.Kind)
                .ThenBy(op => op.Url ?? string.Empty)
                .ThenBy(op => op.StartIndex)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                Translate2SemanticOp current = ordered[i];
                if (normalized.Count == 0)
                {
                    // Only clones enter the result, so extending previous.Length never changes the
                    // caller's ops.
                    normalized.Add(current.Clone());
                    continue;
                }

                Translate2SemanticOp previous = normalized[normalized.Count - 1];
                bool sameKind = previous.Kind == current.Kind;
                bool sameUrl = string.Equals(previous.Url ?? string.Empty, current.Url ?? string.Empty, StringComparison.Ordinal);
                if (sameKind && sameUrl)
                {
                    int previousEnd = previous.StartIndex + previous.Length;
                    if (previousEnd >= current.StartIndex)
                    {
                        // Max handles an op fully contained in the previous one. For example,
                        // (0,5) then (1,2) stays (0,5).
                        int mergedEnd = Math.Max(previousEnd, current.StartIndex + current.Length);
                        previous.Length = mergedEnd - previous.StartIndex;
                        continue;
                    }
                }

                normalized.Add(current.Clone());
            }

            // The order by start and then length puts a shorter op before a longer one that begins
            // at the same position.
            return normalized
                .OrderBy(op => op.StartIndex)
                .ThenBy(op => op.Length)
                .ToList();
        }

        private static string Translate2StripHtmlTagsAndDecode(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;

            // Removes anything between angle brackets, including text that only looks like a tag.
            // Decoding comes after, so decoded "&lt;" characters are not stripped.
            string strippedTags = Regex.Replace(html, "<[^>]*>", string.Empty);
            return Translate2DecodeHtmlText(strippedTags);
        }

        /// <summary>
        /// Uses WebUtility.HtmlDecode for all entities. If it throws, it falls back to replacing
        /// only the three basic entities.
        /// </summary>
        private static string Translate2DecodeHtmlText(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            try
            {
                string decoded = System.Net.WebUtility.HtmlDecode(text);
                return decoded ?? string.Empty;
            }
            catch
            {
                // "&amp;" is replaced last so that "&amp;lt;" becomes the literal "&lt;" instead
                // of being decoded twice into "<".
                return text
                    .Replace("&lt;", "<")
                    .Replace("&gt;", ">")
                    .Replace("&amp;", "&");
            }
        }

        private static string Translate2EscapeHtmlText(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            // "&" must be escaped first, or the "&" in the new "&lt;" and "&gt;" would be escaped
            // a second time.
            return text
                .Replace("&", "&amp;")
                .Replace("<", "&lt;")
                .Replace(">", "&gt;");
        }

        /// <summary>
        /// Last-resort conversion to plain visible text. It removes HTML tags and decodes entities,
        /// then drops link URLs while keeping superscript and subscript content, and finally turns
        /// any break tokens into control characters. Positional information is discarded, since the
        /// decode map is not kept.
        /// </summary>
        private static string Translate2ForceVisibleMarkupCleanup(string text)
        {
            string cleaned = Translate2StripHtmlTagsAndDecode(text ?? string.Empty);
            cleaned = Translate2StripSemanticTokenWrappersPreservingVisibleText(cleaned);

            // Decoding is skipped when no break token is present, leaving the text unchanged.
            if (cleaned.IndexOf(Translate2InlineTokenCr13, StringComparison.Ordinal) >= 0
                || cleaned.IndexOf(Translate2InlineTokenLf10, StringComparison.Ordinal) >= 0
                || cleaned.IndexOf(Translate2InlineTokenVt11, StringComparison.Ordinal) >= 0)
            {
                string decoded;
                Translate2BuildBreakTokenDecodeMap(cleaned, out decoded);
                cleaned = decoded ?? string.Empty;
            }

            return cleaned;
        }

        /// <summary>
        /// Order matters. Link openers are removed together with their URL, up to "]]" or the end
        /// of the text. Superscript and subscript wrappers are then replaced by their content, with
        /// a lazy match stopping at the first "]]". After that come the link suffix, a
        /// case-insensitive "[[/LINK]]", and any opener that survived. Example: "x[[SUP:2]]"
        /// becomes "x2". The final step removes every remaining "]]", including one in ordinary
        /// text.
        /// </summary>
        private static string Translate2StripSemanticTokenWrappersPreservingVisibleText(string tokenizedText)
        {
            string cleaned = tokenizedText ?? string.Empty;
            // The "$" alternative lets an unclosed opener at the end of the text be removed too,
            // and Singleline lets the lazy match cross line breaks.
            cleaned = Regex.Replace(cleaned, @"\[\[LINK:.*?(?:\]\]|$)", string.Empty, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            cleaned = Regex.Replace(cleaned, @"\[\[SUP:(.*?)(?:\]\]|$)", "$1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            cleaned = Regex.Replace(cleaned, @"\[\[SUB:(.*?)(?:\]\]|$)", "$1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            cleaned = cleaned.Replace(Translate2SemanticLinkSuffix, string.Empty);
            cleaned = Regex.Replace(cleaned, @"\[\[/LINK\]\]", string.Empty, RegexOptions.IgnoreCase);
            cleaned = Regex.Replace(cleaned, @"\[\[(SUP|SUB):", string.Empty, RegexOptions.IgnoreCase);
            cleaned = cleaned.Replace("]]", string.Empty);
            return cleaned;
        }

        /// <summary>
        /// Token constants are matched ordinally, so case matters for them. The tag check is
        /// case-insensitive and needs a word boundary after the name, so "&lt;b&gt;",
        /// "&lt;/span&gt;" and "&lt;span style=...&gt;" match, but "&lt;br&gt;" does not.
        /// </summary>
        private static bool Translate2ContainsResidualMarkup(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            return text.IndexOf(Translate2SemanticSupPrefix, StringComparison.Ordinal) >= 0
                || text.IndexOf(Translate2SemanticSubPrefix, StringComparison.Ordinal) >= 0
                || text.IndexOf(Translate2SemanticLinkPrefix, StringComparison.Ordinal) >= 0
                || text.IndexOf(Translate2SemanticLinkSuffix, StringComparison.Ordinal) >= 0
                || Regex.IsMatch(text, @"</?(b|i|u|s|ds|span)\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Sorts spans by start with a stable sort, then joins a span into the previous one only
        /// when it starts exactly where the previous ends and the styles compare equal. Overlapping
        /// spans are kept as separate entries. Example: (0,3,bold) and (3,2,bold) become (0,5),
        /// while (0,3,bold) and (4,1,bold) stay apart. Each output span gets Style.Clone().
        /// </summary>
        private static List<Translate2StyleSpan> Translate2MergeAdjacentStyleSpans(List<Translate2StyleSpan> spans)
        {
            var merged = new List<Translate2StyleSpan>();
            if (spans == null || spans.Count == 0) return merged;

            var ordered = spans
                .Where(s => s != null && s.Length > 0)
                .OrderBy(s => s.StartIndex)
                .ToList();

            for (int i = 0; i < ordered.Count; i++)
            {
                Translate2StyleSpan current = ordered[i];
                if (merged.Count == 0)
                {
                    merged.Add(new Translate2StyleSpan
                    {
                        StartIndex = current.StartIndex,
                        Length = current.Length,
                        Style = current.Style.Clone()
                    });
                    continue;
                }

                Translate2StyleSpan previous = merged[merged.Count - 1];
                int previousEnd = previous.StartIndex + previous.Length;
                if (previousEnd == current.StartIndex
                    && Translate2CharacterStyleEquals(previous.Style, current.Style))
                {
                    // Extending the last merged span lets a run of three or more touching equal
                    // spans collapse into one.
                    previous.Length += current.Length;
                    continue;
                }

                merged.Add(new Translate2StyleSpan
                {
                    StartIndex = current.StartIndex,
                    Length = current.Length,
                    Style = current.Style.Clone()
                });
            }

            return merged;
        }

        /// <summary>
        /// Treats two nulls or the same instance as equal, and one null as unequal. Flags must
        /// match exactly. Colors compare case-insensitively with null treated as empty, so
        /// "#ff0000" equals "#FF0000". Font size counts only when either side has one: one missing
        /// means unequal, and two values are equal when within FontSizeTolerance of each other.
        /// </summary>
        private static bool Translate2CharacterStyleEquals(Translate2CharacterStyle a, Translate2CharacterStyle b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;

            if (a.Bold != b.Bold
                || a.Italic != b.Italic
                || a.Underline != b.Underline
                || a.Strike != b.Strike
                || a.DoubleStrike != b.DoubleStrike)
            {
                return false;
            }

            if (!string.Equals(a.FontColorHex ?? string.Empty, b.FontColorHex ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (!string.Equals(a.BackgroundColorHex ?? string.Empty, b.BackgroundColorHex ?? string.Empty, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (a.FontSizePt.HasValue || b.FontSizePt.HasValue)
            {
                if (!a.FontSizePt.HasValue || !b.FontSizePt.HasValue) return false;
                return Math.Abs(a.FontSizePt.Value - b.FontSizePt.Value) < FontSizeTolerance;
            }

            return true;
        }

        /// <summary>
        /// Whitespace-only colors count as no color, while any font size value, including the
        /// document default, counts as formatting.
        /// </summary>
        private static bool Translate2CharacterStyleHasAny(Translate2CharacterStyle style)
        {
            if (style == null) return false;

            return style.Bold
                || style.Italic
                || style.Underline
                || style.Strike
                || style.DoubleStrike
                || !string.IsNullOrWhiteSpace(style.FontColorHex)
                || !string.IsNullOrWhiteSpace(style.BackgroundColorHex)
                || style.FontSizePt.HasValue;
        }

        /// <summary>
        /// Each break character becomes its own token, so "\r\n" becomes the carriage-return token
        /// followed by the line-feed token.
        /// </summary>
        private static string Translate2EncodeBreakTokens(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;

            return text
                .Replace("\r", Translate2InlineTokenCr13)
                .Replace("\n", Translate2InlineTokenLf10)
                .Replace("\v", Translate2InlineTokenVt11);
        }

        /// <summary>
        /// When no token is present, the original string is returned without running the
        /// replacements.
        /// </summary>
        private static string Translate2DecodeBreakTokens(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            if (text.IndexOf(Translate2InlineTokenCr13, StringComparison.Ordinal) < 0
                && text.IndexOf(Translate2InlineTokenLf10, StringComparison.Ordinal) < 0
                && text.IndexOf(Translate2InlineTokenVt11, StringComparison.Ordinal) < 0)
            {
                return text;
            }

            return text
                .Replace(Translate2InlineTokenCr13, "\r")
                .Replace(Translate2InlineTokenLf10, "\n")
                .Replace(Translate2InlineTokenVt11, "\v");
        }

        /// <summary>
        /// Returns the index of the first differing character, or the shorter length when one
        /// string is a prefix of the other, or -1 when they are equal. Null is treated as empty.
        /// Examples: "abc"/"abd" gives 2, "ab"/"abc" gives 2, "ab"/"ab" gives -1.
        /// </summary>
        private static int Translate2FindFirstDifferenceIndex(string left, string right)
        {
            left = left ?? string.Empty;
            right = right ?? string.Empty;

            int min = Math.Min(left.Length, right.Length);
            for (int i = 0; i < min; i++)
            {
                if (left[i] != right[i]) return i;
            }

            return left.Length != right.Length ? min : -1;
        }

        private static bool Translate2StartsWith(string source, int startIndex, string value)
        {
            if (source == null || value == null) return false;
            // The bounds check keeps string.Compare from reading past either string. A value that
            // would run off the end simply does not match.
            if (startIndex < 0 || startIndex + value.Length > source.Length) return false;
            return string.Compare(source, startIndex, value, 0, value.Length, StringComparison.Ordinal) == 0;
        }

        /// <summary>
        /// Office properties may come back as bool or as numbers. Any nonzero number counts as
        /// true, and any value that cannot be converted, such as DBNull or non-numeric text, gives
        /// false.
        /// </summary>
        private static bool Translate2GetBoolVariant(object value)
        {
            try
            {
                if (value is bool) return (bool)value;
                return Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Anything numeric other than the Excel none-style constant or 0 counts as underlined.
        /// Values that cannot be converted give false.
        /// </summary>
        private static bool Translate2IsUnderlined(object underlineValue)
        {
            try
            {
                int underline = Convert.ToInt32(underlineValue, CultureInfo.InvariantCulture);
                return underline != (int)XlUnderlineStyle.xlUnderlineStyleNone && underline != 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Numeric values count as underlined only when positive, so negative style codes give
        /// false. When conversion fails, the text is inspected instead: "Mixed" or any label
        /// containing "None" gives false, and any other non-empty label, such as "Single", gives
        /// true.
        /// </summary>
        private static bool Translate2IsOfficeUnderlineEnabled(object underlineStyleValue)
        {
            if (underlineStyleValue == null || underlineStyleValue == DBNull.Value) return false;

            try
            {
                int numeric = Convert.ToInt32(underlineStyleValue, CultureInfo.InvariantCulture);
                return numeric > 0;
            }
            catch
            {
                // Some Office hosts return enum labels as text.
            }

            string text = Convert.ToString(underlineStyleValue, CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(text)) return false;

            string trimmed = text.Trim();
            if (trimmed.IndexOf("Mixed", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (trimmed.IndexOf("None", StringComparison.OrdinalIgnoreCase) >= 0
                || trimmed.IndexOf("NoUnderline", StringComparison.OrdinalIgnoreCase) >= 0
                || trimmed.IndexOf("No Underline", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return false;
            }

            int parsed;
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed > 0;
            }

            return true;
        }

        /// <summary>
        /// Always returns visible text for a log line: "(null)", "(empty)" for whitespace, or
        /// "(unavailable)" when conversion throws.
        /// </summary>
        private static string Translate2SafeValueForLog(object value)
        {
            try
            {
                if (value == null) return "(null)";
                string text = Convert.ToString(value, CultureInfo.InvariantCulture);
                return string.IsNullOrWhiteSpace(text) ? "(empty)" : text;
            }
            catch
            {
                return "(unavailable)";
            }
        }

        /// <summary>
        /// Conversion failures, such as DBNull or non-numeric text, return null instead of
        /// throwing.
        /// </summary>
        private static double? Translate2TryGetDouble(object value)
        {
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// OLE colors pack red in the low byte. ColorTranslator.FromOle unpacks them, and the
        /// result is written as uppercase "#RRGGBB". Example: OLE 255 gives "#FF0000".
        /// </summary>
        private static string Translate2TryFormatOleColorHex(object colorValue)
        {
            try
            {
                if (colorValue == null) return null;
                int ole = Convert.ToInt32(colorValue, CultureInfo.InvariantCulture);
                System.Drawing.Color c = System.Drawing.ColorTranslator.FromOle(ole);
                return "#" + c.R.ToString("X2", CultureInfo.InvariantCulture)
                    + c.G.ToString("X2", CultureInfo.InvariantCulture)
                    + c.B.ToString("X2", CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Validating first limits input to "#" plus six hex digits, so named colors or "#FFF"
        /// return null even though FromHtml could parse them. Example: "#FF0000" gives 255.
        /// </summary>
        private static int? Translate2HexToOleColor(string hex)
        {
            try
            {
                if (!Translate2IsHexColor(hex)) return null;
                System.Drawing.Color c = System.Drawing.ColorTranslator.FromHtml(hex);
                return System.Drawing.ColorTranslator.ToOle(c);
            }
            catch
            {
                return null;
            }
        }

        private static bool Translate2IsHexColor(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            // Leading and trailing whitespace is ignored for validation only.
            return Regex.IsMatch(value.Trim(), @"^#[0-9a-fA-F]{6}$");
        }

        /// <summary>
        /// Produces "Sheet!A1"-style text with a relative address. Any COM failure while reading
        /// the sheet name or address gives "(cell)".
        /// </summary>
        private static string Translate2DescribeCell(Range cell)
        {
            if (cell == null) return "(null)";
            try
            {
                string ws = cell.Worksheet != null ? cell.Worksheet.Name : "?";
                string addr = cell.get_Address(false, false, XlReferenceStyle.xlA1);
                return ws + "!" + (addr ?? "?");
            }
            catch
            {
                return "(cell)";
            }
        }

        /// <summary>
        /// Prefers the cell address, then the unit's DebugTarget, then a fixed placeholder.
        /// </summary>
        private static string Translate2DescribeUnitTarget(Translate2CellUnit unit)
        {
            if (unit == null) return "(unit)";
            if (unit.Cell != null) return Translate2DescribeCell(unit.Cell);
            if (!string.IsNullOrWhiteSpace(unit.DebugTarget)) return unit.DebugTarget;
            return "(object)";
        }

        /// <summary>
        /// Writes only when logging is both enabled and verbose. Translate2Log reads the registry
        /// settings again, so each verbose line reads them twice.
        /// </summary>
        private static void Translate2LogVerbose(string stage, string message)
        {
            bool enabled;
            bool verbose;
            int maxHistoryChars;
            int maxPayloadChars;
            Translate2TryReadRegistryLoggingConfig(
                out enabled,
                out verbose,
                out maxHistoryChars,
                out maxPayloadChars);
            if (!enabled || !verbose) return;

            Translate2Log(stage, message);
        }

        /// <summary>
        /// Only the exception message is logged, and only in verbose mode, so failures in
        /// best-effort steps stay silent by default.
        /// </summary>
        private static void Translate2LogBestEffortFailure(string context, Exception ex)
        {
            string safeContext = string.IsNullOrWhiteSpace(context) ? "best-effort" : context;
            string safeMessage = ex != null ? ex.Message : "(unknown)";
            Translate2LogVerbose("BestEffort", safeContext + " msg=" + safeMessage);
        }

        /// <summary>
        /// Each enabled call overwrites the last-stage, last-time and last-line values, then
        /// appends the line to a rolling history. When the history exceeds maxHistoryChars, it is
        /// cut from the front so the newest text stays. Example: a max of 10000, 9990 existing
        /// characters and a 30-character line give 10020, so the oldest 20 characters are dropped,
        /// possibly mid-line.
        /// </summary>
        private static void Translate2Log(string stage, string message)
        {
            string safeStage = stage ?? "General";
            string safeMessage = message ?? string.Empty;
            string line = "[Translate2][" + safeStage + "] " + safeMessage;

            bool enabled;
            bool verbose;
            int maxHistoryChars;
            int maxPayloadChars;
            Translate2TryReadRegistryLoggingConfig(
                out enabled,
                out verbose,
                out maxHistoryChars,
                out maxPayloadChars);
            if (!enabled) return;

            // The round-trip "O" format gives a sortable UTC timestamp with offset.
            string stampUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
            string registryLine = stampUtc + " " + line;

            // The lock serializes the read-append-write of the history value, so concurrent
            // callers in this process do not lose each other's lines.
            lock (Translate2RegistryDebugSync)
            {
                try
                {
                    using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Translate2RegistryDebugPath, true))
                    {
                        if (key == null) return;

                        key.SetValue(Translate2RegistryDebugLastStageName, safeStage, RegistryValueKind.String);
                        key.SetValue(Translate2RegistryDebugLastWriteUtcName, stampUtc, RegistryValueKind.String);
                        key.SetValue(Translate2RegistryDebugLastContentName, registryLine, RegistryValueKind.String);

                        string existing = Convert.ToString(
                            key.GetValue(Translate2RegistryDebugHistoryName, string.Empty)) ?? string.Empty;
                        string merged = existing + registryLine + "\r\n";
                        if (merged.Length > maxHistoryChars)
                        {
                            merged = merged.Substring(merged.Length - maxHistoryChars);
                        }

                        key.SetValue(Translate2RegistryDebugHistoryName, merged, RegistryValueKind.String);
                    }
                }
                catch
                {
                    // Never break translation flow because debug logging failed.
                }
            }
        }

        /// <summary>
        /// Defaults are assigned first so every out parameter is set on every path. A missing key
        /// or any registry error returns false with logging disabled. The limits are read through
        /// Translate2ReadRegistryInt with bounds of 10000 to 2000000 for history and 200 to 50000
        /// for payload.
        /// </summary>
        private static bool Translate2TryReadRegistryLoggingConfig(
            out bool enabled,
            out bool verbose,
            out int maxHistoryChars,
            out int maxPayloadChars)
        {
            enabled = false;
            verbose = false;
            maxHistoryChars = Translate2RegistryDebugDefaultMaxHistoryChars;
            maxPayloadChars = Translate2RegistryDebugDefaultMaxPayloadChars;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Translate2RegistryDebugPath, false))
                {
                    if (key == null) return false;

                    enabled = Translate2ReadRegistryBool(key, Translate2RegistryDebugEnabledName, false);
                    verbose = Translate2ReadRegistryBool(key, Translate2RegistryDebugVerboseName, false);
                    maxHistoryChars = Translate2ReadRegistryInt(
                        key,
                        Translate2RegistryDebugMaxHistoryCharsName,
                        Translate2RegistryDebugDefaultMaxHistoryChars,
                        10000,
                        2000000);
                    maxPayloadChars = Translate2ReadRegistryInt(
                        key,
                        Translate2RegistryDebugMaxPayloadCharsName,
                        Translate2RegistryDebugDefaultMaxPayloadChars,
                        200,
                        50000);
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing value yields the default, because GetValue's fallback is 1 or 0 to match it.
        /// DWORD values count as true when nonzero. String values are tried as integers first, such
        /// as "1" or "0", then as "True" or "False". Any other text or error gives the default.
        /// </summary>
        private static bool Translate2ReadRegistryBool(RegistryKey key, string name, bool defaultValue)
        {
            if (key == null || string.IsNullOrWhiteSpace(name)) return defaultValue;

            try
            {
                object rawValue = key.GetValue(name, defaultValue ? 1 : 0);
                if (rawValue == null) return defaultValue;
                if (rawValue is int) return ((int)rawValue) != 0;

                string text = Convert.ToString(rawValue, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(text)) return defaultValue;

                int asInt;
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out asInt))
                {
                    return asInt != 0;
                }

                bool asBool;
                if (bool.TryParse(text, out asBool)) return asBool;
            }
            catch
            {
                // Keep defaults.
            }

            return defaultValue;
        }
    }
}
