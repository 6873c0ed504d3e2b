using System;
using System.Windows.Forms;
using System.Windows;
using CalraTor.OfficeAddins.Core;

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

            int n = (int)SafeToInt(series == null ? 0 : series.Count);
            // Office collections are 1-based, so indexing runs from 1 to Count inclusive.
            for (int i = 1; i <= n; i++)
            {
                dynamic s = null;
                try { s = series.Item(i); } catch { s = null; }

                if (s == null) continue;

                // Scale individual data point labels (only for series showing labels)
                dynamic points = null;
                try
                {
                    // Series without labels are skipped here; a failure reading the flag or Points
                    // leaves points null, so the point loop runs zero times.
                    if (!SafeToBool(s.HasDataLabels)) continue;
                    points = s.Points();
                }
                catch { points = null; }

                int pc = (int)SafeToInt(points == null ? 0 : points.Count);
                for (int j = 1; j <= pc; j++)
                {
                    dynamic dlbl = null;
                    try
                    {
                        dynamic p = points.Item(j);
                        if (p != null)
                        {
                            // Read DataLabel as a property first and fall back to calling it; if
                            // both fail, the outer catch leaves the label null and the point is
                            // skipped.
                            try { dlbl = p.DataLabel; }
                            catch { dlbl = p.DataLabel(); }
                        }
                    }
                    catch { dlbl = null; }

                    if (dlbl != null)
                        ScaleDynamicTextContainer(dlbl, step);
                }
            }
        }
    }
}
