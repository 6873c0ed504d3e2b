/*
 * Builds one-line diagnostic text for the Translate2 flow and sends it to the trace output. When a
 * setting allows it, the text also goes to a rolling history under the current user's registry
 * key. The describe and summarize helpers turn Word COM values, text payloads and collected units
 * into strings, and every message goes through LogTranslate2. LogTranslate2 swallows any failure,
 * so logging cannot change translation results. The file also declares the shared regexes, a
 * font-size table and the small holder classes the Translate2 steps pass between them: per-unit
 * text and flags, parsed HTML style spans, semantic spans and run counters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using Microsoft.Office.Interop.Word;

namespace MiraDor
{
    public partial class Ribbon1
    {
        #region Translate2 registry trace

        /// <summary>
        /// Formats a Word property value for a log line. When TryConvertInt32 succeeds, the value
        /// prints in decimal. With asColor it also gets the low 24 bits as six hex digits: 255
        /// gives "255(0x0000FF)", and -16777216 gives "-16777216(0x000000)" because the mask clears
        /// the top byte. Values that do not convert fall through to
        /// DescribeTranslate2WordFontValue.
        /// </summary>
        private static string DescribeTranslate2WordRawIntForLog(object value, bool asColor)
        {
            if (value == null)
                return "null";

            int intValue;
            if (TryConvertInt32(value, out intValue))
            {
                if (asColor)
                {
                    return intValue.ToString(CultureInfo.InvariantCulture)
                           + "(0x"
                           + (intValue & 0xFFFFFF).ToString("X6", CultureInfo.InvariantCulture)
                           + ")";
                }

                return intValue.ToString(CultureInfo.InvariantCulture);
            }

            return DescribeTranslate2WordFontValue(value);
        }

        /// <summary>
        /// Checks are ordered: a value IsWordMixed accepts prints as "mixed" before IsWordTrue is
        /// consulted, and only values neither accepts reach the general string conversion.
        /// </summary>
        private static string DescribeTranslate2WordFontValue(object value)
        {
            if (value == null)
                return "null";

            if (IsWordMixed(value))
                return "mixed";

            if (IsWordTrue(value))
                return "true";

            try
            {
                // Invariant conversion keeps numbers free of the user's locale separators; if it
                // throws, the catch falls back to the object's own ToString.
                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "null";
            }
            catch
            {
                return value.ToString() ?? "null";
            }
        }

        /// <summary>
        /// Builds "Len=…, Preview=\"…\"" with CR, LF, vertical tab and bell written as visible
        /// escapes so one entry stays on one line. Len is the unescaped length, but the cut is made
        /// after escaping, so each escaped control character uses two preview characters. For
        /// example, "a\rb" gives Len=3 and Preview "a\\rb".
        /// </summary>
        private static string SummarizeTranslate2TextForLog(string text, int maxChars = 240)
        {
            string value = text ?? string.Empty;
            string escaped = value
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\v", "\\v")
                .Replace("\a", "\\a");

            // Raises tiny or negative limits to 16, which also keeps the Substring length below
            // from going negative.
            if (maxChars < 16)
                maxChars = 16;

            if (escaped.Length > maxChars)
                escaped = escaped.Substring(0, maxChars) + "...";

            return "Len=" + value.Length.ToString(CultureInfo.InvariantCulture)
                   + ", Preview=\""
                   + escaped
                   + "\""
                ;
        }

        /// <summary>
        /// Adds counts of the semantic token markers and of HTML opening-tag prefixes to the text
        /// summary. These are plain prefix counts, so "&lt;s" also counts every "&lt;span" and
        /// "&lt;b" also counts "&lt;br". Closing tags such as "&lt;/b" are not counted.
        /// </summary>
        private static string DescribeTranslate2PayloadForLog(string text)
        {
            string value = text ?? string.Empty;
            return SummarizeTranslate2TextForLog(value, 240)
                   + ", Tokens(SUP="
                   + CountTranslate2Ordinal(value, "[[SUP:").ToString(CultureInfo.InvariantCulture)
                   + ", SUB="
                   + CountTranslate2Ordinal(value, "[[SUB:").ToString(CultureInfo.InvariantCulture)
                   + ", LINK="
                   + CountTranslate2Ordinal(value, "[[LINK:").ToString(CultureInfo.InvariantCulture)
                   + ", /LINK="
                   + CountTranslate2Ordinal(value, "[[/LINK]]").ToString(CultureInfo.InvariantCulture)
                   + "), HtmlTags(b="
                   + CountTranslate2OrdinalIgnoreCase(value, "<b").ToString(CultureInfo.InvariantCulture)
                   + ", i="
                   + CountTranslate2OrdinalIgnoreCase(value, "<i").ToString(CultureInfo.InvariantCulture)
                   + ", u="
                   + CountTranslate2OrdinalIgnoreCase(value, "<u").ToString(CultureInfo.InvariantCulture)
                   + ", s="
                   + CountTranslate2OrdinalIgnoreCase(value, "<s").ToString(CultureInfo.InvariantCulture)
                   + ", ds="
                   + CountTranslate2OrdinalIgnoreCase(value, "<ds").ToString(CultureInfo.InvariantCulture)
                   + ", span="
                   + CountTranslate2OrdinalIgnoreCase(value, "<span").ToString(CultureInfo.InvariantCulture)
                   + ")";
        }

        /// <summary>
        /// Counts non-overlapping ordinal matches by resuming the search just past each hit, so
        /// "aaaa" with "aa" gives 2. The empty-token check matters: IndexOf would find an empty
        /// token at every position, and the loop would never end.
        /// </summary>
        private static int CountTranslate2Ordinal(string source, string token)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(token))
                return 0;

            int count = 0;
            int index = 0;
            while ((index = source.IndexOf(token, index, StringComparison.Ordinal)) >= 0)
            {
                count++;
                index += token.Length;
            }

            return count;
        }

        /// <summary>
        /// Same non-overlapping count as CountTranslate2Ordinal, but letters match regardless of
        /// case, so "&lt;B" and "&lt;b" both count.
        /// </summary>
        private static int CountTranslate2OrdinalIgnoreCase(string source, string token)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(token))
                return 0;

            int count = 0;
            int index = 0;
            while ((index = source.IndexOf(token, index, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                count++;
                index += token.Length;
            }

            return count;
        }

        /// <summary>
        /// Labels a unit's position among the selection segments. A total of 0 or 1 is always
        /// "single" whatever the index. Otherwise index 0 is "first", total-1 is "last" and
        /// anything else is "middle". With total 3, indexes 0, 1 and 2 give first, middle and last.
        /// Any kind other than Full gets the "-partial" suffix.
        /// </summary>
        private static string GetTranslate2SelectionSegmentLabel(
            int index,
            int total,
            Translate2UnitKind kind)
        {
            if (total <= 1)
                return kind == Translate2UnitKind.Full ? "single-full" : "single-partial";

            if (index == 0)
                return kind == Translate2UnitKind.Full ? "first-full" : "first-partial";
            if (index == total - 1)
                return kind == Translate2UnitKind.Full ? "last-full" : "last-partial";

            return kind == Translate2UnitKind.Full ? "middle-full" : "middle-partial";
        }

        /// <summary>
        /// Writes one log line describing a collected unit under the given stage name ("Unit" when
        /// null). The range used is the one from TryGetTranslate2UnitContentRange, or
        /// ParagraphRange when that is null. Raw text comes from that range, or from
        /// ObjectTextReadFunc only when both ranges are null. A failed text read yields an empty
        /// preview. Any other failure replaces the range, formatting and raw parts with
        /// placeholders naming the exception type, and the line is still written.
        /// </summary>
        private static void LogTranslate2DescribeCollectedUnit(Translate2ParagraphUnit unit, string stage)
        {
            if (unit == null)
            {
                LogTranslate2((stage ?? "Unit") + ": (null)");
                return;
            }

            Range unitRange = null;
            string rangeText;
            string formattingText;
            string rawText;
            try
            {
                unitRange = TryGetTranslate2UnitContentRange(unit);
                rangeText = DescribeTranslate2RangeForLog(unitRange ?? unit.ParagraphRange);
                formattingText = DescribeTranslate2InlineFormattingForLog(unitRange ?? unit.ParagraphRange);

                string rawValue = string.Empty;
                // Range text takes priority; the read delegate is only a fallback for units that
                // carry no Word range at all.
                if (unitRange != null || unit.ParagraphRange != null)
                {
                    try
                    {
                        rawValue = (unitRange ?? unit.ParagraphRange).Text ?? string.Empty;
                    }
                    catch
                    {
                        rawValue = string.Empty;
                    }
                }
                else if (unit.ObjectTextReadFunc != null)
                {
                    try
                    {
                        rawValue = unit.ObjectTextReadFunc() ?? string.Empty;
                    }
                    catch
                    {
                        rawValue = string.Empty;
                    }
                }

                rawText = SummarizeTranslate2TextForLog(rawValue);
            }
            catch (Exception ex)
            {
                rangeText = "(range-error:" + ex.GetType().Name + ")";
                formattingText = "(formatting-unavailable)";
                rawText = "(raw-visible-unavailable)";
            }

            // Unit fields are read outside the try block, so the metadata part of the line does
            // not depend on the range calls succeeding.
            LogTranslate2(
                (stage ?? "Unit")
                + " Line-" + unit.LineNumber.ToString(CultureInfo.InvariantCulture)
                + ": Kind=" + unit.Kind.ToString()
                + ", SelectionDerived=" + unit.IsSelectionDerived.ToString(CultureInfo.InvariantCulture)
                + ", Segment=" + (unit.DebugSelectionSegment ?? "(n/a)")
                + ", Source=" + (unit.DebugCollectionSource ?? "(n/a)")
                + ", ObjectPath=" + (unit.DebugObjectPath ?? "(n/a)")
                + ", Trim=" + unit.TrimTrailingParagraphMark.ToString(CultureInfo.InvariantCulture)
                + ", Range=" + rangeText
                + ", Formatting=" + formattingText
                + ", RawVisible=" + rawText
                + ", SourceText=" + DescribeTranslate2PayloadForLog(unit.SourceTextWithSemanticTokens)
            );
        }

        /// <summary>
        /// Writes every message to System.Diagnostics.Trace with a "[Translate2] " prefix. The
        /// registry history is written only when the trace setting is on, and that setting is
        /// checked on each call.
        /// </summary>
        private static void LogTranslate2(string message)
        {
            try
            {
                string safeMessage = message ?? string.Empty;
                System.Diagnostics.Trace.WriteLine("[Translate2] " + safeMessage);

                if (!OpenAISettingsStorage.GetTranslate2SelectionTraceEnabled())
                    return;

                WriteTranslate2RegistryLog(safeMessage);
            }
            catch
            {
                // translate2 trace logging must never affect translation behavior.
            }
        }

        /// <summary>
        /// Appends one timestamped entry to the registry trace key under HKEY_CURRENT_USER,
        /// creating the key if needed. The lock makes the read-append-trim-write of History a
        /// single step across threads, so two writers cannot each read the old History and drop the
        /// other's entry. Each entry has a round-trip ISO 8601 UTC time, the managed thread id and
        /// the message.
        /// </summary>
        private static void WriteTranslate2RegistryLog(string message)
        {
            lock (Translate2LogSync)
            {
                DateTimeOffset nowUtc = DateTimeOffset.UtcNow;
                string entry = nowUtc.ToString("O", CultureInfo.InvariantCulture)
                               + " [T"
                               + Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture)
                               + "] "
                               + (message ?? string.Empty);

                // A null key means nothing can be written, so the entry is dropped rather than
                // treated as an error.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Translate2RegistryTracePath, true))
                {
                    if (key == null)
                        return;

                    // LastWriteUtc, LastContent and LastProcessName are overwritten on every call;
                    // only History accumulates.
                    key.SetValue("LastWriteUtc", nowUtc.ToString("O", CultureInfo.InvariantCulture), Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("LastContent", entry, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("LastProcessName", "WINWORD", Microsoft.Win32.RegistryValueKind.String);

                    // A missing History value reads as empty, so the first entry starts a fresh
                    // history. Each entry ends with CRLF.
                    string history = (Convert.ToString(key.GetValue("History", string.Empty)) ?? string.Empty) + entry + "\r\n";
                    int maxChars = OpenAISettingsStorage.GetTranslate2SelectionTraceMaxHistoryChars();
                    // Keeps only the newest maxChars characters. For example, with a limit of 1000
                    // and a 1200-character history, the first 200 characters are dropped, so the
                    // oldest kept entry may start mid-line.
                    if (history.Length > maxChars)
                        history = history.Substring(history.Length - maxChars);

                    key.SetValue("History", history, Microsoft.Win32.RegistryValueKind.String);
                }
            }
        }

        #endregion

        /// <summary>
        /// Ascending point sizes; 10.5 is the only fractional size in the list.
        /// </summary>
        private static readonly double[] StandardFontSizes = new double[]
        {
            4, 5, 6, 7, 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24, 28, 32,
            36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96
        };

        /// <summary>
        /// Parses a "[Line-N]: text" line, ignoring case and surrounding whitespace around the tag
        /// and colon. Only one space after the colon is consumed. For example, "  [line-3] :  Hola"
        /// gives num 3 and text " Hola", with the extra space kept.
        /// </summary>
        private static readonly Regex Translate2BracketedLineRegex = new Regex(
            @"^\s*\[Line-(?<num>\d+)\]\s*:\s?(?<text>.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches the start of an opening or closing b, i, u, s, ds or span tag. The word boundary
        /// stops "&lt;br" from counting as b and "&lt;sup" from counting as s.
        /// </summary>
        private static readonly Regex Translate2AllowedTagRegex = new Regex(
            @"</?(?:b|i|u|s|ds|span)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Matches any single tag from "&lt;" to the next "&gt;"; the character class also crosses
        /// line breaks.
        /// </summary>
        private static readonly Regex Translate2HtmlTagStripRegex = new Regex(
            @"<[^>]*>",
            RegexOptions.Compiled);

        /// <summary>
        /// Matches a span whose style attribute is in double or single quotes, capturing style and
        /// inner content. Singleline lets inner span line breaks. The lazy inner part ends at the
        /// first "&lt;/span&gt;", so a nested span closes the outer match early.
        /// </summary>
        private static readonly Regex Translate2SpanWithStyleRegex = new Regex(
            @"<span\b[^>]*\bstyle\s*=\s*(?:""(?<style>[^""]*)""|'(?<style>[^']*)')[^>]*>(?<inner>.*?)</span>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

        /// <summary>
        /// Anchored at both ends, so it only accepts a string that is exactly one span opening tag,
        /// and captures everything after "span" as attrs.
        /// </summary>
        private static readonly Regex Translate2SpanOpenTagRegex = new Regex(
            @"^<\s*span\b(?<attrs>[^>]*)>$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Anchored match for a string that is exactly one span closing tag, allowing spaces inside
        /// the brackets.
        /// </summary>
        private static readonly Regex Translate2SpanCloseTagRegex = new Regex(
            @"^<\s*/\s*span\s*>$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Same style-attribute capture as in the span regex, but usable on an attribute string on
        /// its own.
        /// </summary>
        private static readonly Regex Translate2StyleAttributeRegex = new Regex(
            @"\bstyle\s*=\s*(?:""(?<style>[^""]*)""|'(?<style>[^']*)')",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Takes a background-color with a three- or six-digit hex code, case-insensitive. The
        /// trailing word boundary rejects partial codes: "#abcd" does not match as "#abc", and
        /// "#aabbcc" falls through to the six-digit form.
        /// </summary>
        private static readonly Regex Translate2BackgroundCssRegex = new Regex(
            @"\bbackground-color\s*:\s*(?<hex>#(?:[0-9a-f]{3}|[0-9a-f]{6}))\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Guards the registry History read-modify-write in WriteTranslate2RegistryLog.
        /// </summary>
        private static readonly object Translate2LogSync = new object();
        private static readonly ComFileLogger Translate2UiLogger = new ComFileLogger("DOCX");

        /// <summary>
        /// Pairs a BatchResult with an integer index; both values are fixed at construction.
        /// </summary>
        private sealed class IndexedBatchResult
        {
            internal IndexedBatchResult(int index, BatchResult result)
            {
                Index = index;
                Result = result;
            }

            internal int Index { get; }
            internal BatchResult Result { get; }
        }

        /// <summary>
        /// The Units list is created in the constructor and its setter is private, so a new
        /// instance never has a null list; Message is free text.
        /// </summary>
        private sealed class Translate2CollectionResult
        {
            internal Translate2CollectionResult()
            {
                Units = new List<Translate2ParagraphUnit>();
            }

            internal string Message { get; set; }

            internal List<Translate2ParagraphUnit> Units { get; private set; }
        }

        /// <summary>
        /// Carries one unit of text through the translation steps: its source text with semantic
        /// tokens, the translated forms, pass 2 flags and the debug labels that
        /// LogTranslate2DescribeCollectedUnit prints. ObjectTextReadFunc and ObjectTextApplyAction
        /// hold a delegate-based read and write path; the describe method uses the read delegate
        /// only when no range is available.
        /// </summary>
        private sealed class Translate2ParagraphUnit
        {
            internal int LineNumber { get; set; }
            internal Range ParagraphRange { get; set; }
            internal Translate2UnitKind Kind { get; set; }
            internal bool TrimTrailingParagraphMark { get; set; }

            internal string SourceTextWithSemanticTokens { get; set; }
            internal string LockedTranslatedText { get; set; }
            internal string SourceReferenceHtml { get; set; }
            internal string FormattedTranslatedHtml { get; set; }
            internal string FinalTranslated { get; set; }

            internal bool Pass2Eligible { get; set; }
            internal bool Pass2Accepted { get; set; }

            internal bool IsSelectionDerived { get; set; }
            internal string DebugSelectionSegment { get; set; }
            internal string DebugCollectionSource { get; set; }
            internal string DebugObjectPath { get; set; }
            internal Action<string> ObjectTextApplyAction { get; set; }
            internal Func<string> ObjectTextReadFunc { get; set; }
        }

        /// <summary>
        /// Groups units with a LineBlock string; Units starts as an empty list but can be replaced.
        /// </summary>
        private sealed class Translate2Pass1Batch
        {
            internal Translate2Pass1Batch()
            {
                Units = new List<Translate2ParagraphUnit>();
            }

            internal List<Translate2ParagraphUnit> Units { get; set; }
            internal string LineBlock { get; set; }
        }

        private sealed class Translate2RequestSettings
        {
            internal string SourceLang { get; set; }
            internal string TargetLang { get; set; }
            internal string Domain { get; set; }
            internal string Tone { get; set; }
            internal int BatchSize { get; set; }
        }

        /// <summary>
        /// Run counters; LogSummary writes them as a multi-line summary through LogTranslate2.
        /// </summary>
        private sealed class Translate2Diagnostics
        {
            internal int TotalParagraphs { get; set; }
            internal int Pass1ParagraphsSent { get; set; }
            internal int Pass1LinesReturned { get; set; }
            internal int Pass2Eligible { get; set; }
            internal int Pass2Skipped { get; set; }
            internal int Pass2Executed { get; set; }
            internal int Pass2VerificationPass { get; set; }
            internal int Pass2VerificationFail { get; set; }
            internal long Pass2LatencyTotalMs { get; set; }
            internal int Pass3Completed { get; set; }
            internal int Pass3FormattingDowngradeCount { get; set; }

            internal void LogSummary()
            {
                // The average is total latency divided by executed calls, with at most two
                // decimals: 1000 ms over 3 calls prints "333.33". With no executed calls it prints
                // "0" instead of dividing by zero.
                string avgLatency = Pass2Executed > 0
                    ? (Pass2LatencyTotalMs / (double)Pass2Executed).ToString("0.##", CultureInfo.InvariantCulture)
                    : "0";

                LogTranslate2("Summary");
                LogTranslate2("  Pass1 paragraphs sent: " + Pass1ParagraphsSent.ToString(CultureInfo.InvariantCulture));
                LogTranslate2("  Pass1 lines returned: " + Pass1LinesReturned.ToString(CultureInfo.InvariantCulture));
                LogTranslate2("  Pass2 eligible (mixed): " + Pass2Eligible.ToString(CultureInfo.InvariantCulture));
                LogTranslate2("  Pass2 skipped (uniform): " + Pass2Skipped.ToString(CultureInfo.InvariantCulture));
                LogTranslate2("  Pass2 executed: " + Pass2Executed.ToString(CultureInfo.InvariantCulture));
                LogTranslate2("  Pass2 verification pass/fail: "
                              + Pass2VerificationPass.ToString(CultureInfo.InvariantCulture)
                              + "/"
                              + Pass2VerificationFail.ToString(CultureInfo.InvariantCulture));
                LogTranslate2("  Pass2 average latency (ms): " + avgLatency);
                LogTranslate2("  Pass3 completed paragraphs: " + Pass3Completed.ToString(CultureInfo.InvariantCulture));
                LogTranslate2("  Pass3 formatting downgrades: "
                              + Pass3FormattingDowngradeCount.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Drives an optional status label and progress bar; either may be null, and each update
        /// skips the missing one.
        /// </summary>
        private sealed class Translate2ProgressUpdater
        {
            private readonly Label _status;
            private readonly SheenProgressBar _bar;

            internal Translate2ProgressUpdater(Label status, SheenProgressBar bar, int totalParagraphs)
            {
                _status = status;
                _bar = bar;

                if (_bar != null)
                {
                    _bar.Minimum = 0;
                    // Maximum is at least 1, so a zero paragraph count still gives a valid bar
                    // range.
                    _bar.Maximum = Math.Max(1, totalParagraphs);
                    _bar.Value = 0;
                }
            }

            internal void UpdateStatus(string text)
            {
                if (_status != null)
                    _status.Text = text ?? string.Empty;
            }

            /// <summary>
            /// Clamps total to at least 1 and completed into 0..total, then sets the bar and
            /// appends a rounded percentage to the status text. Maximum is reset on every call, so
            /// the total may change between updates. Math.Round rounds halves to even: 1 of 8 is
            /// 12.5, which shows as "12%".
            /// </summary>
            internal void UpdateParagraphProgress(int completed, int total, string text)
            {
                int safeTotal = Math.Max(1, total);
                int safeCompleted = Math.Max(0, Math.Min(completed, safeTotal));

                if (_bar != null)
                {
                    _bar.Minimum = 0;
                    _bar.Maximum = safeTotal;
                    // Clamps again to the bar's own bounds so Value is never set outside
                    // Minimum..Maximum.
                    _bar.Value = Math.Min(_bar.Maximum, Math.Max(_bar.Minimum, safeCompleted));
                }

                if (_status != null)
                {
                    int pct = (int)Math.Round((safeCompleted * 100.0) / safeTotal);
                    _status.Text = (text ?? string.Empty) + "   " + pct.ToString(CultureInfo.InvariantCulture) + "%";
                }
            }
        }

        /// <summary>
        /// One piece of source text with its semantic kind and, where relevant, a link URL.
        /// </summary>
        private sealed class Translate2SemanticSourceRun
        {
            internal string Text { get; set; }
            internal Translate2SemanticKind Kind { get; set; }
            internal string LinkUrl { get; set; }
        }

        /// <summary>
        /// A URL with start and end offsets into the source text.
        /// </summary>
        private sealed class Translate2HyperlinkSourceSpan
        {
            internal int StartOffset { get; set; }
            internal int EndOffset { get; set; }
            internal string Url { get; set; }
        }

        private sealed class Translate2StyledTextRun
        {
            internal string Text { get; set; }
            internal Translate2HtmlStyleState Style { get; set; }
        }

        private sealed class Translate2BackgroundAnchor
        {
            internal string Text { get; set; }
            internal string BackgroundHex { get; set; }
        }

        /// <summary>
        /// Holds a start index and length for a background color given as a hex string.
        /// </summary>
        private sealed class Translate2BackgroundTarget
        {
            internal int StartIndex { get; set; }
            internal int Length { get; set; }
            internal string BackgroundHex { get; set; }
        }

        private sealed class Translate2ParsedHtml
        {
            internal string PlainTextWithSemanticTokens { get; set; }
            internal List<Translate2StyleSpan> StyleSpans { get; set; }
        }

        /// <summary>
        /// Applies one style state to Length characters starting at StartIndex of the parsed plain
        /// text.
        /// </summary>
        private sealed class Translate2StyleSpan
        {
            internal int StartIndex { get; set; }
            internal int Length { get; set; }
            internal Translate2HtmlStyleState Style { get; set; }
        }

        /// <summary>
        /// Style flags and optional values collected from allowed HTML tags and span styles. A null
        /// color or size means "not set", not "zero".
        /// </summary>
        private sealed class Translate2HtmlStyleState
        {
            internal bool Bold { get; set; }
            internal bool Italic { get; set; }
            internal bool Underline { get; set; }
            internal bool Strike { get; set; }
            internal bool DoubleStrike { get; set; }
            internal int? FontColorRgb { get; set; }
            internal int? BackgroundColorRgb { get; set; }
            internal double? FontSizePt { get; set; }

            /// <summary>
            /// True when any flag is on or any optional value has been set; a default instance
            /// returns false.
            /// </summary>
            internal bool HasAnyStyle
            {
                get
                {
                    return Bold ||
                           Italic ||
                           Underline ||
                           Strike ||
                           DoubleStrike ||
                           FontColorRgb.HasValue ||
                           BackgroundColorRgb.HasValue ||
                           FontSizePt.HasValue;
                }
            }

            /// <summary>
            /// Returns a new instance with the same values, so changes to the copy do not affect
            /// the original.
            /// </summary>
            internal Translate2HtmlStyleState Clone()
            {
                return new Translate2HtmlStyleState
                {
                    Bold = Bold,
                    Italic = Italic,
                    Underline = Underline,
                    Strike = Strike,
                    DoubleStrike = DoubleStrike,
                    FontColorRgb = FontColorRgb,
                    BackgroundColorRgb = BackgroundColorRgb,
                    FontSizePt = FontSizePt
                };
            }

            /// <summary>
            /// A null argument is never equal. Nullable fields compare equal when both are null.
            /// Sizes are rounded to three decimals first, so 10.5 and 10.5000001 count as the same
            /// size.
            /// </summary>
            internal bool StyleEquals(Translate2HtmlStyleState other)
            {
                if (other == null)
                    return false;

                return
                    Bold == other.Bold &&
                    Italic == other.Italic &&
                    Underline == other.Underline &&
                    Strike == other.Strike &&
                    DoubleStrike == other.DoubleStrike &&
                    FontColorRgb == other.FontColorRgb &&
                    BackgroundColorRgb == other.BackgroundColorRgb &&
                    NormalizeSize(FontSizePt) == NormalizeSize(other.FontSizePt);
            }

            private static double? NormalizeSize(double? value)
            {
                if (!value.HasValue)
                    return null;

                return Math.Round(value.Value, 3);
            }
        }

        /// <summary>
        /// Results of pass 3: whether the HTML parse fallback was used, how many style spans were
        /// applied, the formatting downgrade count and the resulting texts.
        /// </summary>
        private sealed class Translate2Pass3Result
        {
            internal bool UsedHtmlParseFallback { get; set; }
            internal int AppliedStyleSpanCount { get; set; }
            internal int FormattingDowngradeCount { get; set; }
            internal string PlainTextWithSemanticTokens { get; set; }
            internal string SemanticVisibleText { get; set; }
        }

        /// <summary>
        /// Visible text with its superscript, subscript and hyperlink spans, plus the
        /// TokenizedBoundaryToFinal array.
        /// </summary>
        private sealed class Translate2SemanticParseResult
        {
            internal string FinalVisibleText { get; set; }
            internal int[] TokenizedBoundaryToFinal { get; set; }
            internal List<Translate2SemanticTextSpan> SuperscriptSpans { get; set; }
            internal List<Translate2SemanticTextSpan> SubscriptSpans { get; set; }
            internal List<Translate2SemanticHyperlinkSpan> HyperlinkSpans { get; set; }
        }

        private sealed class Translate2SemanticTextSpan
        {
            internal int StartIndex { get; set; }
            internal int Length { get; set; }
        }

        private sealed class Translate2SemanticHyperlinkSpan
        {
            internal int StartIndex { get; set; }
            internal int Length { get; set; }
            internal string Url { get; set; }
        }
    }
}
