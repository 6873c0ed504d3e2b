/*
 * Walks a chart's series through late-bound dynamic calls and adds one translation unit for each
 * series name, each text category label and each data label. Each unit holds a delegate that later
 * writes the translated text back onto the series. The running line number goes through every
 * Append helper, and each helper returns the updated value. A read that throws skips that item
 * instead of stopping the walk.
 */
using System;
using System.Collections.Generic;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private int AppendChartSeriesUnits(object chart, IList<Translate2Unit> units, int lineNumber, string path)
        {
            dynamic seriesCollection;
            try
            {
                seriesCollection = ((dynamic)chart).SeriesCollection();
            }
            catch
            {
                // If the series collection cannot be read, no units are added and the line number
                // comes back unchanged.
                return lineNumber;
            }

            // A null collection counts as zero series, so the loop does not run.
            int seriesCount = SafeToInt(seriesCollection != null ? seriesCollection.Count : 0);
            // Indices run from 1 through Count, so a Count of 3 visits items 1, 2 and 3.
            for (int seriesIndex = 1; seriesIndex <= seriesCount; seriesIndex++)
            {
                dynamic series;
                try
                {
                    series = seriesCollection.Item(seriesIndex);
                }
                catch
                {
                    // A series whose Item lookup throws is skipped whole, including its category
                    // and data label passes.
                    continue;
                }

                try
                {
                    object seriesName;
                    try
                    {
                        seriesName = series.Name;
                    }
                    catch
                    {
                        seriesName = null;
                    }

                    dynamic seriesTarget = series;
                    lineNumber = AppendPlainTextUnit(units, ref lineNumber, Convert.ToString(seriesName), delegate (string translated)
                    {
                        // A null translation is written back as an empty string.
                        seriesTarget.Name = translated ?? string.Empty;
                    }, path + "[" + seriesIndex + "].Name");
                }
                catch
                {
                }

                // The category and data label passes still run when the name step throws, because
                // that catch wraps only the name.
                lineNumber = AppendChartCategoryLabelUnits(series, units, lineNumber, path + "[" + seriesIndex + "].Category");
                lineNumber = AppendChartSeriesDataLabelUnits(series, units, lineNumber, path + "[" + seriesIndex + "].DataLabel");
            }

            return lineNumber;
        }

        private int AppendChartCategoryLabelUnits(object series, IList<Translate2Unit> units, int lineNumber, string path)
        {
            object categoryValues;
            try
            {
                categoryValues = ((dynamic)series).XValues;
            }
            catch
            {
                return lineNumber;
            }

            // XValues may come back as an array or as one string; any other type adds no units.
            Array categoryArray = categoryValues as Array;
            if (categoryArray != null)
            {
                // The array's own bounds are used, so an array with bounds 1..4 gives paths [1] to
                // [4] and passes the same indices to SetSeriesXValue.
                for (int i = categoryArray.GetLowerBound(0); i <= categoryArray.GetUpperBound(0); i++)
                {
                    object value = categoryArray.GetValue(i);
                    // Non-string entries, such as numbers, are left untranslated.
                    if (!(value is string))
                    {
                        continue;
                    }

                    string text = NormalizePlainText(Convert.ToString(value));
                    if (text.Length == 0 || LooksLikeFormula(text))
                    {
                        continue;
                    }

                    // The for variable is shared across iterations, so each delegate needs its own
                    // copy of the index.
                    int entryIndex = i;
                    dynamic seriesTarget = series;
                    lineNumber = AppendPlainTextUnit(units, ref lineNumber, text, delegate (string translated)
                    {
                        SetSeriesXValue(seriesTarget, entryIndex, translated ?? string.Empty);
                    }, path + "[" + i + "]");
                }

                return lineNumber;
            }

            if (!(categoryValues is string))
            {
                return lineNumber;
            }

            string singleText = NormalizePlainText(Convert.ToString(categoryValues));
            if (singleText.Length == 0 || LooksLikeFormula(singleText))
            {
                return lineNumber;
            }

            dynamic singleTarget = series;
            // A single string is written back whole through SetSeriesXValues.
            return AppendPlainTextUnit(units, ref lineNumber, singleText, delegate (string translated)
            {
                SetSeriesXValues(singleTarget, translated ?? string.Empty);
            }, path + "[Single]");
        }
    }
}
