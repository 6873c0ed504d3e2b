// Stand-in for the product's translation service: the "translation" is computed from the input,
// each word looked up in glossary.txt beside the exe (English <-> Korean), other words unchanged.
// Line labels, [[SUP:..]], [[SUB:..]], [[LINK:..]]..[[/LINK]] and __PB_CR13__/__PB_LF10__/__PB_VT11__
// tokens pass through untouched; the text between a LINK token and its end is translated.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace TranslationService
{
    internal sealed class Translator
    {
        // A token payload ends at the first "]]" whose "]" no odd run of backslashes escapes.
        private static readonly Regex TokenRegex = new Regex(
            @"\[\[(?:SUP|SUB|LINK):(?:\\.|[^\\\]]|\](?!\]))*\]\]|\[\[/LINK\]\]|__PB_(?:CR13|LF10|VT11)__");
        private static readonly Regex WordRegex = new Regex(@"\p{L}+");
        private static readonly Regex PromptLineRegex = new Regex(@"^\s*Line-(?<num>\d+)\s*:\s?(?<text>.*)$", RegexOptions.IgnoreCase);
        private static readonly Regex BracketLineRegex = new Regex(@"^\s*\[Line-(?<num>\d+)\]\s*:\s?(?<text>.*)$", RegexOptions.IgnoreCase);

        private readonly Dictionary<string, string> _toKorean = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _toEnglish = new Dictionary<string, string>(StringComparer.Ordinal);

        public Translator(string glossaryPath)
        {
            foreach (string line in File.ReadAllLines(glossaryPath, Encoding.UTF8))
            {
                string[] pair = line.Split('\t');
                if (line.StartsWith("#", StringComparison.Ordinal) || pair.Length != 2)
                {
                    continue;
                }

                _toKorean[pair[0].Trim()] = pair[1].Trim();
                if (!_toEnglish.ContainsKey(pair[1].Trim()))
                {
                    _toEnglish[pair[1].Trim()] = pair[0].Trim();
                }
            }
        }

        /// <summary>
        /// The legacy call: the prompt is a direction header, the user's prompt suffix and then the
        /// "Line-N: text" batch (continuation lines belong to the entry above). The reply holds
        /// only the batch, translated, each label once.
        /// </summary>
        public string TranslatePrompt(string prompt)
        {
            bool toEnglish = Regex.IsMatch(prompt ?? string.Empty, @"\binto\s+English\b", RegexOptions.IgnoreCase);
            var reply = new List<string>();
            var seen = new HashSet<string>();
            bool inEntry = false;
            foreach (string line in SplitLines(prompt))
            {
                Match match = PromptLineRegex.Match(line);
                if (match.Success)
                {
                    inEntry = seen.Add(match.Groups["num"].Value);
                    if (inEntry)
                    {
                        reply.Add("Line-" + match.Groups["num"].Value + ": " + Translate(match.Groups["text"].Value, toEnglish));
                    }
                }
                else if (inEntry)
                {
                    reply.Add(Translate(line, toEnglish));
                }
            }

            return string.Join("\r\n", reply);
        }

        /// <summary>Pass 1: every "[Line-N]: text" label of the block comes back once, translated.</summary>
        public string TranslateLineBlock(string lineBlock, string targetLanguage)
        {
            bool toEnglish = (targetLanguage ?? string.Empty).Trim().StartsWith("en", StringComparison.OrdinalIgnoreCase);
            var reply = new List<string>();
            var seen = new HashSet<string>();
            foreach (string line in SplitLines(lineBlock))
            {
                Match match = BracketLineRegex.Match(line);
                if (match.Success && seen.Add(match.Groups["num"].Value))
                {
                    reply.Add("[Line-" + match.Groups["num"].Value + "]: " + Translate(match.Groups["text"].Value, toEnglish));
                }
            }

            return string.Join("\r\n", reply);
        }

        /// <summary>
        /// Pass 2: each character of the locked text takes the tags of the source character at the
        /// same relative position of the visible text (tokens move whole), so the reply's visible
        /// text is the locked text.
        /// </summary>
        public static string FormatPass2(string lockedText, string sourceHtml)
        {
            var runs = new List<List<string>>();
            var runOfChar = new List<int>();
            var open = new List<string>();
            foreach (Match piece in Regex.Matches(sourceHtml ?? string.Empty, @"<[^>]*>|[^<]+"))
            {
                string value = piece.Value;
                if (value.StartsWith("</", StringComparison.Ordinal))
                {
                    string name = TagName(value);
                    int at = open.FindLastIndex(tag => TagName(tag) == name);
                    if (at >= 0)
                    {
                        open.RemoveRange(at, open.Count - at);
                    }
                }
                else if (value.StartsWith("<", StringComparison.Ordinal))
                {
                    open.Add(value);
                }
                else
                {
                    runs.Add(new List<string>(open));
                    for (int i = TokenRegex.Replace(WebUtility.HtmlDecode(value), string.Empty).Length; i > 0; i--)
                    {
                        runOfChar.Add(runs.Count - 1);
                    }
                }
            }

            lockedText = lockedText ?? string.Empty;
            // Positions are measured on the visible text on both sides, so a long link token
            // does not push the source's tags off the words they belong to.
            int visibleLength = TokenRegex.Replace(lockedText, string.Empty).Length;
            int visibleAt = 0;
            var html = new StringBuilder();
            int currentRun = -1;
            var text = new StringBuilder();
            foreach (Match atom in Regex.Matches(lockedText, TokenRegex + @"|[\uD800-\uDBFF][\uDC00-\uDFFF]|[\s\S]"))
            {
                int run = runOfChar.Count == 0 ? -1 : runOfChar[(int)Math.Min(runOfChar.Count - 1, (long)visibleAt * runOfChar.Count / Math.Max(1, visibleLength))];
                visibleAt += TokenRegex.IsMatch(atom.Value) ? 0 : atom.Length;
                if (run != currentRun)
                {
                    AppendRun(html, currentRun < 0 ? null : runs[currentRun], text.ToString());
                    text.Clear();
                    currentRun = run;
                }

                text.Append(atom.Value);
            }

            AppendRun(html, currentRun < 0 ? null : runs[currentRun], text.ToString());
            return html.ToString();
        }

        private string Translate(string text, bool toEnglish)
        {
            Dictionary<string, string> glossary = toEnglish ? _toEnglish : _toKorean;
            var result = new StringBuilder();
            int last = 0;
            foreach (Match token in TokenRegex.Matches(text ?? string.Empty))
            {
                result.Append(TranslateWords(text.Substring(last, token.Index - last), glossary)).Append(token.Value);
                last = token.Index + token.Length;
            }

            return result.Append(TranslateWords((text ?? string.Empty).Substring(last), glossary)).ToString();
        }

        private static string TranslateWords(string text, Dictionary<string, string> glossary)
        {
            return WordRegex.Replace(text, word =>
            {
                string translated;
                return glossary.TryGetValue(word.Value, out translated) ? translated : word.Value;
            });
        }

        private static void AppendRun(StringBuilder html, List<string> tags, string text)
        {
            if (text.Length == 0)
            {
                return;
            }

            tags = tags ?? new List<string>();
            tags.ForEach(tag => html.Append(tag));
            html.Append(text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"));
            for (int i = tags.Count - 1; i >= 0; i--)
            {
                html.Append("</").Append(TagName(tags[i])).Append('>');
            }
        }

        private static string TagName(string tag)
        {
            return Regex.Match(tag, @"^</?\s*(?<name>[A-Za-z0-9]+)").Groups["name"].Value.ToLowerInvariant();
        }

        private static string[] SplitLines(string text)
        {
            return (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }
    }
}
