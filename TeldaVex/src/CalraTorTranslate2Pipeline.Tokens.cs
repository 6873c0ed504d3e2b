using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private static readonly Regex HtmlTagRegex = new Regex(@"<[^>]*>", RegexOptions.Compiled);

        private static readonly Regex AllowedHtmlTagRegex = new Regex(@"</?(?:b|i|u|s|ds|span)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex SemanticTokenResidualRegex = new Regex(@"\[\[(?:SUP:|SUB:|LINK:|/LINK\]\])", RegexOptions.Compiled);

        /// <summary>
        /// "[Line-12]: text" in any case; one optional space after the colon is not part of the text.
        /// </summary>
        private static readonly Regex Pass1LineRegex = new Regex(@"^\s*\[Line-(?<num>\d+)\]\s*:\s?(?<text>.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly Regex SpanStyleAttributeRegex = new Regex(@"\bstyle\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)')", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Scheme addresses (https:, mailto:, file:) and www. ones go to Address; anything else is a
        /// place inside the presentation and goes to SubAddress.
        /// </summary>
        private static readonly Regex ExternalHyperlinkRegex = new Regex(@"^(?:[a-z][a-z0-9+.\-]*:|www\.)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static string ReadRangeTextSafe(TextRange2 range)
        {
            try
            {
                return range?.Text ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ReadRangeTextDynamic(object range)
        {
            try
            {
                return Convert.ToString(((dynamic)range).Text) ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static TextRange2 ExcludeParagraphMark(TextRange2 paragraph)
        {
            string text = ReadRangeTextSafe(paragraph);
            return text.Length > 1 && text.EndsWith("\r", StringComparison.Ordinal) ? paragraph.get_Characters(1, text.Length - 1) : paragraph;
        }

        /// <summary>
        /// Line and paragraph breaks become spaces: a pass 1 line must stay on one line, and the
        /// text is not trimmed, so the runs of a paragraph still join with their spaces.
        /// </summary>
        private static string SanitizeVisibleText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\v', ' ');
        }

        private static string EscapeHtml(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // "&" first, or the "&" of "&lt;" would be escaped again.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Backslashes are doubled first, then "]" is escaped, so the payload can end its token only
        /// at the real "]]".
        /// </summary>
        private static string EscapeSemanticTokenPayload(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Replace("\\", "\\\\").Replace("]", "\\]");
        }

        private static string UnescapeSemanticTokenPayload(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    i++;
                }

                sb.Append(value[i]);
            }

            return sb.ToString();
        }

        private static bool LooksLikeExternalHyperlink(string value)
        {
            return !string.IsNullOrWhiteSpace(value) && ExternalHyperlinkRegex.IsMatch(value.Trim());
        }

        /// <summary>
        /// Tokens that carried line breaks of a selection through translation become the breaks
        /// again. A token the service dropped or altered stays lost or literal.
        /// </summary>
        private static string DecodeInlineSelectionText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text
                .Replace(InlineTokenCr13, "\r")
                .Replace(InlineTokenLf10, "\n")
                .Replace(InlineTokenVt11, "\u000b");
        }

        /// <summary>
        /// The visible text of a tokenized text: token syntax and escape characters removed, a token
        /// left open or a stray link end dropped as well. For text that TryBuildSemanticPlan accepts
        /// this is exactly the tokenized text minus the plan's deletion ranges.
        /// </summary>
        private static string StripSemanticTokensLoose(string text)
        {
            StringBuilder visible = new StringBuilder();
            ScanSemanticTokens(text ?? string.Empty, false, visible, new SemanticPlan());
            return visible.ToString();
        }

        /// <summary>
        /// False, with no plan, when a token is left open or a link end has no start.
        /// </summary>
        private static bool TryBuildSemanticPlan(string tokenized, out SemanticPlan plan)
        {
            plan = new SemanticPlan();
            if (ScanSemanticTokens(tokenized ?? string.Empty, true, new StringBuilder(), plan))
            {
                return true;
            }

            plan = null;
            return false;
        }

        /// <summary>
        /// One walk shared by the strict plan and the loose strip, so both agree on every offset.
        /// Each token character is recorded as deleted and every other character is appended to the
        /// visible text; inside [[SUP:..]] and [[SUB:..]] an escaping backslash is deleted and the
        /// character after it kept. A link's URL is unescaped; its text may hold script tokens.
        /// </summary>
        private static bool ScanSemanticTokens(string tokenized, bool strict, StringBuilder visible, SemanticPlan plan)
        {
            Stack<KeyValuePair<int, string>> openLinks = new Stack<KeyValuePair<int, string>>();
            int i = 0;
            while (i < tokenized.Length)
            {
                if (string.CompareOrdinal(tokenized, i, SemanticTokenLinkStart, 0, SemanticTokenLinkStart.Length) == 0)
                {
                    int urlStart = i + SemanticTokenLinkStart.Length;
                    int close = FindSemanticTokenClose(tokenized, urlStart);
                    if (close < 0)
                    {
                        if (strict)
                        {
                            return false;
                        }

                        AddDeletion(plan, i, SemanticTokenLinkStart.Length);
                        i = urlStart;
                        continue;
                    }

                    openLinks.Push(new KeyValuePair<int, string>(visible.Length, UnescapeSemanticTokenPayload(tokenized.Substring(urlStart, close - urlStart))));
                    AddDeletion(plan, i, close + 2 - i);
                    i = close + 2;
                    continue;
                }

                if (string.CompareOrdinal(tokenized, i, SemanticTokenLinkEnd, 0, SemanticTokenLinkEnd.Length) == 0)
                {
                    if (openLinks.Count > 0)
                    {
                        KeyValuePair<int, string> link = openLinks.Pop();
                        AddSpan(plan, SemanticSpanKind.Hyperlink, link.Key, visible.Length, link.Value);
                    }
                    else if (strict)
                    {
                        return false;
                    }

                    AddDeletion(plan, i, SemanticTokenLinkEnd.Length);
                    i += SemanticTokenLinkEnd.Length;
                    continue;
                }

                bool isSup = string.CompareOrdinal(tokenized, i, SemanticTokenSupStart, 0, SemanticTokenSupStart.Length) == 0;
                if (isSup || string.CompareOrdinal(tokenized, i, SemanticTokenSubStart, 0, SemanticTokenSubStart.Length) == 0)
                {
                    int payloadStart = i + SemanticTokenSupStart.Length;
                    int close = FindSemanticTokenClose(tokenized, payloadStart);
                    if (close < 0 && strict)
                    {
                        return false;
                    }

                    int payloadEnd = close < 0 ? tokenized.Length : close;
                    int visibleStart = visible.Length;
                    AddDeletion(plan, i, payloadStart - i);
                    for (int k = payloadStart; k < payloadEnd; k++)
                    {
                        if (tokenized[k] == '\\' && k + 1 < payloadEnd)
                        {
                            AddDeletion(plan, k, 1);
                            k++;
                        }

                        visible.Append(tokenized[k]);
                    }

                    AddSpan(plan, isSup ? SemanticSpanKind.Superscript : SemanticSpanKind.Subscript, visibleStart, visible.Length, null);
                    if (close >= 0)
                    {
                        AddDeletion(plan, close, 2);
                    }

                    i = close < 0 ? payloadEnd : close + 2;
                    continue;
                }

                visible.Append(tokenized[i]);
                i++;
            }

            return !strict || openLinks.Count == 0;
        }

        /// <summary>
        /// The index of the first "]]" whose first bracket no odd run of backslashes escapes, or -1.
        /// </summary>
        private static int FindSemanticTokenClose(string source, int startIndex)
        {
            for (int i = startIndex; i < source.Length - 1; i++)
            {
                if (source[i] == ']' && source[i + 1] == ']')
                {
                    int backslashes = 0;
                    for (int k = i - 1; k >= startIndex && source[k] == '\\'; k--)
                    {
                        backslashes++;
                    }

                    if (backslashes % 2 == 0)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        private static void AddDeletion(SemanticPlan plan, int startIndex, int length)
        {
            plan.DeletionRanges.Add(new TextDeletionRange { StartIndex = startIndex, Length = length });
        }

        private static void AddSpan(SemanticPlan plan, SemanticSpanKind kind, int visibleStart, int visibleEnd, string url)
        {
            if (visibleEnd > visibleStart)
            {
                plan.SemanticSpans.Add(new SemanticSpan { Kind = kind, StartIndex = visibleStart, Length = visibleEnd - visibleStart, Url = url });
            }
        }
    }
}
