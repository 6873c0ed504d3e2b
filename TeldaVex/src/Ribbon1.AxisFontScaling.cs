namespace TeldaVex
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Hands this axis's title and tick labels, with step, to ScaleDynamicTextContainer.
        /// </summary>
        private void ScaleAxisFonts(dynamic chart, int axisType, int axisGroup, int step)
        {
            dynamic axis = null;
            // Any failure looking up the axis counts as no axis, so the method returns quietly.
            try { axis = chart.Axes(axisType, axisGroup); } catch { axis = null; }
            if (axis == null) return;

            // Separate try blocks mean a failing title still lets the tick labels be scaled.
            try { ScaleDynamicTextContainer(axis.AxisTitle, step); } catch { }
            try { ScaleDynamicTextContainer(axis.TickLabels, step); } catch { }
        }
    }
}
