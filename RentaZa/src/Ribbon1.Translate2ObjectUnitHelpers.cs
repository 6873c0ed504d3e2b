/*
 * Collects translatable text from Excel chart data labels into a list of translation units and
 * writes the translated text back later through stored callbacks. Each point's label is read and
 * flattened to single-line text. A unit is built that carries the current line number and an
 * action that sets that label. The line counter is passed in and returned, so callers thread it
 * through successive calls and it rises by one per unit added. The remaining helpers convert COM
 * values to numbers or flags without throwing, rebuild a series' category array when one entry
 * changes, read text ranges run by run, and collapse whitespace. COM failures are swallowed, so
 * collection keeps whatever units were already built.
 */
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Walks every point of one series and adds a unit for each non-empty data label, returning
        /// the line number after the last unit added.
        /// </summary>
        private int Translate2AppendObjectSeriesDataLabelUnits(Series series, List<Translate2CellUnit> units, int lineNumber, string debugPath)
        {
            if (series == null)
            {
                return lineNumber;
            }

            try
            {
                // HasDataLabels comes back as an object, and a value that cannot be converted
                // counts as false, so the series is skipped.
                if (!Translate2ObjectToBool(series.HasDataLabels))
                {
                    return lineNumber;
                }

                Points points = series.Points(Type.Missing) as Points;
                // A null Points collection gives a count of 0, so the loop body never runs. Point
                // indexes are 1-based, as in the COM collection.
                int pointCount = Translate2ObjectToInt(points != null ? points.Count : 0);
                for (int pointIndex = 1; pointIndex <= pointCount; pointIndex++)
                {
                    Point point = null;
                    // A single point whose access throws is skipped instead of ending the scan of
                    // the remaining points.
                    try
                    {
                        point = points.Item(pointIndex);
                    }
                    catch
                    {
                        point = null;
                    }

                    if (point == null)
                    {
                        continue;
                    }

                    DataLabel dataLabel = null;
                    try
                    {
                        dataLabel = point.DataLabel;
                    }
                    catch
                    {
                        dataLabel = null;
                    }

                    // Labels that are null, blank or only whitespace normalize to an empty string
                    // and produce no unit.
                    string plainText = Translate2NormalizeObjectText(Convert.ToString(dataLabel != null ? dataLabel.Text : null));
                    if (plainText.Length == 0)
                    {
                        continue;
                    }

                    // The callback runs only when a translation is applied, so it keeps this
                    // point's own label. A null translation clears the label.
                    DataLabel targetDataLabel = dataLabel;
                    // With no debugPath and point 3, the debug target becomes
                    // "Chart.Series.DataLabel[3]".
                    lineNumber = Translate2AppendObjectPlainTextUnit(
                        plainText,
                        delegate(string translated)
                        {
                            targetDataLabel.Text = translated ?? string.Empty;
                        },
                        units,
                        lineNumber,
                        (debugPath ?? "Chart.Series.DataLabel") + "[" + pointIndex.ToString(CultureInfo.InvariantCulture) + "]");
                }
            }
            catch
            {
            }

            // If a COM call throws partway through, units added before the failure stay in the
            // list and the counter already counts them.
            return lineNumber;
        }

        /// <summary>
        /// The line number rises only when a unit is actually added, so numbers stay consecutive
        /// across all collected units.
        /// </summary>
        private int Translate2AppendObjectPlainTextUnit(string sourceText, Action<string> applyAction, List<Translate2CellUnit> units, int lineNumber, string debugTarget, TextRange2 sourceTextRange = null)
        {
            if (units == null)
            {
                return lineNumber;
            }

            Translate2CellUnit unit;
            if (!Translate2TryBuildPlainObjectUnit(sourceText, applyAction, debugTarget, lineNumber, sourceTextRange, out unit))
            {
                return lineNumber;
            }

            units.Add(unit);
            return lineNumber + 1;
        }

        /// <summary>
        /// Returns false, with unit null, when there is no apply action or when the text normalizes
        /// to empty.
        /// </summary>
        private bool Translate2TryBuildPlainObjectUnit(string sourceText, Action<string> applyAction, string debugTarget, int lineNumber, TextRange2 sourceTextRange, out Translate2CellUnit unit)
        {
            unit = null;
            if (applyAction == null)
            {
                return false;
            }

            string normalizedText = Translate2NormalizeObjectText(sourceText);
            if (normalizedText.Length == 0)
            {
                return false;
            }

            // Inline formatting is judged from the source text range, and the HTML reference is
            // built only when that check finds variation.
            bool hasInlineFormattingVariation = Translate2HasInlineFormattingVariationForObjectText(sourceTextRange);
            unit = new Translate2CellUnit
            {
                LineNumber = lineNumber,
                ApplyPlainTextAction = applyAction,
                ObjectTextRange = sourceTextRange,
                DebugTarget = debugTarget ?? "(object)",
                SourceVisibleText = normalizedText,
                SourceTextWithSemanticTokens = Translate2EncodeBreakTokens(normalizedText),
                HasInlineFormattingVariation = hasInlineFormattingVariation,
                SourceReferenceHtml = hasInlineFormattingVariation ? Translate2BuildSourceReferenceHtmlForObjectText(sourceTextRange, normalizedText) : null
            };
            // Logs each collected unit with truncated text, so the debug target can be matched to
            // the line number.
            Translate2LogVerbose("Collect.ObjectUnit", "line=" + lineNumber.ToString(CultureInfo.InvariantCulture)
                + ", target=" + (debugTarget ?? "(object)")
                + ", hasInlineVariation=" + hasInlineFormattingVariation.ToString(CultureInfo.InvariantCulture)
                + ", sourceVisible=" + Translate2TruncateForPayload(normalizedText)
                + ", sourceReferenceHtml=" + Translate2TruncateForPayload(unit.SourceReferenceHtml));

            return true;
        }

        /// <summary>
        /// Both null and unconvertible values yield 0 instead of throwing.
        /// </summary>
        private static int Translate2ObjectToInt(object value)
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
        /// Both null and unconvertible values yield false instead of throwing.
        /// </summary>
        private static bool Translate2ObjectToBool(object value)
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

        private static bool Translate2ObjectLooksLikeFormula(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            string text = value.TrimStart();
            // Text starting with "=" or containing "!", such as "Sheet1!$A$1", is treated as
            // formula-like.
            return text.StartsWith("=", StringComparison.Ordinal) || text.Contains("!");
        }

        /// <summary>
        /// Changes one category value by copying the whole XValues array, replacing that entry and
        /// assigning the copy back. Out-of-range indexes and failures leave the series unchanged.
        /// </summary>
        private static void Translate2SetObjectSeriesXValue(Series series, int index, string value)
        {
            if (series == null)
            {
                return;
            }

            try
            {
                Array xValues = series.XValues as Array;
                if (xValues == null)
                {
                    return;
                }

                // The index is checked against the array's own bounds, which for COM arrays may
                // start at 1 rather than 0.
                if (index < xValues.GetLowerBound(0) || index > xValues.GetUpperBound(0))
                {
                    return;
                }

                int length = xValues.Length;
                int lowerBound = xValues.GetLowerBound(0);
                object[] clonedValues = new object[length];
                for (int itemIndex = 0; itemIndex < length; itemIndex++)
                {
                    clonedValues[itemIndex] = xValues.GetValue(lowerBound + itemIndex);
                }

                // With lower bound 1 and index 3, the value lands in clonedValues[2] of the
                // zero-based copy.
                clonedValues[index - lowerBound] = value ?? string.Empty;
                series.XValues = clonedValues;
            }
            catch
            {
            }
        }

        private static void Translate2SetObjectSeriesXValues(Series series, string value)
        {
            if (series == null)
            {
                return;
            }

            try
            {
                // Assigns one string to XValues as a whole instead of setting individual entries.
                series.XValues = value ?? string.Empty;
            }
            catch
            {
            }
        }

        private static string Translate2ReadObjectTextRangeText(TextRange2 textRange)
        {
            if (textRange == null)
            {
                return string.Empty;
            }

            object runs = null;
            try
            {
                // The runs object is read late-bound, so its Count is fetched by reflection.
                runs = textRange.get_Runs(-1, -1);
            }
            catch
            {
                runs = null;
            }

            int runCount = Translate2ObjectToInt(runs == null ? null : runs.GetType().InvokeMember(
                "Count",
                System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance,
                null,
                runs,
                null));
            // When no runs are found, the whole range text is used instead.
            if (runCount <= 0)
            {
                return Translate2NormalizeObjectText(Convert.ToString(textRange.Text));
            }

            StringBuilder builder = new StringBuilder();
            for (int runIndex = 1; runIndex <= runCount; runIndex++)
            {
                try
                {
                    // A run that fails to read is left out, and the remaining runs are still
                    // concatenated.
                    builder.Append(textRange.get_Runs(runIndex, 1).Text);
                }
                catch
                {
                }
            }

            return Translate2NormalizeObjectText(builder.ToString());
        }

        private static string Translate2NormalizeObjectText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // For "A\r\n  B\t", the breaks and tab become spaces and trimming leaves "A    B",
            // which the loop below reduces to "A B".
            string normalized = (text ?? string.Empty)
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\v", " ")
                .Replace("\t", " ")
                .Trim();
            // A single Replace pass turns four spaces into two, so it is repeated until no double
            // spaces remain.
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized;
        }
    }
}
