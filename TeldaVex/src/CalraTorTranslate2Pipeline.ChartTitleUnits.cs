/*
 * Gathers a chart's main title and one axis title as text units, each with a callback that writes
 * the translation back to that title's Text; any exception keeps the line number as passed.
 */
using System;
using System.Collections.Generic;
namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private int AppendChartTitleUnit(dynamic chart, IList<Translate2Unit> units, int lineNumber, string path)
        {
            try
            {
                if (!SafeToBool(chart.HasTitle)) return lineNumber;
                dynamic title = chart.ChartTitle;
                object titleTextObj = null;
                // An unreadable Text becomes null, which Convert.ToString turns into an empty
                // string.
                try { titleTextObj = title.Text; } catch { titleTextObj = null; }
                // The delegate captures this title object, so the write-back can happen after
                // collection.
                return AppendPlainTextUnit(units, ref lineNumber, Convert.ToString(titleTextObj), delegate(string translated) { title.Text = translated ?? string.Empty; }, path);
            }
            catch { return lineNumber; }
        }
        private int AppendChartAxisTitleUnit(dynamic chart, int axisType, int axisGroup, IList<Translate2Unit> units, int lineNumber, string path)
        {
            try
            {
                dynamic axis = chart.Axes(axisType, axisGroup);
                // A missing or untitled axis adds no unit.
                if (axis == null || !SafeToBool(axis.HasTitle)) return lineNumber;
                dynamic title = axis.AxisTitle;
                object titleTextObj = null;
                try { titleTextObj = title.Text; } catch { titleTextObj = null; }
                return AppendPlainTextUnit(units, ref lineNumber, Convert.ToString(titleTextObj), delegate(string translated) { title.Text = translated ?? string.Empty; }, path);
            }
            catch { return lineNumber; }
        }
    }
}
