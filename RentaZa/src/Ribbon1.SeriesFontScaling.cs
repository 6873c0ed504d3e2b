/*
 * Walks a chart's series through late-bound calls and, for each series that reports data labels,
 * passes every point's label to ScaleDynamicTextContainer with the given step. Each lookup sits in
 * its own try/catch, so a failing member becomes null and is skipped instead of ending the loop.
 */
namespace RentaZa
{
    public partial class Ribbon1
    {
        // ================================================================
        //  SERIES TEXT SCALING
        // ================================================================
        private void ScaleSeriesFonts(dynamic chart, int step)
        {
            dynamic series = null;
            try { series = chart.SeriesCollection(); } catch { series = null; }

            // If SeriesCollection failed, series is null, the count is 0 and the loop never runs.
            int seriesCount = (int)SafeToInt(series == null ? 0 : series.Count);
            // Indices run from 1 to Count, matching the 1-based Item collections.
            for (int i = 1; i <= seriesCount; i++)
            {
                dynamic seriesItem = null;
                try { seriesItem = series.Item(i); } catch { seriesItem = null; }

                if (seriesItem == null) continue;

                // Scale individual data point labels (only for series showing labels)
                dynamic points = null;
                try
                {
                    // This continue skips to the next series. If reading HasDataLabels throws,
                    // points stays null and no labels are scaled.
                    if (!SafeToBool(seriesItem.HasDataLabels)) continue;
                    points = seriesItem.Points();
                }
                catch { points = null; }

                int pointCount = (int)SafeToInt(points == null ? 0 : points.Count);
                for (int j = 1; j <= pointCount; j++)
                {
                    dynamic dataLabel = null;
                    try
                    {
                        dynamic point = points.Item(j);
                        if (point != null)
                        {
                            // DataLabel is first read as a property; only if that throws is it
                            // invoked as a method.
                            try { dataLabel = point.DataLabel; }
                            catch { dataLabel = point.DataLabel(); }
                        }
                    }
                    catch { dataLabel = null; }

                    if (dataLabel != null)
                        ScaleDynamicTextContainer(dataLabel, step);
                }
            }
        }
    }
}
