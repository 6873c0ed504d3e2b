/*
 * Registers a chart's title, when the chart has one, as a translatable text unit whose getter
 * reads the title text and whose setter writes the translation back. Any exception is logged, and
 * the line counter comes back unchanged.
 */
using System;
using System.Collections.Generic;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Returns the next free line number: the helper's result when a unit is added, otherwise
        /// the input value.
        /// </summary>
        private static int CollectTranslate2ChartTitleUnit(
            dynamic chart,
            IList<Translate2ParagraphUnit> units,
            int nextLineNumber,
            string path)
        {
            try
            {
                if (!Translate2ToBool(chart.HasTitle))
                    return nextLineNumber;

                var target = chart.ChartTitle;
                if (target == null)
                    return nextLineNumber;
                return AppendTranslate2ObjectTextUnit(
                    units,
                    nextLineNumber,
                    () =>
                    {
                        // Reads the title when the getter runs, not when the unit is collected.
                        return (string)Convert.ToString(target.Text) ?? string.Empty;
                    },
                    delegate(string translated)
                    {
                        // A null translation clears the title instead of writing null.
                        target.Text = translated ?? string.Empty;
                    },
                    path,
                    false);
            }
            catch (Exception ex)
            {
                // A null path is logged as the default label.
                LogTranslate2("Chart title object collection failed (" + (path ?? "Chart.Title") + "): " + ex.Message);
                return nextLineNumber;
            }
        }

    }
}
