/*
 * Collects translatable text units from a Word selection: chart data labels, text read from
 * objects through read and apply delegates, and the paragraphs of a range. Each collector takes
 * the running line number and returns the next free one, adding exactly one for every unit it
 * appends, so callers pass the returned value into the next call to keep line numbers unique and
 * consecutive. The paragraph collectors share a caller-owned set of range keys, so a paragraph
 * already collected by an earlier call is skipped. Failures on a single point or paragraph are
 * caught and logged, and the loop moves on to the next item. A separate builder turns an inline
 * selection into tokenized text and wraps it in a link token when the range carries a hyperlink.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Appends one object-text unit for each data label of the series, but only when the series
        /// reports HasDataLabels. Labels whose text normalizes to empty add nothing, because
        /// AppendTranslate2ObjectTextUnit drops them.
        /// </summary>
        private static int CollectTranslate2ChartDataLabelUnits(
            object series,
            IList<Translate2ParagraphUnit> units,
            int nextLineNumber,
            string path)
        {
            try
            {
                if (!Translate2ToBool(((dynamic)series).HasDataLabels)) return nextLineNumber;
                dynamic points = ((dynamic)series).Points();
                int pointCount = Translate2ToInt(points?.Count);
                // Office collections are 1-based, so the loop runs from 1 through Count inclusive.
                for (int pointIndex = 1; pointIndex <= pointCount; pointIndex++)
                {
                    object dataLabel = null;
                    // A point whose label cannot be fetched is skipped. It does not abort the rest
                    // of the series.
                    try { dataLabel = points.Item(pointIndex)?.DataLabel(); } catch { dataLabel = null; }
                    if (dataLabel != null)
                    {
                        // The closures capture this point's label, so a later read or write
                        // targets the same label. For point 3 the path reads
                        // "Chart.Series.DataLabel[3]" when no path is given.
                        nextLineNumber = AppendTranslate2ObjectTextUnit(
                            units,
                            nextLineNumber,
                            () => Convert.ToString((dataLabel as dynamic).Text) ?? string.Empty,
                            (translated) => { (dataLabel as dynamic).Text = translated ?? string.Empty; },
                            (path ?? "Chart.Series.DataLabel") + "[" + pointIndex.ToString(CultureInfo.InvariantCulture) + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as reading HasDataLabels or Points, ends collection for
                // this series. Units appended before the failure stay in the list. nextLineNumber
                // was updated inside the loop, so the returned value still counts them.
                LogTranslate2("Chart data-label collection failed (" + (path ?? "Chart.Series.DataLabel") + "): " + ex.Message);
            }

            return nextLineNumber;
        }

        /// <summary>
        /// Reads the text once and normalizes it. A unit is appended only if that text is non-empty
        /// and, when skipFormulaLike is set, does not look like a formula. The method returns
        /// nextLineNumber + 1 when a unit is added and the unchanged value otherwise.
        /// </summary>
        private static int AppendTranslate2ObjectTextUnit(
            IList<Translate2ParagraphUnit> units,
            int nextLineNumber,
            Func<string> readFunc,
            Action<string> applyAction,
            string objectPath,
            bool skipFormulaLike = false)
        {
            // If any required argument is null, no unit is created and the line number is left
            // unchanged.
            if (units == null || applyAction == null || readFunc == null)
            {
                return nextLineNumber;
            }

            string raw;
            // A read that throws is treated as empty text, so it produces no unit.
            try
            {
                raw = readFunc() ?? string.Empty;
            }
            catch
            {
                raw = string.Empty;
            }

            string normalized = NormalizeTranslate2ObjectText(raw);
            if (normalized.Length == 0)
            {
                return nextLineNumber;
            }

            // The formula check runs on the normalized text, not the raw read.
            if (skipFormulaLike && Translate2LooksLikeFormula(normalized))
            {
                return nextLineNumber;
            }

            // The stored ObjectTextReadFunc wraps readFunc in the same normalization and exception
            // handling. Later reads therefore return text in the same form as
            // SourceTextWithSemanticTokens, and an empty string instead of an exception.
            units.Add(new Translate2ParagraphUnit
            {
                LineNumber = nextLineNumber,
                Kind = Translate2UnitKind.ObjectText,
                TrimTrailingParagraphMark = false,
                SourceTextWithSemanticTokens = normalized,
                ObjectTextApplyAction = applyAction,
                ObjectTextReadFunc = () =>
                {
                    try
                    {
                        return NormalizeTranslate2ObjectText(readFunc() ?? string.Empty);
                    }
                    catch
                    {
                        return string.Empty;
                    }
                },
                IsSelectionDerived = true,
                DebugCollectionSource = "selection-object",
                DebugObjectPath = objectPath ?? "Object"
            });
            LogTranslate2(string.Format(
                "Object selection unit created Line-{0}: Path={1}, Source={2}",
                nextLineNumber,
                objectPath ?? "Object",
                DescribeTranslate2PayloadForLog(normalized)));
            // Example: called with 7, the unit is logged and stored as Line-7 and the method
            // returns 8.
            return nextLineNumber + 1;
        }

        /// <summary>
        /// Collects only paragraphs that lie wholly inside the selection and in the same story.
        /// Example: with a selection spanning 10 to 50, paragraph content 20 to 45 is kept. Content
        /// 5 to 30 is skipped because 10 &gt; 5.
        /// </summary>
        private static int CollectTranslate2FullySelectedParagraphsFromSelectionRange(
            Range selectionRange,
            IList<Translate2ParagraphUnit> units,
            ISet<string> seenParagraphs,
            int nextLineNumber)
        {
            // With no range or no paragraphs, nothing is collected and the line number comes back
            // unchanged.
            if (selectionRange == null || selectionRange.Paragraphs == null)
            {
                return nextLineNumber;
            }

            int selectionStart;
            int selectionEnd;
            int storyType;
            // If the selection bounds or story type cannot be read, no paragraph can be tested, so
            // the method returns at once.
            try
            {
                selectionStart = selectionRange.Start;
                selectionEnd = selectionRange.End;
                storyType = (int)selectionRange.StoryType;
            }
            catch
            {
                return nextLineNumber;
            }

            foreach (Paragraph paragraph in selectionRange.Paragraphs)
            {
                try
                {
                    // Duplicate gives the unit its own Range object, separate from the paragraph's
                    // Range property.
                    Range paragraphRange = paragraph != null ? paragraph.Range?.Duplicate : null;
                    if (paragraphRange == null)
                    {
                        continue;
                    }

                    // The bounds test below uses this content range, not the full paragraph range.
                    Range paragraphContentRange = TryGetParagraphContentRange(paragraphRange);
                    if (paragraphContentRange == null)
                    {
                        continue;
                    }

                    int paragraphStoryType;
                    int paragraphStart;
                    int paragraphEnd;
                    try
                    {
                        paragraphStoryType = (int)paragraphContentRange.StoryType;
                        paragraphStart = paragraphContentRange.Start;
                        paragraphEnd = paragraphContentRange.End;
                    }
                    catch
                    {
                        continue;
                    }

                    // Character positions are numbered per story. A paragraph from another story
                    // cannot be compared with the selection bounds, so it is skipped.
                    if (paragraphStoryType != storyType)
                    {
                        continue;
                    }

                    // Only include paragraphs that are FULLY selected.
                    if (selectionStart > paragraphStart || selectionEnd < paragraphEnd)
                    {
                        continue;
                    }

                    // The key is added only after the full-selection check, so a partly selected
                    // paragraph is not marked as seen. It is added before the blank-text check, so
                    // a blank paragraph is marked seen even though it yields no unit.
                    string key = BuildTranslate2RangeKey(paragraphRange);
                    if (!seenParagraphs.Add(key))
                    {
                        continue;
                    }

                    // The source text is built with the current line number, so this must run
                    // before the counter is incremented.
                    string sourceText = BuildTranslate2LockedSourceTextWithSemanticTokens(paragraphContentRange, nextLineNumber);
                    if (string.IsNullOrWhiteSpace(sourceText))
                    {
                        continue;
                    }

                    units.Add(new Translate2ParagraphUnit
                    {
                        LineNumber = nextLineNumber,
                        ParagraphRange = paragraphRange,
                        SourceTextWithSemanticTokens = sourceText,
                        Kind = Translate2UnitKind.Paragraph,
                        TrimTrailingParagraphMark = true
                    });
                    nextLineNumber++;
                }
                catch (Exception ex)
                {
                    LogTranslate2("Collect fully-selected paragraph failed: " + ex.Message);
                }
            }

            return nextLineNumber;
        }

        /// <summary>
        /// Collects every paragraph of the range, with no position or story test. The dedupe key is
        /// built from the range together with dedupeScope. The key is added before the content and
        /// placeholder checks, so paragraphs skipped by those checks are still marked seen.
        /// </summary>
        private static int CollectTranslate2ParagraphsFromRange(
            Range range,
            IList<Translate2ParagraphUnit> units,
            ISet<string> seenParagraphs,
            int nextLineNumber,
            string dedupeScope = null)
        {
            if (range == null || range.Paragraphs == null)
            {
                return nextLineNumber;
            }

            foreach (Paragraph paragraph in range.Paragraphs)
            {
                try
                {
                    Range paragraphRange = paragraph != null ? paragraph.Range?.Duplicate : null;
                    if (paragraphRange == null)
                    {
                        continue;
                    }

                    string key = BuildTranslate2ScopedRangeKey(paragraphRange, dedupeScope);
                    if (!seenParagraphs.Add(key))
                    {
                        continue;
                    }

                    Range contentRange = TryGetParagraphContentRange(paragraphRange);
                    if (contentRange == null)
                    {
                        continue;
                    }

                    // Paragraphs that only stand in for an object are left out here, so they do
                    // not become translation lines.
                    if (ShouldSkipTranslate2ParagraphAsObjectPlaceholder(paragraphRange, contentRange))
                    {
                        continue;
                    }

                    string sourceText = BuildTranslate2LockedSourceTextWithSemanticTokens(contentRange, nextLineNumber);
                    if (string.IsNullOrWhiteSpace(sourceText))
                    {
                        continue;
                    }

                    units.Add(new Translate2ParagraphUnit
                    {
                        LineNumber = nextLineNumber,
                        ParagraphRange = paragraphRange,
                        SourceTextWithSemanticTokens = sourceText,
                        Kind = Translate2UnitKind.Paragraph,
                        TrimTrailingParagraphMark = true
                    });
                    nextLineNumber++;
                }
                catch (Exception ex)
                {
                    LogTranslate2("Collect paragraph failed: " + ex.Message);
                }
            }

            return nextLineNumber;
        }

        /// <summary>
        /// Returns true when the content is only control characters, or is just "/" after
        /// normalization and trimming while the paragraph holds an inline or floating shape. A bare
        /// "/" with no shape is kept as text. Null ranges, unreadable text and empty text all
        /// return false, so the paragraph is kept.
        /// </summary>
        private static bool ShouldSkipTranslate2ParagraphAsObjectPlaceholder(
            Range paragraphRange,
            Range contentRange)
        {
            if (paragraphRange == null || contentRange == null)
            {
                return false;
            }

            string raw;
            try
            {
                raw = contentRange.Text ?? string.Empty;
            }
            catch
            {
                return false;
            }

            if (raw.Length == 0)
            {
                return false;
            }

            // Example: content made of a single control character and nothing else counts as an
            // object marker.
            bool controlOnlyPlaceholder = raw.All(ch => char.IsControl(ch));
            if (controlOnlyPlaceholder)
            {
                LogTranslate2("Skipping paragraph placeholder (control-only object marker): " + DescribeTranslate2RangeForLog(contentRange));
                return true;
            }

            bool slashPlaceholder = string.Equals(NormalizeTranslate2Chunk(raw, false).Trim(), "/", StringComparison.Ordinal);
            if (!slashPlaceholder)
            {
                return false;
            }

            bool hasInlineShape = false;
            bool hasFloatingShape = false;
            // Each shape query is caught on its own, so a failure reading one kind does not hide
            // the other.
            try
            {
                hasInlineShape = paragraphRange.InlineShapes != null && paragraphRange.InlineShapes.Count > 0;
            }
            catch
            {
                hasInlineShape = false;
            }
            try
            {
                var shapes = paragraphRange.ShapeRange;
                hasFloatingShape = shapes != null && shapes.Count > 0;
            }
            catch
            {
                hasFloatingShape = false;
            }

            if (hasInlineShape || hasFloatingShape)
            {
                LogTranslate2("Skipping paragraph placeholder ('/') tied to object anchor: " + DescribeTranslate2RangeForLog(contentRange) +
                    ", InlineShapes=" + hasInlineShape.ToString(CultureInfo.InvariantCulture) +
                    ", Shapes=" + hasFloatingShape.ToString(CultureInfo.InvariantCulture));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the tokenized text for an inline selection. A tokenization failure throws with
        /// the line number in the message rather than returning empty. The result is empty when the
        /// decoded visible text is blank.
        /// </summary>
        private static string BuildTranslate2InlineSelectionTextWithSemanticTokens(Range selectionRange, int lineNumber)
        {
            if (selectionRange == null)
            {
                return string.Empty;
            }

            string visibleText;
            string tokenizedText;
            if (!TryBuildTranslate2InlineSelectionTokenizedTextFromCharacters(selectionRange, out visibleText, out tokenizedText))
            {
                throw new InvalidOperationException(string.Format(
                    "Translate inline selection semantic tokenization failed for Line-{0}.",
                    lineNumber
                ));
            }

            string decodedVisible = DecodeTranslate2InlineSelectionText(visibleText);
            // The check runs on the visible text, and the value returned keeps its SUP, SUB and
            // LINK tokens.
            if (string.IsNullOrWhiteSpace(decodedVisible))
            {
                return string.Empty;
            }

            string result = tokenizedText ?? string.Empty;
            string hyperlinkUrl;
            // The wrap is added only when the per-character tokenization produced no link token,
            // so an existing link token is not wrapped a second time.
            if (result.IndexOf("[[LINK:", StringComparison.Ordinal) < 0 &&
                TryGetTranslate2HyperlinkUrlFromRangeObject(selectionRange, out hyperlinkUrl) &&
                !string.IsNullOrWhiteSpace(hyperlinkUrl))
            {
                result = WrapTranslate2LinkToken(result, hyperlinkUrl);
            }

            return result;
        }
    }
}
