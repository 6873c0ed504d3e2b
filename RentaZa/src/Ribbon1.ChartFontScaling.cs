/*
 * Scales an Excel chart's fonts through late-bound COM by the given step: legend and title, then
 * the title and tick labels of the primary and secondary axes, then hands off to ScaleSeriesFonts.
 * Each part is reached behind its own try or null check, so a missing element is skipped without
 * stopping the rest.
 */
namespace RentaZa
{
    /// <summary>
    /// Excel COM variant -- Ribbon entry point.
    /// </summary>
    public partial class Ribbon1
    {
        // --- Chart font scaling ---

        private void ScaleDynamicChartFonts(dynamic chart, int step)
        {
            if (chart == null) return;
            try { ScaleDynamicTextContainer(chart.Legend, step); } catch { }
            try { ScaleDynamicTextContainer(chart.ChartTitle, step); } catch { }
            ScaleAxisFonts(chart, FontScalerXlCategoryAxis, FontScalerXlPrimaryAxisGroup, step);
            ScaleAxisFonts(chart, FontScalerXlValueAxis, FontScalerXlPrimaryAxisGroup, step);
            ScaleAxisFonts(chart, FontScalerXlSeriesAxis, FontScalerXlPrimaryAxisGroup, step);
            ScaleAxisFonts(chart, FontScalerXlCategoryAxis, FontScalerXlSecondaryAxisGroup, step);
            ScaleAxisFonts(chart, FontScalerXlValueAxis, FontScalerXlSecondaryAxisGroup, step);
            ScaleSeriesFonts(chart, step);
        }

        private void ScaleAxisFonts(dynamic chart, int axisType, int axisGroup, int step)
        {
            dynamic axis = null;
            // A throw here, for an axis this chart does not have, counts as no axis.
            try { axis = chart.Axes(axisType, axisGroup); }
            catch { axis = null; }
            if (axis == null) return;

            // Kept in separate tries so a missing axis title still lets tick labels scale.
            try { ScaleDynamicTextContainer(axis.AxisTitle, step); } catch { }
            try { ScaleDynamicTextContainer(axis.TickLabels, step); } catch { }
        }
    }
}
