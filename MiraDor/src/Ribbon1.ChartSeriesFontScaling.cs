using stdole;
using System;
using System.Windows.Forms;

namespace MiraDor
{
    public partial class Ribbon1
    {
        private void ScaleDynamicSeriesFonts(dynamic chart, int step, string path)
        {
            dynamic series;
            try
            {
                series = chart.SeriesCollection();
            }
            catch
            {
                series = null;
            }
            int count = FontScalerToInt(series == null ? 0 : series.Count);
            for (int i = 1; i <= count; i++)
            {
                dynamic ser;
                try
                {
                    ser = series.Item(i);
                }
                catch
                {
                    ser = null;
                }
                if (ser == null)
                {
                    continue;
                }
                dynamic pts;
                try
                {
                    if (!FontScalerToBool(ser.HasDataLabels))
                    {
                        continue;
                    }
                    pts = ser.Points();
                }
                catch
                {
                    pts = null;
                }
                int pCount = FontScalerToInt(pts == null ? 0 : pts.Count);
                for (int p = 1; p <= pCount; p++)
                {
                    dynamic dLbl = null;
                    try
                    {
                        dynamic pt = pts.Item(p);
                        if (pt != null) { try { dLbl = pt.DataLabel; } catch { dLbl = pt.DataLabel(); } }
                    }
                    catch
                    {
                        dLbl = null;
                    }
                    if (dLbl != null)
                    {
                        ScaleDynamicTextContainer(dLbl, step);
                    }
                }
            }
        }
    }
}
