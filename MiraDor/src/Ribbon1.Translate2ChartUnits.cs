/*
 * Gathers a chart's translatable text into translation units: the title, five axis titles, then
 * the series, with one line-number counter threaded through each helper in turn.
 */
using System.Collections.Generic;

namespace MiraDor
{
    /// <summary>
    /// Ribbon commands for the Word add-in.
    /// </summary>
    public partial class Ribbon1
    {
        #region Translate / charts

        private static int CollectTranslate2ObjectUnitsFromChart(dynamic chart, IList<Translate2ParagraphUnit> units, int nextLineNumber, string path)
        {
            // A null chart or unit list adds nothing and hands back the counter unchanged, so the
            // caller's numbering carries on.
            if (chart == null || units == null) return nextLineNumber;

            // A null path falls back to "Chart", giving unit paths such as "Chart.Title".
            string basePath = path ?? "Chart";

            // Each helper's result becomes the next call's starting number, so this call order
            // sets the numbering order.
            nextLineNumber = CollectTranslate2ChartTitleUnit(chart, units, nextLineNumber, basePath + ".Title");

            // Axis type (category, value, series) and axis group (primary, secondary).
            nextLineNumber = CollectTranslate2ChartAxisTitleUnit(chart, 1, 1, units, nextLineNumber, basePath + ".Axis.Category.Primary");
            nextLineNumber = CollectTranslate2ChartAxisTitleUnit(chart, 2, 1, units, nextLineNumber, basePath + ".Axis.Value.Primary");
            // The series axis is requested only for the primary group.
            nextLineNumber = CollectTranslate2ChartAxisTitleUnit(chart, 3, 1, units, nextLineNumber, basePath + ".Axis.Series.Primary");
            nextLineNumber = CollectTranslate2ChartAxisTitleUnit(chart, 1, 2, units, nextLineNumber, basePath + ".Axis.Category.Secondary");
            nextLineNumber = CollectTranslate2ChartAxisTitleUnit(chart, 2, 2, units, nextLineNumber, basePath + ".Axis.Value.Secondary");

            nextLineNumber = CollectTranslate2ChartSeriesUnits(chart, units, nextLineNumber, basePath + ".Series");
            return nextLineNumber;
        }

        #endregion
    }
}
