/*
 * Reads clamped integer settings from the registry, escapes and shortens text for debug log
 * payloads, and declares the nested types that the ribbon's translate and inline-edit code passes
 * between its steps. The Translate2 types describe a per-cell unit of work (source text,
 * semantic-token text, reference HTML, translated results), line batches, pass-2 work items and
 * call results, and counters for three numbered passes. A parsed HTML or semantic-token result is
 * modelled as plain text plus index-based style spans or semantic operations. Shared static state
 * is two lock objects, a case-insensitive set of workbook keys and a file logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using CalraTor.OfficeAddins.Core;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace RentaZa
{
    public partial class Ribbon1
    {
        #region Translate2 Registry Debug Logging
        /// <summary>
        /// Returns a registry integer forced into [minValue, maxValue], for example min 1, max 100:
        /// stored 250 gives 100, stored -5 gives 1, stored "abc" gives defaultValue. A null key, a
        /// blank name, an unparsable value or any exception returns defaultValue without clamping.
        /// </summary>
        private static int Translate2ReadRegistryInt(RegistryKey key, string name, int defaultValue, int minValue, int maxValue)
        {
            if (key == null || string.IsNullOrWhiteSpace(name))
            {
                return defaultValue;
            }

            try
            {
                // When the name is absent, GetValue hands back the boxed defaultValue, which is an
                // int and so still passes through the clamp below.
                object raw = key.GetValue(name, defaultValue);
                int parsed;
                // DWORD values arrive as int; anything else, such as a REG_SZ string, is converted
                // with the invariant culture and parsed as an integer.
                if (raw is int)
                {
                    parsed = (int)raw;
                }
                else if (!int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                {
                    return defaultValue;
                }

                if (parsed < minValue)
                {
                    return minValue;
                }
                if (parsed > maxValue)
                {
                    return maxValue;
                }
                return parsed;
            }
            catch
            {
                // Exceptions from the registry read, such as access errors, are swallowed so
                // logging settings can never break the caller.
                return defaultValue;
            }
        }

        /// <summary>
        /// Escapes CR and LF as literal backslash sequences so a payload stays on one log line,
        /// then cuts it to the configured payload limit.
        /// </summary>
        private static string Translate2TruncateForPayload(string text)
        {
            string normalized = (text ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n");
            bool enabled;
            bool verbose;
            int maxHistoryChars;
            int maxPayloadChars;
            // Reads the logging configuration on every call; only the payload limit is used here,
            // the other outputs are ignored.
            Translate2TryReadRegistryLoggingConfig(out enabled, out verbose, out maxHistoryChars, out maxPayloadChars);
            // A non-positive configured limit falls back to the built-in default.
            int limit = maxPayloadChars > 0 ? maxPayloadChars : Translate2RegistryDebugDefaultMaxPayloadChars;
            // Length is measured after escaping, so each line break counts as two characters.
            if (normalized.Length <= limit)
            {
                return normalized;
            }
            // Output can exceed the limit by the length of the truncation marker; with a limit of
            // 10, a 15-character text yields its first 10 characters followed by the marker.
            return normalized.Substring(0, limit) + "...<truncated>";
        }
        #endregion

        /// <summary>
        /// Target cell and selected text for an inline edit, together with a placeholder string and
        /// the cell text carrying that placeholder.
        /// </summary>
        private sealed class InlineEditSelection
        {
            internal Excel.Range TargetCell { get; set; }
            internal string SelectedText { get; set; }
            internal string Placeholder { get; set; }
            internal string TextWithPlaceholder { get; set; }
        }

        /// <summary>
        /// Native window handle of an edit control with its text and the selection given as start
        /// offset and length.
        /// </summary>
        private sealed class EditControlSelection
        {
            internal IntPtr Hwnd { get; set; }
            internal string Text { get; set; }
            internal int SelectionStart { get; set; }
            internal int SelectionLength { get; set; }
        }

        private sealed class ApplyReport
        {
            internal int AppliedCount { get; set; }
            internal int FailedCount { get; set; }
            /// <summary>
            /// Get-only and created with the object, so callers can add messages without a null
            /// check.
            /// </summary>
            internal List<string> FailedMessages { get; } = new List<string>();
        }

        /// <summary>
        /// Immutable pairing of a BatchResult with an integer index; both are set only in the
        /// constructor.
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
        /// Point sizes in ascending order, including the half size 10.5.
        /// </summary>
        private static readonly double[] StandardFontSizes =
        {
            4, 5, 6, 7, 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96
        };

        private static readonly bool Translate2ShowDeveloperScopeOptions = false;
        private static readonly object Translate2RegistryDebugSync = new object();
        private static readonly object Translate2TargetLanguagePromptSync = new object();
        /// <summary>
        /// Uses a case-insensitive comparer, so keys that differ only in letter case count as the
        /// same entry.
        /// </summary>
        private static readonly HashSet<string> Translate2TargetLanguagePromptedWorkbooks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly ComFileLogger Translate2UiLogger = new ComFileLogger("XLSX");

        private enum TranslateScope
        {
            Selection,
            Sheet,
            Document
        }

        private enum GlobalFontScaleScope
        {
            Sheet,
            Document
        }

        private enum Translate2PromptChoice
        {
            CellOrSelectedText,
            Cell,
            Sheet,
            Document,
            SelectedTextInsideCell
        }

        private enum Translate2SemanticCharType
        {
            None,
            Superscript,
            Subscript
        }

        /// <summary>
        /// Per-target translation state: a worksheet cell or an Office text range, an optional
        /// delegate for writing plain text back, the source in visible and semantic-token forms,
        /// reference HTML, and the locked and final translations.
        /// </summary>
        private sealed class Translate2CellUnit
        {
            internal int LineNumber { get; set; }
            internal Excel.Range Cell { get; set; }
            internal Office.TextRange2 ObjectTextRange { get; set; }
            internal Action<string> ApplyPlainTextAction { get; set; }
            internal string DebugTarget { get; set; }
            internal string SourceVisibleText { get; set; }
            internal string SourceTextWithSemanticTokens { get; set; }
            internal bool HasInlineFormattingVariation { get; set; }
            internal string SourceReferenceHtml { get; set; }
            internal string LockedTranslatedText { get; set; }
            internal string FinalTranslated { get; set; }
        }

        /// <summary>
        /// The constructor creates the list and builder, so both are never null; LineBlock is a
        /// separate string and is not updated automatically from the builder.
        /// </summary>
        private sealed class Translate2LineBatch
        {
            internal Translate2LineBatch()
            {
                LineNumbers = new List<int>();
                LineBlockBuilder = new StringBuilder();
            }

            internal List<int> LineNumbers { get; private set; }
            internal StringBuilder LineBlockBuilder { get; private set; }
            internal string LineBlock { get; set; }
        }

        private sealed class Translate2Pass2WorkItem
        {
            internal Translate2CellUnit Unit { get; set; }
            internal int UnitIndex { get; set; }
        }

        private sealed class Translate2Pass2CallResult
        {
            internal Translate2Pass2WorkItem WorkItem { get; set; }
            internal string FormattedTranslatedHtml { get; set; }
            internal long LatencyMs { get; set; }
        }

        private sealed class Translate2Diagnostics
        {
            internal int TotalUnits { get; set; }
            internal int Pass1CellsSent { get; set; }
            internal int Pass1ReturnedLines { get; set; }
            internal int Pass2EligibleMixed { get; set; }
            internal int Pass2SkippedUniform { get; set; }
            internal int Pass2Executed { get; set; }
            internal int Pass2VerifyPassed { get; set; }
            internal int Pass2VerifyFailed { get; set; }
            internal long Pass2LatencyTotalMs { get; set; }
            internal int Pass3CompletedCells { get; set; }
            internal int Pass3FormattingDowngrades { get; set; }

            /// <summary>
            /// Divides total latency by executed calls, for example 450 ms over 3 calls gives 150;
            /// with no executed calls it returns 0 instead of dividing by zero.
            /// </summary>
            internal double GetAveragePass2LatencyMs()
            {
                if (Pass2Executed <= 0)
                {
                    return 0;
                }

                return (double)Pass2LatencyTotalMs / Pass2Executed;
            }
        }

        private sealed class Translate2ProgressUpdate
        {
            /// <summary>
            /// A null status becomes an empty string; step counts are stored unchecked.
            /// </summary>
            internal Translate2ProgressUpdate(string statusText, int completedSteps, int totalSteps)
            {
                StatusText = statusText ?? string.Empty;
                CompletedSteps = completedSteps;
                TotalSteps = totalSteps;
            }

            internal string StatusText { get; private set; }
            internal int CompletedSteps { get; private set; }
            internal int TotalSteps { get; private set; }
        }

        private sealed class Translate2SourceRun
        {
            internal Translate2CharacterStyle Style { get; set; }
            internal string Text { get; set; }
        }

        private sealed class Translate2CharacterStyle
        {
            internal bool Bold { get; set; }
            internal bool Italic { get; set; }
            internal bool Underline { get; set; }
            internal bool Strike { get; set; }
            internal bool DoubleStrike { get; set; }
            internal string FontColorHex { get; set; }
            internal string BackgroundColorHex { get; set; }
            internal double? FontSizePt { get; set; }

            /// <summary>
            /// All eight properties are copied; strings are immutable and the nullable size is a
            /// value type, so editing the clone never changes the original.
            /// </summary>
            internal Translate2CharacterStyle Clone()
            {
                return new Translate2CharacterStyle
                {
                    Bold = Bold,
                    Italic = Italic,
                    Underline = Underline,
                    Strike = Strike,
                    DoubleStrike = DoubleStrike,
                    FontColorHex = FontColorHex,
                    BackgroundColorHex = BackgroundColorHex,
                    FontSizePt = FontSizePt
                };
            }
        }

        private sealed class Translate2StyleSpan
        {
            /// <summary>
            /// StartIndex and Length locate the span in the plain text it was parsed alongside.
            /// </summary>
            internal int StartIndex { get; set; }
            internal int Length { get; set; }
            internal Translate2CharacterStyle Style { get; set; }
        }

        private sealed class Translate2HtmlParseResult
        {
            internal string PlainTextWithSemanticTokens { get; set; }
            internal List<Translate2StyleSpan> StyleSpans { get; set; }
        }

        private sealed class Translate2TagFrame
        {
            internal string TagName { get; set; }
            internal Translate2CharacterStyle Style { get; set; }
        }

        private sealed class Translate2SemanticOp
        {
            internal Translate2SemanticOpKind Kind { get; set; }
            internal int StartIndex { get; set; }
            internal int Length { get; set; }
            internal string Url { get; set; }

            /// <summary>
            /// Copies kind, range and URL so an operation can be adjusted without changing the
            /// source list.
            /// </summary>
            internal Translate2SemanticOp Clone()
            {
                return new Translate2SemanticOp
                {
                    Kind = Kind,
                    StartIndex = StartIndex,
                    Length = Length,
                    Url = Url
                };
            }
        }

        private sealed class Translate2OpenLink
        {
            internal string Url { get; set; }
            internal int StartIndex { get; set; }
        }

        private sealed class Translate2SemanticParseResult
        {
            internal string VisiblePlainText { get; set; }
            internal List<Translate2SemanticOp> SemanticOps { get; set; }
            internal int[] TokenizedIndexToFinalIndex { get; set; }

            /// <summary>
            /// Produces a result with no semantic operations when parsing cannot be used: token
            /// wrappers are stripped while the visible text is kept, and every tokenized index maps
            /// to -1, meaning no final position. For example, "abc" gives the map [-1, -1, -1];
            /// null input is treated as empty.
            /// </summary>
            internal static Translate2SemanticParseResult CreateFallback(string tokenizedText)
            {
                string safe = tokenizedText ?? string.Empty;
                string stripped = Translate2StripSemanticTokenWrappersPreservingVisibleText(safe);
                // The map is sized to the tokenized input, not to the stripped text, so it can be
                // indexed by any tokenized position.
                int[] map = new int[safe.Length];
                for (int i = 0; i < map.Length; i++)
                {
                    map[i] = -1;
                }

                return new Translate2SemanticParseResult
                {
                    VisiblePlainText = stripped,
                    SemanticOps = new List<Translate2SemanticOp>(),
                    TokenizedIndexToFinalIndex = map
                };
            }
        }
    }
}
