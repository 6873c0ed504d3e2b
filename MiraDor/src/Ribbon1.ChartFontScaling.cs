/*
 * Scales a late-bound chart's fonts by one step: legend, title, axis titles and tick labels go to
 * a shared helper, then series go to their own; parts that throw are skipped.
 */
namespace MiraDor
{
    public partial class Ribbon1
    {
        private void ScaleDynamicChartFonts(dynamic chart, int step, string path)
        {
            if (chart == null) return;
            // Each part gets its own try, so a missing one does not stop the rest.
            try { ScaleDynamicTextContainer(chart.Legend, step); } catch { }
            try { ScaleDynamicTextContainer(chart.ChartTitle, step); } catch { }
            // Five type/group pairs are tried; group 2 gets only types 1 and 2.
            ScaleDynamicAxisFonts(chart, 1, 1, step);
            ScaleDynamicAxisFonts(chart, 2, 1, step);
            ScaleDynamicAxisFonts(chart, 3, 1, step);
            ScaleDynamicAxisFonts(chart, 1, 2, step);
            ScaleDynamicAxisFonts(chart, 2, 2, step);
            ScaleDynamicSeriesFonts(chart, step, path);
        }
        private void ScaleDynamicAxisFonts(dynamic chart, int axisType, int axisGroup, int step)
        {
            dynamic axis = null;
            // A failed lookup leaves axis null, so that axis is skipped.
            try { axis = chart.Axes(axisType, axisGroup); } catch { axis = null; }
            if (axis != null)
            {
                try { ScaleDynamicTextContainer(axis.AxisTitle, step); } catch { }
                try { ScaleDynamicTextContainer(axis.TickLabels, step); } catch { }
            }
        }
    }
}
