/*
 * Walks a chart's series and, for series that already show data labels, hands each point's label
 * to ScaleDynamicTextContainer with the given step; a failing COM call skips that item instead of
 * aborting.
 */
using Office = Microsoft.Office.Core;

namespace TeldaVex
{
    public partial class Ribbon1 : Office.IRibbonExtensibility
    {
        private void ScaleSeriesFonts(dynamic chart, int step)
        {
            // Works for dynamic SeriesCollection, with dynamic DataLabel too
            dynamic seriesCollection = null;
            // If the call throws or returns null, the count becomes 0 and nothing is scaled.
            try { seriesCollection = chart.SeriesCollection(); } catch { seriesCollection = null; }
            int seriesCount = SafeToInt(seriesCollection != null ? seriesCollection.Count : 0);
            // Office collections are one-based, so indices run from 1 to Count.
            for (int i = 1; i <= seriesCount; i++)
            {
                dynamic series = null;
                try { series = seriesCollection.Item(i); } catch { series = null; }
                if (series == null) continue;
                dynamic points = null;
                try
                {
                    // Only proceed if the series already shows data labels
                    if (!SafeToBool(series.HasDataLabels)) continue;
                    points = series.Points();
                }
                catch { points = null; }
                // A throwing Points() call leaves points null, giving zero points for this series.
                int pointCount = SafeToInt(points != null ? points.Count : 0);
                for (int k = 1; k <= pointCount; k++)
                {
                    dynamic dataLabel = null;
                    try
                    {
                        dynamic point = points.Item(k);
                        if (point != null)
                        {
                            // DataLabel is tried as a property, then as a method; if both throw,
                            // the outer catch leaves it null.
                            try { dataLabel = point.DataLabel; } catch { dataLabel = point.DataLabel(); }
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
