/*
 * Provides the formatting, markup and source-text helpers for this part of the pipeline. The first
 * group sets Office text properties through late binding. On failure it never throws; it adds to
 * the StylePropertySetFailures diagnostic and logs the unit's line instead. The second group
 * detects and removes markup in text. After a unit is written, residual semantic tokens are
 * stripped from its range and any markup left over is counted. BuildSourceArtifacts reads a
 * range's runs through GetRuns and builds three parallel strings: visible text, semantic-tokenized
 * text and reference HTML.
 */
using Microsoft.Office.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        /// <summary>
        /// Sets a property by name through reflection (InvokeMember with SetProperty), so it works
        /// on any object, including COM objects, without a typed interface. A null target returns
        /// false without counting a failure. Any exception is counted, logged with the caller's
        /// label, and reported as false.
        /// </summary>
        private bool TrySetDynamicProperty(object target, string propertyName, object value, string label, Translate2Diagnostics diagnostics, Translate2Unit unit)
        {
            if (target == null)
            {
                return false;
            }

            try
            {
                target.GetType().InvokeMember(propertyName, BindingFlags.SetProperty, null, target, new[] { value });
                return true;
            }
            catch (Exception ex)
            {
                diagnostics.StylePropertySetFailures++;
                LogDebug("Pass 3 line " + unit.LineNumber + ": " + label + " skipped (" + propertyName + ") - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Writes the colour to font.Fill.ForeColor.RGB; a failure anywhere along that chain is
        /// counted and logged. Unlike its neighbours it gives the caller no success flag.
        /// </summary>
        private void TryApplyFontColor(dynamic font, int oleColor, Translate2Diagnostics diagnostics, Translate2Unit unit)
        {
            try
            {
                dynamic fill = font.Fill;
                dynamic foreColor = fill.ForeColor;
                foreColor.RGB = oleColor;
            }
            catch (Exception ex)
            {
                diagnostics.StylePropertySetFailures++;
                LogDebug("Pass 3 line " + unit.LineNumber + ": font color skipped - " + ex.Message);
            }
        }

        /// <summary>
        /// A null Highlight object is treated as "not supported" and returns false without counting
        /// a failure. Only exceptions add to StylePropertySetFailures.
        /// </summary>
        private bool TryApplyFontBackgroundColor(dynamic font, int oleColor, Translate2Diagnostics diagnostics, Translate2Unit unit)
        {
            try
            {
                dynamic highlight = font.Highlight;
                if (highlight == null)
                {
                    return false;
                }

                highlight.RGB = oleColor;
                return true;
            }
            catch (Exception ex)
            {
                diagnostics.StylePropertySetFailures++;
                LogDebug("Pass 3 line " + unit.LineNumber + ": background color skipped - " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Compares the first '&gt;' with the first '&lt;'. "a&lt;b&gt;" gives 4 &gt; 1, so true.
        /// "1 &gt; 0 &lt; 2" gives 2 &lt; 6, so false.
        /// </summary>
        private static bool LooksLikeHtml(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return value.IndexOf('<') >= 0 && value.IndexOf('>') > value.IndexOf('<');
        }

        private static string StripHtmlTagsAndDecode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // Tags are removed before decoding, so an entity such as "&lt;b&gt;" ends up as the
            // literal text "<b>" instead of being stripped.
            return WebUtility.HtmlDecode(HtmlTagRegex.Replace(value, string.Empty));
        }

        /// <summary>
        /// Only semantic tokens are actually removed here. Known HTML is detected but left in
        /// place, so text containing only HTML skips the write and goes straight to the final
        /// check. There it is counted as residual markup.
        /// </summary>
        private void EnsureFinalUnitTextHasNoMarkup(Translate2Unit unit, Translate2Diagnostics diagnostics)
        {
            if (unit == null || unit.Range == null)
            {
                return;
            }

            string currentText;
            try
            {
                // An unreadable range is treated as empty, which ends the method without touching
                // diagnostics.
                currentText = ReadRangeTextSafe(unit.Range);
            }
            catch
            {
                currentText = string.Empty;
            }

            if (string.IsNullOrEmpty(currentText))
            {
                return;
            }

            bool containsKnownHtml = ContainsKnownHtmlMarkup(currentText);
            bool containsTokens = ContainsResidualSemanticTokens(currentText);
            if (!containsKnownHtml && !containsTokens)
            {
                return;
            }

            string cleaned = currentText;
            if (containsTokens)
            {
                cleaned = StripSemanticTokensLoose(cleaned);
            }

            // Writes back only when stripping changed the text. This avoids an Office write, and a
            // post-cleanup count, for text that was already clean.
            if (!string.Equals(cleaned, currentText, StringComparison.Ordinal))
            {
                try
                {
                    unit.Range.Text = cleaned;
                    diagnostics.Pass3PostCleanupCount++;
                    LogDebug("Pass 3 line " + unit.LineNumber + ": post-cleanup applied to remove residual markup/tokens.");
                }
                catch (Exception ex)
                {
                    // A failed write counts as residual markup and returns early, since re-reading
                    // the range would only report the same text again.
                    diagnostics.Pass3ResidualMarkupCount++;
                    LogDebug("Pass 3 line " + unit.LineNumber + ": post-cleanup failed - " + ex.Message);
                    return;
                }
            }

            // Re-reads from the range rather than checking cleaned, so the check reflects what
            // Office actually stored.
            string finalText = ReadRangeTextSafe(unit.Range);
            if (ContainsKnownHtmlMarkup(finalText) || ContainsResidualSemanticTokens(finalText))
            {
                diagnostics.Pass3ResidualMarkupCount++;
                LogDebug("Pass 3 line " + unit.LineNumber + ": residual markup/tokens still present after cleanup (HTML-like text is logged only, not auto-stripped).");
            }
        }

        private static bool ContainsKnownHtmlMarkup(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return AllowedHtmlTagRegex.IsMatch(value);
        }

        private static bool ContainsResidualSemanticTokens(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            return SemanticTokenResidualRegex.IsMatch(value);
        }

        /// <summary>
        /// Accepts only "#RRGGBB" after trimming; shorthand like "#F00" or a missing '#' returns
        /// false with ole left at 0.
        /// </summary>
        private static bool TryParseHexColorToOle(string colorHex, out int ole)
        {
            ole = 0;
            if (string.IsNullOrWhiteSpace(colorHex))
            {
                return false;
            }

            string hex = colorHex.Trim();
            if (!hex.StartsWith("#", StringComparison.Ordinal) || hex.Length != 7)
            {
                return false;
            }

            int r;
            int g;
            int b;
            if (!int.TryParse(hex.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r) ||
                !int.TryParse(hex.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g) ||
                !int.TryParse(hex.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
            {
                return false;
            }

            // OLE colours store red in the low byte. For "#FF8000", r=255, g=128, b=0 gives 0 +
            // 128*256 + 255 = 33023 (0x0080FF).
            ole = ColorTranslator.ToOle(Color.FromArgb(r, g, b));
            return true;
        }

        private SourceArtifacts BuildSourceArtifacts(TextRange2 range)
        {
            List<TextRange2> runs = GetRuns(range);
            // With no readable runs, the whole range is treated as one unformatted run. The
            // tokenized text then equals the visible text, and the HTML is just the escaped text.
            if (runs.Count == 0)
            {
                string visibleOnly = SanitizeVisibleText(ReadRangeTextSafe(range));
                // Whitespace-only text yields no artifacts on this path. The run path below keeps
                // whitespace-only text, because it only rejects a length of zero.
                if (string.IsNullOrWhiteSpace(visibleOnly))
                {
                    return null;
                }

                return new SourceArtifacts
                {
                    SourceVisibleText = visibleOnly,
                    SourceTokenizedText = visibleOnly,
                    SourceReferenceHtml = EscapeHtml(visibleOnly),
                    RunCount = 1,
                    HasInlineFormattingVariation = false
                };
            }

            StringBuilder visible = new StringBuilder();
            StringBuilder tokenized = new StringBuilder();
            StringBuilder html = new StringBuilder();
            RunFormattingInfo firstFormatting = null;
            bool hasVariation = false;

            foreach (TextRange2 run in runs)
            {
                string chunk = SanitizeVisibleText(ReadRangeTextSafe(run));
                // Runs that sanitize to nothing are skipped entirely. They add no text and never
                // become the reference formatting for the variation check.
                if (chunk.Length == 0)
                {
                    continue;
                }

                RunFormattingInfo current = GetRunFormatting(run);
                if (firstFormatting == null)
                {
                    firstFormatting = current;
                }
                else if (!RunFormattingEquals(firstFormatting, current))
                {
                    hasVariation = true;
                }

                visible.Append(chunk);
                tokenized.Append(BuildSemanticTokenizedRunText(run, chunk));
                html.Append(BuildSourceHtmlRunFragment(current, chunk));
            }

            if (visible.Length == 0)
            {
                return null;
            }

            return new SourceArtifacts
            {
                SourceVisibleText = visible.ToString(),
                SourceTokenizedText = tokenized.ToString(),
                SourceReferenceHtml = html.Length == 0 ? EscapeHtml(visible.ToString()) : html.ToString(),
                RunCount = Math.Max(1, runs.Count),
                HasInlineFormattingVariation = hasVariation
            };
        }

        private List<TextRange2> GetRuns(TextRange2 range)
        {
            List<TextRange2> result = new List<TextRange2>();
            if (range == null)
            {
                return result;
            }

            try
            {
                // Runs(-1, -1) returns the whole run collection and is used only to read its
                // Count. Each run is then fetched individually by its 1-based index.
                TextRange2 runsRange = range.get_Runs(-1, -1);
                int count = SafeToInt(runsRange == null ? 0 : runsRange.Count);
                for (int i = 1; i <= count; i++)
                {
                    try
                    {
                        TextRange2 run = range.get_Runs(i, 1);
                        if (run != null)
                        {
                            result.Add(run);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        private string BuildSemanticTokenizedRunText(TextRange2 run, string visibleText)
        {
            string output = visibleText ?? string.Empty;
            if (output.Length == 0)
            {
                return string.Empty;
            }

            bool sup;
            bool sub;
            TryGetRunScriptFlags(run, out sup, out sub);
            // Superscript takes precedence, so a run flagged both superscript and subscript gets
            // only the superscript token.
            if (sup)
            {
                output = SemanticTokenSupStart + EscapeSemanticTokenPayload(output) + "]]";
            }
            else if (sub)
            {
                output = SemanticTokenSubStart + EscapeSemanticTokenPayload(output) + "]]";
            }

            string href;
            // The link wraps outside any script token. For a linked superscript "2" the result is
            // SemanticTokenLinkStart + href + "]]" + SemanticTokenSupStart + "2" + "]]" +
            // SemanticTokenLinkEnd. Plain text with no formatting is returned unescaped.
            if (TryGetRunHyperlinkUrl(run, out href))
            {
                output = SemanticTokenLinkStart + EscapeSemanticTokenPayload(href ?? string.Empty) + "]]" +
                         output +
                         SemanticTokenLinkEnd;
            }

            return output;
        }

        private string BuildSourceHtmlRunFragment(RunFormattingInfo fmt, string visibleText)
        {
            if (string.IsNullOrEmpty(visibleText))
            {
                return string.Empty;
            }

            string fragment = EscapeHtml(visibleText);
            // A null formatting record is replaced with a freshly constructed RunFormattingInfo,
            // so the output depends on that type's default values.
            if (fmt == null)
            {
                fmt = new RunFormattingInfo();
            }

            // Each check wraps the previous result, so the span ends up innermost and bold
            // outermost. For example, bold italic text "x" with a style becomes <b><i><span
            // style="...">x</span></i></b>.
            if (!string.IsNullOrWhiteSpace(fmt.SpanStyle))
            {
                fragment = "<span style=\"" + fmt.SpanStyle + "\">" + fragment + "</span>";
            }
            if (fmt.DoubleStrike)
            {
                // Double strike uses the custom tag "<ds>" rather than a standard HTML element.
                fragment = "<ds>" + fragment + "</ds>";
            }
            if (fmt.Strike)
            {
                fragment = "<s>" + fragment + "</s>";
            }
            if (fmt.Underline)
            {
                fragment = "<u>" + fragment + "</u>";
            }
            if (fmt.Italic)
            {
                fragment = "<i>" + fragment + "</i>";
            }
            if (fmt.Bold)
            {
                fragment = "<b>" + fragment + "</b>";
            }

            return fragment;
        }
    }
}
