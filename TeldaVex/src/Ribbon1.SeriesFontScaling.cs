using System.Windows.Forms;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using System.Security.Cryptography;


namespace TeldaVex
{
    public partial class Ribbon1 : Office.IRibbonExtensibility
    {
        private void ScaleSeriesFonts(dynamic chart, int step)
        {
            // Works for dynamic SeriesCollection, with dynamic DataLabel too
            dynamic coll = null;
            try { coll = chart.SeriesCollection(); } catch { coll = null; }
            // An unreadable collection counts as zero series, leaving the chart untouched.
            int si = SafeToInt(coll != null ? coll.Count : 0);
            // Office collections start at 1, so indexing runs from 1 through Count inclusive.
            for (int i = 1; i <= si; i++)
            {
                dynamic s = null;
                try { s = coll.Item(i); } catch { s = null; }
                if (s == null) continue;
                dynamic pts = null;
                try
                {
                    // Only proceed if the series already shows data labels
                    if (!SafeToBool(s.HasDataLabels)) continue;
                    pts = s.Points();
                }
                catch { pts = null; }
                int pc = SafeToInt(pts != null ? pts.Count : 0);
                for (int k = 1; k <= pc; k++)
                {
                    dynamic dLbl = null;
                    try
                    {
                        dynamic pt = pts.Item(k);
                        if (pt != null)
                        {
                            // A failed property read of DataLabel is retried as a method call; if
                            // that also throws, the outer catch skips the point.
                            try { dLbl = pt.DataLabel; } catch { dLbl = pt.DataLabel(); }
                        }
                    }
                    catch { dLbl = null; }
                    if (dLbl != null)
                        ScaleDynamicTextContainer(dLbl, step);
                }
            }
        }

    }
}
