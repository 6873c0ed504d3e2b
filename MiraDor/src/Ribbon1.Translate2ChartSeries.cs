/*
 * Gathers translatable text from a chart's series through late-bound calls. For each series it
 * registers the series name, then its category labels, then its data labels, and threads the
 * running line number through every call in that order. Each unit is given a getter and setter
 * closure that read and write the live chart object when called, plus a path string that
 * identifies the text. A failed lookup skips that part quietly, and a failed name registration is
 * logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Returns the line number after the last unit added, or the input number unchanged if
        /// SeriesCollection throws.
        /// </summary>
        private static int CollectTranslate2ChartSeriesUnits(
            dynamic chart,
            IList<Translate2ParagraphUnit> units,
            int nextLineNumber,
            string path)
        {
            dynamic seriesCollection;
            int seriesCount;

            try
            {
                seriesCollection = chart.SeriesCollection();
            }
            catch
            {
                return nextLineNumber;
            }

            // A null collection passes null to Translate2ToInt rather than reading Count.
            seriesCount = Translate2ToInt(seriesCollection == null ? null : seriesCollection.Count);
            // Indexing runs from 1 to the count, matching Office collection Item indexing.
            for (var seriesIndex = 1; seriesIndex <= seriesCount; seriesIndex++)
            {
                dynamic series;
                // If Item throws, the series is treated as null and skipped, and later indices are
                // still visited.
                try
                {
                    series = seriesCollection.Item(seriesIndex);
                }
                catch
                {
                    series = null;
                }

                if (series == null)
                {
                    continue;
                }

                // The getter and setter closures below capture this iteration's series, not a later
                // one.
                try
                {
                    string GetSeriesName()
                    {
                        return Convert.ToString(series.Name) ?? string.Empty;
                    }

                    void SetSeriesName(string translated)
                    {
                        series.Name = translated ?? string.Empty;
                    }

                    // With a null path and seriesIndex 2, the path is "Chart.Series[2].Name". The
                    // invariant culture keeps the digits the same on every locale.
                    nextLineNumber = AppendTranslate2ObjectTextUnit(
                        units,
                        nextLineNumber,
                        GetSeriesName,
                        SetSeriesName,
                        (path ?? "Chart.Series") + "[" + seriesIndex.ToString(CultureInfo.InvariantCulture) + "].Name",
                        true);
                }
                catch (Exception ex)
                {
                    // The failure is only logged, so category and data labels for this series are
                    // still collected below.
                    LogTranslate2(
                        "Chart series name collection failed (" + (path ?? "Chart.Series") + "[" + seriesIndex.ToString(CultureInfo.InvariantCulture) + "]): " +
                        ex.Message);
                }

                nextLineNumber = CollectTranslate2ChartCategoryLabelUnits(
                    series,
                    units,
                    nextLineNumber,
                    (path ?? "Chart.Series") + "[" + seriesIndex.ToString(CultureInfo.InvariantCulture) + "].Category");

                nextLineNumber = CollectTranslate2ChartDataLabelUnits(
                    series,
                    units,
                    nextLineNumber,
                    (path ?? "Chart.Series") + "[" + seriesIndex.ToString(CultureInfo.InvariantCulture) + "].DataLabel");
            }

            return nextLineNumber;
        }

        /// <summary>
        /// XValues is read once to pick a shape: an array gives one unit per string entry, a plain
        /// string gives one unit, and anything else adds nothing.
        /// </summary>
        private static int CollectTranslate2ChartCategoryLabelUnits(
            dynamic series,
            IList<Translate2ParagraphUnit> units,
            int nextLineNumber,
            string path)
        {
            object xValues;
            try
            {
                xValues = series.XValues;
            }
            catch
            {
                return nextLineNumber;
            }

            var xArray = xValues as Array;
            if (xArray != null)
            {
                // The loop follows the array's own bounds, so a 1-based array with bounds 1..3
                // yields paths ending "[1]" to "[3]".
                for (var xIndex = xArray.GetLowerBound(0); xIndex <= xArray.GetUpperBound(0); xIndex++)
                {
                    var entry = xArray.GetValue(xIndex) as string;
                    // Non-string entries, such as numeric categories, get no unit, which leaves
                    // gaps in the indices used in paths.
                    if (entry == null)
                    {
                        continue;
                    }

                    // A C# for-loop variable is shared across iterations, so this copy is what
                    // keeps each closure tied to its own entry.
                    var entryIndex = xIndex;
                    string GetEntryText()
                    {
                        // XValues is read again when the getter runs. It returns empty if the
                        // value is no longer an array or the index is out of range.
                        var arrayValue = series.XValues as Array;
                        if (arrayValue == null ||
                            entryIndex < arrayValue.GetLowerBound(0) ||
                            entryIndex > arrayValue.GetUpperBound(0))
                        {
                            return string.Empty;
                        }

                        return Convert.ToString(arrayValue.GetValue(entryIndex)) ?? string.Empty;
                    }

                    void SetEntryText(string translated)
                    {
                        Translate2SetSeriesXValue(series, entryIndex, translated ?? string.Empty);
                    }

                    nextLineNumber = AppendTranslate2ObjectTextUnit(
                        units,
                        nextLineNumber,
                        GetEntryText,
                        SetEntryText,
                        (path ?? "Chart.Series.Category") + "[" + entryIndex.ToString(CultureInfo.InvariantCulture) + "]",
                        true);
                }

                return nextLineNumber;
            }

            var singleText = xValues as string;
            if (singleText == null)
            {
                return nextLineNumber;
            }

            // Here XValues held a single string, so the getter and setter work on the whole value
            // rather than an indexed entry.
            string GetSingleText()
            {
                return Convert.ToString(series.XValues) ?? string.Empty;
            }

            void SetSingleText(string translated)
            {
                Translate2SetSeriesXValues(series, translated ?? string.Empty);
            }

            return AppendTranslate2ObjectTextUnit(
                units,
                nextLineNumber,
                GetSingleText,
                SetSingleText,
                path ?? "Chart.Series.Category",
                true);
        }
    }
}
