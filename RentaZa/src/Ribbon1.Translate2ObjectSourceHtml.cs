/*
 * Turns the text of an Office TextRange2 into HTML one run at a time, so each run's character
 * style stays with its text. When the runs cannot be read or yield nothing, the escaped plain
 * fallback text is returned instead. Run text is flattened to a single line before styling, and
 * each run's raw underline value is logged next to the parsed style.
 */
using System;
using System.Text;

namespace RentaZa {
    public partial class Ribbon1 {
        /// <summary>
        /// Null and DBNull count as not mixed. A value that cannot convert to an integer is checked
        /// as text instead, so a string containing "Mixed" in any case also returns true.
        /// </summary>
        private static bool Translate2IsMsoMixed(object value) {
            if (value == null || value == DBNull.Value) {
                return false;
            }
            try {
                if (Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture) == (int)Microsoft.Office.Core.MsoTriState.msoTriStateMixed) {
                    return true;
                }
            } catch {
                // fall through to string compare
            }

            string raw = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(raw) && raw.IndexOf("Mixed", StringComparison.OrdinalIgnoreCase) >= 0) {
                return true;
            }
            return false;
        }

        private string Translate2BuildSourceReferenceHtmlForObjectText(Microsoft.Office.Core.TextRange2 textRange, string fallbackVisibleText) {
            // Escaped up front so every early exit returns the same HTML-safe fallback.
            string fallbackHtml = Translate2EscapeHtmlText(fallbackVisibleText ?? string.Empty);
            if (textRange == null) {
                return fallbackHtml;
            }

            dynamic runs = null;
            try {
                // A failure here leaves runs null, so the count becomes zero and the fallback is
                // returned.
                runs = textRange.get_Runs(-1, -1);
            } catch {
                runs = null;
            }
            dynamic runCount = Translate2ObjectToInt(runs != null ? runs.Count : 0);
            if (runCount <= 0) {
                return fallbackHtml;
            }

            StringBuilder sb = new StringBuilder(Math.Max(64, (fallbackVisibleText ?? string.Empty).Length * 2));
            // Runs are indexed from 1. A run that cannot be fetched, or is empty after
            // normalising, is skipped rather than failing the whole text.
            for (int runIndex = 1; runIndex <= runCount; runIndex++) {
                Microsoft.Office.Core.TextRange2 run = null;
                try {
                    run = textRange.get_Runs(runIndex, 1);
                } catch {
                    run = null;
                }
                if (run == null) {
                    continue;
                }
                string runText = Translate2NormalizeObjectRunText(Convert.ToString(run.Text));
                if (runText.Length == 0) {
                    continue;
                }
                Translate2CharacterStyle runStyle = Translate2ReadObjectCharacterStyle(run);
                // The raw underline value is read only for the log, to compare with the parsed
                // style. Any error leaves it null.
                object underlineRaw = null;
                try {
                    Microsoft.Office.Core.Font2 runFont = run.Font;
                    underlineRaw = runFont != null ? (object)runFont.UnderlineStyle : null;
                }
                catch {
                    underlineRaw = null;
                }
                Translate2LogVerbose(
                    "Pass2.SourceRun.Object",
                    "runIndex=" + runIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", textLen=" + runText.Length.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", underlineRaw=" + Translate2SafeValueForLog(underlineRaw) +
                    ", underlineParsed=" + runStyle.Underline.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ", runText=" + Translate2TruncateForPayload(runText)
                );
                Translate2AppendRunAsStrictHtml(sb, new Translate2SourceRun { Style = runStyle, Text = runText });
            }

            // Reached when nothing was appended, for example because every run was skipped.
            if (sb.Length == 0) {
                return fallbackHtml;
            }
            return sb.ToString();
        }

        private static string Translate2NormalizeObjectRunText(string text) {
            if (string.IsNullOrEmpty(text)) {
                return string.Empty;
            }
            // Each control character becomes exactly one space, so the length is kept: "a\r\nb"
            // becomes "a  b".
            return text
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\u000B", " ")
                .Replace("\t", " ");
        }
    }
}
