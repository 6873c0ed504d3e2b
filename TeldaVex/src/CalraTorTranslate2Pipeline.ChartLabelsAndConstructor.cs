/*
 * Collects translatable text from PowerPoint chart data labels into a list of units, each with a
 * callback that writes the translated text back to its label. A running line number is passed in
 * and returned so that callers can keep numbering units in sequence. Helpers that replace chart
 * category values and the constructor that reads trace settings complete the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;
using CalraTor.OfficeAddins.Core;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        /// <summary>
        /// Returns the next free line number, which stays unchanged if the series has no data
        /// labels or a call fails before the loop. Point indexes run from 1 to Count.
        /// </summary>
        private int AppendChartSeriesDataLabelUnits(object series, IList<Translate2Unit> units, int lineNumber, string path)
        {
            try
            {
                dynamic chartSeries = series;
                if (!SafeToBool(chartSeries.HasDataLabels))
                {
                    return lineNumber;
                }

                dynamic points = chartSeries.Points();
                int count = SafeToInt(points != null ? points.Count : 0);
                for (var index = 1; index <= count; index++)
                {
                    dynamic dataLabel = null;
                    object labelText = null;
                    try
                    {
                        dynamic point = points.Item(index);
                        dataLabel = point != null ? point.DataLabel() : null;
                    }
                    catch
                    {
                        // A point whose label can't be fetched is skipped without using up a line
                        // number.
                        continue;
                    }
                    try
                    {
                        labelText = dataLabel.Text;
                    }
                    catch
                    {
                        // An unreadable label text becomes null, which Convert.ToString turns into
                        // an empty string before CreatePlainTextUnit decides whether to make a
                        // unit.
                        labelText = null;
                    }

                    dynamic targetLabel = dataLabel;
                    // A null translation is written back as empty text. A path "S" becomes "S[3]"
                    // for the third point.
                    lineNumber = AppendPlainTextUnit(
                        units,
                        ref lineNumber,
                        Convert.ToString(labelText),
                        translated => { targetLabel.Text = translated ?? string.Empty; },
                        path + "[" + index.ToString(CultureInfo.InvariantCulture) + "]");
                }
            }
            catch
            {
            }

            return lineNumber;
        }

        /// <summary>
        /// The count advances only when CreatePlainTextUnit returns a unit, so a line number of 5
        /// stays 5 if nothing is added.
        /// </summary>
        private int AppendPlainTextUnit(
            IList<Translate2Unit> units,
            ref int lineNumber,
            string sourceText,
            Action<string> apply,
            string path)
        {
            var unit = CreatePlainTextUnit(lineNumber, sourceText, apply, path);
            if (unit == null)
            {
                return lineNumber;
            }

            units.Add(unit);
            lineNumber++;
            return lineNumber;
        }

        /// <summary>
        /// After leading whitespace is trimmed, text starting with "=" or containing "!" anywhere
        /// matches, so "  =Sheet1!A1" and "Sheet1!B2" both count as formulas.
        /// </summary>
        private static bool LooksLikeFormula(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.TrimStart();
            return trimmed.StartsWith("=", StringComparison.Ordinal) || trimmed.Contains("!");
        }

        /// <summary>
        /// The index is checked against the real bounds of XValues, and an out-of-range index does
        /// nothing. Every value is copied into a zero-based array, because the whole property is
        /// reassigned: with a lower bound of 1, an index of 3 writes values[2].
        /// </summary>
        private static void SetSeriesXValue(object series, int index, string value)
        {
            try
            {
                dynamic chartSeries = series;
                var current = chartSeries.XValues as Array;
                if (current == null)
                {
                    return;
                }

                if (index < current.GetLowerBound(0) || index > current.GetUpperBound(0))
                {
                    return;
                }

                var count = current.Length;
                var lowerBound = current.GetLowerBound(0);
                var values = new object[count];
                for (var offset = 0; offset < count; offset++)
                {
                    values[offset] = current.GetValue(lowerBound + offset);
                }

                values[index - lowerBound] = value ?? string.Empty;
                chartSeries.XValues = values;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Replaces the whole category set with one string, and null becomes empty.
        /// </summary>
        private static void SetSeriesXValues(object series, string value)
        {
            try
            {
                dynamic chartSeries = series;
                chartSeries.XValues = value ?? string.Empty;
            }
            catch
            {
            }
        }
        /// <summary>
        /// The trace settings are read once here, so later changes to them reach only pipelines
        /// created afterwards.
        /// </summary>
        internal CalraTorTranslate2Pipeline(Application application)
        {
            _application = application;
            _client = new CalraTorV2Client();
            _selectionTraceEnabled = OpenAISettingsStorage.GetTranslate2SelectionTraceEnabled();
            _selectionTracePopupEnabled = OpenAISettingsStorage.GetTranslate2SelectionTracePopupEnabled();
            _selectionTraceMaxHistoryChars = OpenAISettingsStorage.GetTranslate2SelectionTraceMaxHistoryChars();
        }
    }
}
