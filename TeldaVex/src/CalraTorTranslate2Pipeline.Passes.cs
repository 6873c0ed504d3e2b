/*
 * Turns Office text ranges and plain strings into numbered translation units, then handles three
 * passes over them. For the first pass, units are packed into "[Line-N]: text" batches, and the
 * reply is parsed back into a map keyed by line number. For the second pass, a formatted reply is
 * accepted only if its plain text matches the locked first-pass text exactly. The third pass
 * writes the final text into the range and then applies style spans and semantic spans; units
 * without a range are written through a callback instead. A small streaming HTML parser supports
 * these passes: it accepts only the b, i, u, s, ds and span tags and records styles against
 * decoded-text offsets. The line counter is passed by ref so that numbering continues across
 * calls. Trace output goes to Trace, to a registry key and, optionally, to a message box.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        /// <summary>
        /// Adds one unit per paragraph when the range reports a paragraph count, and one unit for
        /// the whole range otherwise. lineNumber advances only when a unit is actually added, so
        /// skipped empty paragraphs take no number and numbering stays contiguous across calls. For
        /// example, a path "X" gives paragraph 2 the debug path "X.Paragraph[2]".
        /// </summary>
        private void AppendTextRangeUnits(
            Microsoft.Office.Core.TextRange2 textRange,
            IList<Translate2Unit> units,
            ref int lineNumber,
            string path)
        {
            if (textRange == null)
            {
                return;
            }

            // A failed count read is treated as zero, which drops through to the single
            // whole-range unit below.
            var paragraphCount = 0;
            try
            {
                paragraphCount = SafeToInt(textRange.get_Paragraphs().Count);
            }
            catch
            {
                paragraphCount = 0;
            }

            if (paragraphCount > 0)
            {
                // Paragraph indexes in the Office text model are 1-based, and
                // get_Paragraphs(index, 1) selects exactly one paragraph.
                for (var paragraphIndex = 1; paragraphIndex <= paragraphCount; paragraphIndex++)
                {
                    Microsoft.Office.Core.TextRange2 paragraphRange = null;
                    try
                    {
                        // The paragraph mark stays outside the unit: pass 3 replaces the range's
                        // text, which would otherwise join this paragraph to the next.
                        paragraphRange = ExcludeParagraphMark(textRange.get_Paragraphs(paragraphIndex, 1));
                    }
                    catch
                    {
                        // A paragraph that cannot be read becomes null, and CreateTextRangeUnit
                        // then returns null, so only that paragraph is skipped.
                        paragraphRange = null;
                    }

                    var unit = CreateTextRangeUnit(
                        lineNumber,
                        paragraphRange,
                        $"{path}.Paragraph[{paragraphIndex}]");
                    if (unit != null)
                    {
                        units.Add(unit);
                        lineNumber++;
                    }
                }

                // Returning here keeps the whole range from also being added as a unit after its
                // paragraphs.
                return;
            }

            var fallbackUnit = CreateTextRangeUnit(lineNumber, textRange, path);
            if (fallbackUnit != null)
            {
                units.Add(fallbackUnit);
                lineNumber++;
            }
        }

        /// <summary>
        /// Returns null for a missing range or a blank tokenized text, and callers treat null as
        /// "skip, do not consume a line number". Null artifact strings are stored as empty so later
        /// passes need no null checks.
        /// </summary>
        private Translate2Unit CreateTextRangeUnit(
            int lineNumber,
            Microsoft.Office.Core.TextRange2 range,
            string debugPath)
        {
            if (range == null)
            {
                return null;
            }

            var sourceArtifacts = BuildSourceArtifacts(range);
            if (sourceArtifacts == null || string.IsNullOrWhiteSpace(sourceArtifacts.SourceTokenizedText))
            {
                return null;
            }

            return new Translate2Unit
            {
                LineNumber = lineNumber,
                Range = range,
                DebugPath = debugPath ?? string.Empty,
                SourceVisibleText = sourceArtifacts.SourceVisibleText ?? string.Empty,
                SourceTokenizedText = sourceArtifacts.SourceTokenizedText ?? string.Empty,
                SourceReferenceHtml = sourceArtifacts.SourceReferenceHtml ?? string.Empty,
                RunCount = sourceArtifacts.RunCount,
                HasInlineFormattingVariation = sourceArtifacts.HasInlineFormattingVariation
            };
        }

        /// <summary>
        /// Builds a unit for text that has no TextRange. ApplyPass3 recognises such a unit by its
        /// null Range and hands the result to applyAction. The normalized text fills both source
        /// fields, and an HTML-escaped copy fills the reference field. RunCount 1 and no formatting
        /// variation mark it as uniform text. For example, "  Hello\r\n  world " becomes "Hello
        /// world".
        /// </summary>
        private Translate2Unit CreatePlainTextUnit(
            int lineNumber,
            string sourceText,
            Action<string> applyAction,
            string debugPath)
        {
            // Without an apply action, the translated text would have nowhere to go, so no unit is
            // created.
            if (applyAction == null)
            {
                return null;
            }

            var normalized = NormalizePlainText(sourceText);
            if (normalized.Length == 0)
            {
                return null;
            }

            return new Translate2Unit
            {
                LineNumber = lineNumber,
                ApplyPlainTextAction = applyAction,
                DebugPath = debugPath ?? string.Empty,
                SourceVisibleText = normalized,
                SourceTokenizedText = normalized,
                SourceReferenceHtml = EscapeHtml(normalized),
                RunCount = 1,
                HasInlineFormattingVariation = false
            };
        }

        /// <summary>
        /// Packs units into batches of at most maxLinesPerBatch lines. Each line is "[Line-N]:
        /// text", lines are joined with CRLF, and LineNumbers keeps their order. For example, 60
        /// usable units with a maximum of 25 give batches of 25, 25 and 10. Null or blank units are
        /// skipped without taking a slot.
        /// </summary>
        private List<Pass1Batch> BuildPass1Batches(IList<Translate2Unit> units, int maxLinesPerBatch)
        {
            var result = new List<Pass1Batch>();
            if (units == null || units.Count == 0)
            {
                return result;
            }

            // A maximum below 1 is replaced by 25. Without this, zero or a negative value would
            // flush a batch before every line.
            if (maxLinesPerBatch < 1)
            {
                maxLinesPerBatch = 25;
            }

            var block = new StringBuilder();
            var numbers = new List<int>();

            foreach (var unit in units)
            {
                if (unit == null || string.IsNullOrWhiteSpace(unit.SourceTokenizedText))
                {
                    continue;
                }

                // The full batch is flushed before the next line is appended, not after. As a
                // result, no empty batch is ever emitted at the end.
                if (numbers.Count >= maxLinesPerBatch)
                {
                    // The numbers list is copied because it is cleared and reused for the next
                    // batch.
                    result.Add(new Pass1Batch
                    {
                        LineBlock = block.ToString(),
                        LineNumbers = new List<int>(numbers)
                    });

                    block.Clear();
                    numbers.Clear();
                }

                // The separator goes only between lines, so a block has no leading or trailing
                // CRLF.
                if (block.Length > 0)
                {
                    block.Append("\r\n");
                }

                block.Append("[Line-")
                    .Append(unit.LineNumber)
                    .Append("]: ")
                    .Append(unit.SourceTokenizedText);
                numbers.Add(unit.LineNumber);
            }

            // Emits the last, partly filled batch, or nothing when every unit was skipped.
            if (numbers.Count > 0)
            {
                result.Add(new Pass1Batch
                {
                    LineBlock = block.ToString(),
                    LineNumbers = new List<int>(numbers)
                });
            }

            return result;
        }

        /// <summary>
        /// Reverses the batching by splitting the reply on CRLF or LF and reading the "num" and
        /// "text" groups of Pass1LineRegex from each line. Lines that do not match, or whose number
        /// does not parse as an int, are dropped. If a number repeats, the last occurrence wins.
        /// </summary>
        private Dictionary<int, string> ParsePass1LineBlock(string lineBlock)
        {
            var map = new Dictionary<int, string>();
            if (string.IsNullOrWhiteSpace(lineBlock))
            {
                return map;
            }

            // Splitting on both separators accepts replies that use bare LF. A translated line
            // that itself contains a break is split, and its continuation is dropped unless it
            // matches the pattern.
            var lines = lineBlock.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var match = Pass1LineRegex.Match(line);
                if (!match.Success)
                {
                    continue;
                }

                if (!int.TryParse(match.Groups["num"].Value, out var lineNumber))
                {
                    continue;
                }

                map[lineNumber] = match.Groups["text"].Value;
            }

            return map;
        }

        /// <summary>
        /// Compares the plain text of a formatted reply with the locked first-pass text, using
        /// ordinal comparison. For example, "&lt;b&gt;Hi&lt;/b&gt; there" passes against "Hi
        /// there", but any extra space or changed character fails.
        /// </summary>
        private bool Pass2VerificationMatchesLockedText(string formattedTranslatedHtml, string lockedTranslatedText)
        {
            var expected = lockedTranslatedText ?? string.Empty;

            // Even when parsing fails, TryParseHtmlFragment has already set parsedPlain to the
            // stripped text. The fallback below therefore compares the same kind of text.
            if (TryParseHtmlFragment(formattedTranslatedHtml, out var parsedPlain, out _))
            {
                return string.Equals(parsedPlain ?? string.Empty, expected, StringComparison.Ordinal);
            }

            return string.Equals(
                StripHtmlTagsAndDecode(formattedTranslatedHtml) ?? string.Empty,
                expected,
                StringComparison.Ordinal);
        }

        /// <summary>
        /// Writes one unit's final translation in a fixed order: parse the HTML, decode
        /// selection-break tokens, build the semantic plan, replace the range text, apply remapped
        /// style spans, apply semantic spans, then check for leftover markup. Each later step
        /// indexes into the text written by the earlier ones.
        /// </summary>
        private void ApplyPass3(Translate2Unit unit, string finalTranslated, Translate2Diagnostics diagnostics)
        {
            if (unit == null)
            {
                return;
            }

            // A unit built by CreatePlainTextUnit has no range, so it is written through its
            // callback instead.
            if (unit.Range == null)
            {
                ApplyPass3PlainUnit(unit, finalTranslated, diagnostics);
                return;
            }

            var htmlParsed = TryParseHtmlFragment(finalTranslated, out var plainWithTokens, out var parsedStyles);
            if (!htmlParsed)
            {
                // If the HTML does not parse, the styles are dropped but the stripped text is
                // still applied. The diagnostics count how often this happens.
                diagnostics.Pass3HtmlParseFallbacks++;
                parsedStyles = new HtmlParseResult();
            }

            if (plainWithTokens == null)
            {
                plainWithTokens = string.Empty;
            }

            if (unit.UsesInlineSelectionBreakTokens)
            {
                // Selection tokens are decoded before the semantic plan is built, so the plan's
                // offsets refer to the decoded text.
                plainWithTokens = DecodeInlineSelectionText(plainWithTokens);
            }

            if (ShouldTraceSelectionUnit(unit))
            {
                LogSelectionTraceUnit(
                    unit,
                    "Pass3.Parse",
                    "HtmlParsed=" + htmlParsed.ToString(CultureInfo.InvariantCulture) +
                    "\r\nFinalTranslated=" + (finalTranslated ?? string.Empty) +
                    "\r\nPlainTextWithSemanticTokens=" + (plainWithTokens ?? string.Empty) +
                    "\r\nParsedStyleSpans=" + SummarizeStyleSpans(parsedStyles.StyleSpans));
            }

            // If the semantic plan cannot be built, the loosely stripped text is written without
            // any styling, and the method returns early.
            if (!TryBuildSemanticPlan(plainWithTokens, out var semanticPlan))
            {
                diagnostics.SemanticPlanParseFallbacks++;
                var fallback = StripSemanticTokensLoose(plainWithTokens);
                unit.Range.Text = fallback;

                LogDebug("Pass 3 semantic parse fallback for line " + unit.LineNumber + ".");

                if (ShouldTraceSelectionUnit(unit))
                {
                    LogSelectionTraceUnit(
                        unit,
                        "Pass3.SemanticFallback",
                        "FallbackText=" + fallback);
                }

                return;
            }

            var visibleText = StripSemanticTokensLoose(plainWithTokens);
            // Style spans were recorded against text that still contains semantic tokens. The plan
            // shifts them to offsets in the visible text, and the token text length is passed for
            // bounds.
            var remappedStyleSpans = RemapStyleSpansToVisibleText(parsedStyles.StyleSpans, semanticPlan, plainWithTokens.Length);

            if (ShouldTraceSelectionUnit(unit))
            {
                LogSelectionTraceUnit(
                    unit,
                    "Pass3.Remap",
                    "VisibleText=" + visibleText +
                    "\r\nSemanticSpans=" + SummarizeSemanticSpans(semanticPlan.SemanticSpans) +
                    "\r\nDeletionRanges=" + SummarizeDeletionRanges(semanticPlan.DeletionRanges) +
                    "\r\nRemappedStyleSpans=" + SummarizeStyleSpans(remappedStyleSpans));
            }

            // The text must be in place before styling, because the remapped spans index into this
            // new text.
            unit.Range.Text = visibleText;

            ApplyStyleSpansBestEffort(unit, remappedStyleSpans, diagnostics);

            // Spans are applied from the end of the text toward the start. Any change a span makes
            // at its own position then leaves the start offsets of the spans still pending
            // unchanged.
            foreach (var semanticSpan in semanticPlan.SemanticSpans.OrderByDescending(s => s.StartIndex))
            {
                ApplySemanticSpanBestEffort(unit, semanticSpan, diagnostics);
            }

            EnsureFinalUnitTextHasNoMarkup(unit, diagnostics);

            if (unit.UsesInlineSelectionBreakTokens)
            {
                // The applied text is read back from the range so the trace shows what the
                // document actually holds. LogSelectionTraceUnit still applies its own enabled
                // check.
                var appliedText = ReadRangeTextSafe(unit.Range);
                LogSelectionTraceUnit(unit, "Pass3.AppliedText", appliedText);
            }

            LogDebug("Pass 3 completion per unit: line " + unit.LineNumber + " (" + unit.DebugPath + ")");
        }

        /// <summary>
        /// Takes the plain text of the reply, ignores any style spans, strips semantic tokens, and
        /// passes the result to the unit's callback. An HTML parse failure is counted, but the
        /// stripped text is still applied.
        /// </summary>
        private void ApplyPass3PlainUnit(Translate2Unit unit, string finalTranslated, Translate2Diagnostics diagnostics)
        {
            if (unit == null || unit.ApplyPlainTextAction == null)
            {
                return;
            }

            if (!TryParseHtmlFragment(finalTranslated, out var plainWithTokens, out _))
            {
                diagnostics.Pass3HtmlParseFallbacks++;
            }

            if (plainWithTokens == null)
            {
                plainWithTokens = string.Empty;
            }

            var visibleText = StripSemanticTokensLoose(plainWithTokens);
            unit.ApplyPlainTextAction(visibleText);

            // A difference here means semantic tokens were removed, so their formatting is lost
            // for this unit.
            if (!string.Equals(visibleText, plainWithTokens, StringComparison.Ordinal))
            {
                LogDebug(
                    "Pass 3 line " + unit.LineNumber +
                    ": semantic formatting downgraded to plain text for non-TextRange unit (" + unit.DebugPath + ").");
            }

            LogDebug("Pass 3 completion per unit: line " + unit.LineNumber + " (" + unit.DebugPath + ", plain-text unit)");
        }

        /// <summary>
        /// Returns the trimmed target language from settings, or "Korean" when the setting is null,
        /// empty or whitespace.
        /// </summary>
        private static string ResolveTargetLanguageForPass1()
        {
            var target = OpenAISettingsStorage.GetTargetLanguage();
            if (!string.IsNullOrWhiteSpace(target))
            {
                return target.Trim();
            }

            return "Korean";
        }

        /// <summary>
        /// A null progress sink is allowed, so callers can report without checking it first.
        /// </summary>
        private static void Report(IProgress<Translate2Progress> progress, int completed, int total, string message)
        {
            if (progress == null)
            {
                return;
            }

            progress.Report(new Translate2Progress
            {
                CompletedSteps = completed,
                TotalSteps = total,
                Message = message
            });
        }

        /// <summary>
        /// Converts a COM property value that arrives as object. Any conversion failure yields 0,
        /// which callers treat as "nothing there".
        /// </summary>
        private static int SafeToInt(object value)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A conversion failure yields false.
        /// </summary>
        private static bool SafeToBool(object value)
        {
            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Tries invariant-culture conversion first, then the current culture, and finally falls
        /// back to 0.
        /// </summary>
        private static double SafeToDouble(object value)
        {
            try
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                try
                {
                    return Convert.ToDouble(value);
                }
                catch
                {
                    return 0d;
                }
            }
        }

        /// <summary>
        /// Turns CR, LF, vertical tab and tab into spaces, trims, and collapses runs of spaces. For
        /// example, "a\t\tb\r\n" becomes "a  b  ", then "a  b" after trimming, then "a b". Null or
        /// whitespace-only input returns empty, which callers treat as "no unit".
        /// </summary>
        private static string NormalizePlainText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var normalized = text
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\v", " ")
                .Replace("\t", " ")
                .Trim();

            // A single Replace only halves a run, for example four spaces become two. The loop
            // repeats until just one space is left.
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized;
        }

        /// <summary>
        /// Tracing runs only when it is enabled and the unit uses inline selection-break tokens.
        /// </summary>
        private bool ShouldTraceSelectionUnit(Translate2Unit unit)
        {
            return _selectionTraceEnabled && unit != null && unit.UsesInlineSelectionBreakTokens;
        }

        private void LogSelectionTraceUnit(Translate2Unit unit, string stage, string content)
        {
            if (!ShouldTraceSelectionUnit(unit))
            {
                return;
            }

            var unitHeader =
                "Line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
                "\r\nDebugPath=" + (unit.DebugPath ?? string.Empty);

            LogSelectionTrace(stage, unitHeader + "\r\n" + (content ?? string.Empty));
        }

        /// <summary>
        /// Caps the content at 20000 characters for the registry and at 1200 for the popup. A blank
        /// stage name becomes "Power Translate". The popup is modal, so the pass pauses until the
        /// user dismisses it.
        /// </summary>
        private void LogSelectionTrace(string stage, string content)
        {
            if (!_selectionTraceEnabled)
            {
                return;
            }

            var normalizedStage = string.IsNullOrWhiteSpace(stage)
                ? "Power Translate"
                : stage.Trim();
            var body = TruncateForTrace(content, 20000);

            WriteTranslate2TraceLog(normalizedStage, body);

            if (_selectionTracePopupEnabled)
            {
                var preview = TruncateForTrace(body, 1200);
                MessageBox.Show(
                    "Power Translate selection trace (" + normalizedStage + ").\r\n\r\n" + preview,
                    "Power Translate Trace",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Writes only when the trace key already exists, because OpenSubKey does not create it.
        /// The Last* values are overwritten each time, while History is appended to and kept to the
        /// newest characters. Any failure is logged and never propagates to the pass.
        /// </summary>
        private void WriteTranslate2TraceLog(string stage, string content)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Translate2TraceRegistryPath, writable: true))
                {
                    if (key == null)
                    {
                        return;
                    }

                    var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    key.SetValue("LastStage", stage ?? string.Empty, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("LastTimestamp", now, Microsoft.Win32.RegistryValueKind.String);
                    key.SetValue("LastContent", content ?? string.Empty, Microsoft.Win32.RegistryValueKind.String);

                    var previousHistory = Convert.ToString(key.GetValue("History", string.Empty)) ?? string.Empty;
                    var entry = "==== " + now + " " + (stage ?? string.Empty) + " ====\r\n" + (content ?? string.Empty) + "\r\n\r\n";
                    var combined = previousHistory + entry;

                    if (combined.Length > _selectionTraceMaxHistoryChars)
                    {
                        // Keeps the tail of the history. For example, a limit of 100 and a
                        // combined length of 130 drops the first 30 characters, which can cut an
                        // entry mid-way.
                        combined = combined.Substring(combined.Length - _selectionTraceMaxHistoryChars);
                    }

                    key.SetValue("History", combined, Microsoft.Win32.RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                LogDebug("Selection trace registry write skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// Appends a marker after cutting, so the result can be longer than maxLength by the
        /// marker's length. For example, "abcdef" with a limit of 3 gives "abc...(truncated)". Null
        /// input returns empty, and a non-positive limit leaves the value unchanged.
        /// </summary>
        private static string TruncateForTrace(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || maxLength <= 0 || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, maxLength) + "...(truncated)";
        }

        /// <summary>
        /// Builds a one-line description of the range text and of at most 12 runs with their
        /// formatting. If something fails part-way, the error message is appended after whatever
        /// was already written.
        /// </summary>
        private string CaptureRangeRunSnapshot(Microsoft.Office.Core.TextRange2 range)
        {
            if (range == null)
            {
                return "(range:null)";
            }

            var sb = new StringBuilder();

            try
            {
                var rangeText = ReadRangeTextSafe(range);
                sb.Append("RangeLength=")
                  .Append((rangeText ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture))
                  .Append(";RangeText=")
                  .Append(TruncateForTrace(rangeText, 600));

                var runs = GetRuns(range);
                sb.Append(";RunCount=")
                  .Append(runs.Count.ToString(CultureInfo.InvariantCulture));

                const int maxRuns = 12;
                for (var i = 0; i < runs.Count && i < maxRuns; i++)
                {
                    var runRange = runs[i];
                    var runText = ReadRangeTextSafe(runRange);
                    var style = GetRunFormatting(runRange);

                    sb.Append(" | Run[")
                      .Append(i + 1)
                      .Append("]:")
                      .Append("len=")
                      .Append((runText ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture))
                      .Append(",text=")
                      .Append(TruncateForTrace(runText, 120))
                      .Append(",style=")
                      .Append(FormatRunStyleForTrace(style));
                }
            }
            catch (Exception ex)
            {
                sb.Append("snapshot-failed:").Append(ex.Message);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Shows each formatting flag as 1 or 0, followed by the raw span style string.
        /// </summary>
        private static string FormatRunStyleForTrace(RunFormattingInfo fmt)
        {
            if (fmt == null)
            {
                return "(null)";
            }

            return
                "b=" + (fmt.Bold ? "1" : "0") +
                ",i=" + (fmt.Italic ? "1" : "0") +
                ",u=" + (fmt.Underline ? "1" : "0") +
                ",s=" + (fmt.Strike ? "1" : "0") +
                ",ds=" + (fmt.DoubleStrike ? "1" : "0") +
                ",spanStyle=" + (fmt.SpanStyle ?? string.Empty);
        }

        /// <summary>
        /// Lists at most 30 spans, separated by "|". A missing optional value shows as "-". Null
        /// entries are skipped but still count toward the 30, and the total is added when the list
        /// is longer than that.
        /// </summary>
        private static string SummarizeStyleSpans(IList<StyleSpan> spans)
        {
            if (spans == null || spans.Count == 0)
            {
                return "(none)";
            }

            var sb = new StringBuilder();
            const int maxSpans = 30;
            for (var i = 0; i < spans.Count && i < maxSpans; i++)
            {
                var span = spans[i];
                if (span == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append("|");
                }

                sb.Append(span.StartIndex)
                  .Append(",")
                  .Append(span.Length)
                  .Append(",b=").Append(span.Bold ? "1" : "0")
                  .Append(",i=").Append(span.Italic ? "1" : "0")
                  .Append(",u=").Append(span.Underline ? "1" : "0")
                  .Append(",s=").Append(span.Strike ? "1" : "0")
                  .Append(",ds=").Append(span.DoubleStrike ? "1" : "0")
                  .Append(",fs=").Append(span.FontSizePt.HasValue ? span.FontSizePt.Value.ToString("0.##", CultureInfo.InvariantCulture) : "-")
                  .Append(",fc=").Append(span.FontColorOle.HasValue ? span.FontColorOle.Value.ToString(CultureInfo.InvariantCulture) : "-")
                  .Append(",bg=").Append(span.BackgroundColorOle.HasValue ? span.BackgroundColorOle.Value.ToString(CultureInfo.InvariantCulture) : "-");
            }

            if (spans.Count > maxSpans)
            {
                sb.Append("|... total=").Append(spans.Count.ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Uses the same layout as the style summary: kind, start, length and a URL cut to 120
        /// characters, with at most 30 entries.
        /// </summary>
        private static string SummarizeSemanticSpans(IList<SemanticSpan> spans)
        {
            if (spans == null || spans.Count == 0)
            {
                return "(none)";
            }

            var sb = new StringBuilder();
            const int maxSpans = 30;
            for (var i = 0; i < spans.Count && i < maxSpans; i++)
            {
                var span = spans[i];
                if (span == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append("|");
                }

                sb.Append(span.Kind.ToString())
                  .Append(",")
                  .Append(span.StartIndex.ToString(CultureInfo.InvariantCulture))
                  .Append(",")
                  .Append(span.Length.ToString(CultureInfo.InvariantCulture))
                  .Append(",")
                  .Append(TruncateForTrace(span.Url ?? string.Empty, 120));
            }

            if (spans.Count > maxSpans)
            {
                sb.Append("|... total=").Append(spans.Count.ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Lists at most 50 ranges as "start,length".
        /// </summary>
        private static string SummarizeDeletionRanges(IList<TextDeletionRange> ranges)
        {
            if (ranges == null || ranges.Count == 0)
            {
                return "(none)";
            }

            var sb = new StringBuilder();
            const int maxRanges = 50;
            for (var i = 0; i < ranges.Count && i < maxRanges; i++)
            {
                var range = ranges[i];
                if (range == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.Append("|");
                }

                sb.Append(range.StartIndex.ToString(CultureInfo.InvariantCulture))
                  .Append(",")
                  .Append(range.Length.ToString(CultureInfo.InvariantCulture));
            }

            if (ranges.Count > maxRanges)
            {
                sb.Append("|... total=").Append(ranges.Count.ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        private static void LogDebug(string message)
        {
            Trace.WriteLine("[Translate2] " + (message ?? string.Empty));
        }

        /// <summary>
        /// Average latency is the total divided by the sample count, or 0 with no samples. For
        /// example, 900 ms over 3 samples logs 300.
        /// </summary>
        private static void LogDiagnostics(Translate2Diagnostics diagnostics)
        {
            var averageLatencyMs = diagnostics.Pass2LatencySamples > 0
                ? diagnostics.Pass2TotalLatencyMs / (double)diagnostics.Pass2LatencySamples
                : 0d;

            LogDebug("Pass 1: how many units sent=" + diagnostics.Pass1UnitsSent +
                ", how many lines returned=" + diagnostics.Pass1LinesReturned);

            LogDebug("Pass 2 gate: units with Runs().Count > 1=" + diagnostics.UnitsWithRunsGt1 +
                ", runs>1 but uniform=" + diagnostics.UnitsWithRunsGt1ButUniform);

            LogDebug("Pass 2: eligible (inline formatting variation)=" + diagnostics.Pass2Eligible +
                ", skipped=" + diagnostics.Pass2Skipped +
                ", executed=" + diagnostics.Pass2Executed);

            LogDebug("Pass 2: client verification pass/fail=" + diagnostics.Pass2VerificationPasses +
                "/" + diagnostics.Pass2VerificationFails +
                ", request failures=" + diagnostics.Pass2Failures);

            LogDebug("Pass 2: average latency ms=" + averageLatencyMs.ToString("0.##", CultureInfo.InvariantCulture));

            LogDebug("Pass 3: completion count=" + diagnostics.Pass3Completed +
                ", html parse fallbacks=" + diagnostics.Pass3HtmlParseFallbacks +
                ", semantic parse fallbacks=" + diagnostics.SemanticPlanParseFallbacks);

            LogDebug("Pass 3: post-cleanup count=" + diagnostics.Pass3PostCleanupCount +
                ", residual markup/token count=" + diagnostics.Pass3ResidualMarkupCount);

            LogDebug("Pass 3: downgraded/skipped formatting attributes doubleStrike=" + diagnostics.DowngradedDoubleStrikeCount +
                ", background=" + diagnostics.SkippedBackgroundFormattingCount);

            LogDebug("Pass 3: style failures spans=" + diagnostics.StyleSpanApplyFailures +
                ", properties=" + diagnostics.StylePropertySetFailures +
                ", semantic=" + diagnostics.SemanticApplyFailures);
        }

        /// <summary>
        /// Returns true, with the text unchanged, when the input does not look like HTML. Otherwise
        /// it runs the streaming parser. An unbalanced result or an exception gives stripped text,
        /// empty styles and false. On success, adjacent style spans are merged.
        /// </summary>
        private bool TryParseHtmlFragment(string html, out string plainText, out HtmlParseResult result)
        {
            plainText = string.Empty;
            result = new HtmlParseResult();

            var input = html ?? string.Empty;
            if (!LooksLikeHtml(input))
            {
                plainText = input;
                return true;
            }

            try
            {
                if (!TryParseHtmlFragmentStreaming(input, out var parsedText, out var spans))
                {
                    LogDebug("Pass 3 parse failure (bad HTML): unbalanced/unsupported tags (stripping HTML tags and proceeding with semantic tokens only)");
                    plainText = StripHtmlTagsAndDecode(input);
                    result = new HtmlParseResult();
                    return false;
                }

                plainText = parsedText;
                result.StyleSpans = MergeAdjacentStyleSpans(spans);
                return true;
            }
            catch (Exception ex)
            {
                LogDebug("Pass 3 parse failure (bad HTML): " + ex.Message +
                    " (stripping HTML tags and proceeding with semantic tokens only)");
                plainText = StripHtmlTagsAndDecode(input);
                result = new HtmlParseResult();
                return false;
            }
        }

        /// <summary>
        /// Scans for each '&lt;' and the next '&gt;', decodes the text in between and records it
        /// under the current style, and passes each tag to TryConsumeAllowedHtmlTag. Text between a
        /// '&lt;' and the next '&gt;' is always treated as a tag, so it never reaches the output,
        /// even when the tag is rejected. The plain text is built in full even when the method
        /// returns false.
        /// </summary>
        private bool TryParseHtmlFragmentStreaming(string input, out string plainText, out List<StyleSpan> spans)
        {
            plainText = string.Empty;
            spans = new List<StyleSpan>();

            if (string.IsNullOrEmpty(input))
            {
                return true;
            }

            var output = new StringBuilder();
            var openTags = new Stack<string>();
            var openStyles = new Stack<StyleState>();
            var currentStyle = new StyleState();
            var isBalanced = true;

            var cursor = 0;
            while (cursor < input.Length)
            {
                var lt = input.IndexOf('<', cursor);
                if (lt < 0)
                {
                    AppendDecodedTextSegment(input.Substring(cursor), currentStyle, output, spans);
                    break;
                }

                if (lt > cursor)
                {
                    AppendDecodedTextSegment(input.Substring(cursor, lt - cursor), currentStyle, output, spans);
                }

                var gt = input.IndexOf('>', lt + 1);
                // A '<' with no closing '>' is kept as literal decoded text, and the result is
                // marked unbalanced.
                if (gt < 0)
                {
                    isBalanced = false;
                    AppendDecodedTextSegment(input.Substring(lt), currentStyle, output, spans);
                    break;
                }

                var tagContent = input.Substring(lt + 1, gt - lt - 1);
                if (!TryConsumeAllowedHtmlTag(tagContent, ref currentStyle, openTags, openStyles))
                {
                    // Never stop decoding on disallowed/malformed tags.
                    // Continue preserving semantic tokens and text so Pass 3 can still recover.
                    isBalanced = false;
                }

                cursor = gt + 1;
            }

            // Tags still open at the end make the result unbalanced. TryParseHtmlFragment then
            // discards the spans.
            if (openTags.Count > 0 || openStyles.Count > 0)
            {
                isBalanced = false;
            }

            plainText = output.ToString();
            return isBalanced;
        }

        /// <summary>
        /// For an opening tag, the current style is saved and a copy with the tag's flag set
        /// becomes current. For a closing tag, entries are popped until the matching name,
        /// restoring the style saved when that tag opened. For example,
        /// "&lt;b&gt;&lt;i&gt;x&lt;/b&gt;" closes both. The tag name is only the leading letters,
        /// so "&lt;b/&gt;" counts as an opening b.
        /// </summary>
        private bool TryConsumeAllowedHtmlTag(
            string tagContent,
            ref StyleState currentStyle,
            Stack<string> openTagNames,
            Stack<StyleState> openStyles)
        {
            if (tagContent == null)
            {
                return false;
            }

            var trimmed = tagContent.Trim();
            if (trimmed.Length == 0)
            {
                return false;
            }

            var isClosing = trimmed[0] == '/';
            if (isClosing)
            {
                trimmed = trimmed.Substring(1).TrimStart();
            }

            var nameEnd = 0;
            while (nameEnd < trimmed.Length && char.IsLetter(trimmed[nameEnd]))
            {
                nameEnd++;
            }

            var name = (nameEnd > 0 ? trimmed.Substring(0, nameEnd) : string.Empty).Trim();
            if (!IsAllowedHtmlTagName(name))
            {
                return false;
            }

            if (isClosing)
            {
                // A closing tag with nothing open is rejected and leaves the style unchanged.
                if (openTagNames.Count == 0 || openStyles.Count == 0)
                {
                    return false;
                }

                var closed = false;
                while (openTagNames.Count > 0 && openStyles.Count > 0)
                {
                    var openName = openTagNames.Pop();
                    currentStyle = openStyles.Pop();

                    if (openName.Equals(name, StringComparison.OrdinalIgnoreCase))
                    {
                        closed = true;
                        break;
                    }
                }

                // If no matching name is found, both stacks are emptied and the outermost saved
                // style stays current, yet the tag is still reported as rejected.
                return closed;
            }

            // A clone is saved so that later changes to the current style cannot alter the state a
            // closing tag restores.
            openStyles.Push(currentStyle.Clone());
            openTagNames.Push(name);

            var next = currentStyle.Clone();

            if (name.Equals("b", StringComparison.OrdinalIgnoreCase))
            {
                next.Bold = true;
            }
            else if (name.Equals("i", StringComparison.OrdinalIgnoreCase))
            {
                next.Italic = true;
            }
            else if (name.Equals("u", StringComparison.OrdinalIgnoreCase))
            {
                next.Underline = true;
            }
            else if (name.Equals("s", StringComparison.OrdinalIgnoreCase))
            {
                next.Strike = true;
            }
            else if (name.Equals("ds", StringComparison.OrdinalIgnoreCase))
            {
                next.DoubleStrike = true;
            }
            else if (name.Equals("span", StringComparison.OrdinalIgnoreCase))
            {
                // The style attribute is read from the full tag text through the "v" group.
                // Without a match, an empty value is applied.
                var styleMatch = SpanStyleAttributeRegex.Match(tagContent);
                var styleValue = styleMatch.Success ? styleMatch.Groups["v"].Value : string.Empty;
                ApplySpanStyleAttribute(styleValue, next);
            }

            currentStyle = next;
            return true;
        }

        /// <summary>
        /// Tag names are compared ignoring case, so "&lt;B&gt;" and "&lt;Span&gt;" are accepted.
        /// </summary>
        private static bool IsAllowedHtmlTagName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return name.Equals("b", StringComparison.OrdinalIgnoreCase)
                || name.Equals("i", StringComparison.OrdinalIgnoreCase)
                || name.Equals("u", StringComparison.OrdinalIgnoreCase)
                || name.Equals("s", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ds", StringComparison.OrdinalIgnoreCase)
                || name.Equals("span", StringComparison.OrdinalIgnoreCase);
        }

        private void AppendDecodedTextSegment(
            string rawSegment,
            StyleState currentStyle,
            StringBuilder output,
            List<StyleSpan> spans)
        {
            // An empty segment adds no text and no span.
            if (string.IsNullOrEmpty(rawSegment))
            {
                return;
            }

            // Entities are decoded before the span is recorded, so StartIndex and Length count
            // decoded characters. For example, "a&amp;b" adds 3 characters, not 7.
            var decoded = WebUtility.HtmlDecode(rawSegment) ?? string.Empty;
            if (decoded.Length == 0)
            {
                return;
            }

            // The span starts at the output length before the append, which makes it an offset
            // into the decoded plain text.
            var startIndex = output.Length;
            output.Append(decoded);

            // Unstyled text records no span, so the span list can have gaps. Consecutive segments
            // with the same style produce separate spans, which MergeAdjacentStyleSpans later
            // joins.
            if (currentStyle != null && currentStyle.HasAnyStyle)
            {
                spans.Add(new StyleSpan
                {
                    StartIndex = startIndex,
                    Length = decoded.Length,
                    Bold = currentStyle.Bold,
                    Italic = currentStyle.Italic,
                    Underline = currentStyle.Underline,
                    Strike = currentStyle.Strike,
                    DoubleStrike = currentStyle.DoubleStrike,
                    FontSizePt = currentStyle.FontSizePt,
                    FontColorOle = currentStyle.FontColorOle,
                    BackgroundColorOle = currentStyle.BackgroundColorOle
                });
            }
        }
    }
}
