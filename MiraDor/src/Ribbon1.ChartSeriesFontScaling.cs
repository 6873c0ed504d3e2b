/*
 * Walks each series of a late-bound chart and passes every point's data label to
 * ScaleDynamicTextContainer with the same step. Any lookup that throws counts as absent, so that
 * chart, series or point is skipped without stopping the pass.
 */
namespace MiraDor
{
    public partial class Ribbon1
    {
        private void ScaleDynamicSeriesFonts(dynamic chart, int step, string path)
        {
            dynamic seriesCollection;
            try
            {
                seriesCollection = chart.SeriesCollection();
            }
            catch
            {
                seriesCollection = null;
            }
            // If SeriesCollection throws, the count stays zero and no series is visited.
            int count = FontScalerToInt(seriesCollection == null ? 0 : seriesCollection.Count);
            // These collections are indexed from 1 to Count inclusive.
            for (int i = 1; i <= count; i++)
            {
                dynamic series;
                try
                {
                    series = seriesCollection.Item(i);
                }
                catch
                {
                    series = null;
                }
                if (series == null)
                {
                    continue;
                }
                dynamic points;
                try
                {
                    // Series without data labels are skipped, and if this check or Points throws,
                    // the point loop runs zero times.
                    if (!FontScalerToBool(series.HasDataLabels))
                    {
                        continue;
                    }
                    points = series.Points();
                }
                catch
                {
                    points = null;
                }
                int pointCount = FontScalerToInt(points == null ? 0 : points.Count);
                for (int pointIndex = 1; pointIndex <= pointCount; pointIndex++)
                {
                    dynamic dataLabel = null;
                    try
                    {
                        dynamic point = points.Item(pointIndex);
                        // DataLabel is read as a property first, then called as a method if that
                        // throws.
                        if (point != null) { try { dataLabel = point.DataLabel; } catch { dataLabel = point.DataLabel(); } }
                    }
                    catch
                    {
                        dataLabel = null;
                    }
                    if (dataLabel != null)
                    {
                        ScaleDynamicTextContainer(dataLabel, step);
                    }
                }
            }
        }
    }
}
