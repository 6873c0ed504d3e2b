/*
 * Gathers a PowerPoint chart's translatable text into a list of translation units: the chart
 * title, five axis titles and the series, each tagged with a path string that shows where it came
 * from. A running line number is passed through each append helper and updated from its return
 * value, so units are numbered in the order they are added. Any failure is logged and the chart's
 * remaining text is skipped.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Core;
using CalraTor.OfficeAddins.Core;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        /// <summary>
        /// These match the Excel chart XlAxisType values (category 1, value 2, series 3), which the
        /// chart object model expects for an axis type.
        /// </summary>
        private const int XlCategoryAxis = 1;
        private const int XlValueAxis = 2;
        private const int XlSeriesAxis = 3;
        /// <summary>
        /// These match the Excel XlAxisGroup values, primary 1 and secondary 2.
        /// </summary>
        private const int XlPrimaryAxisGroup = 1;
        private const int XlSecondaryAxisGroup = 2;
        private const string InlineTokenCr13 = "__PB_CR13__";
        private const string InlineTokenLf10 = "__PB_LF10__";
        private const string InlineTokenVt11 = "__PB_VT11__";
        private const string Translate2TraceRegistryPath = "Software\\CalraTor\\Support\\OfficeAddins\\PPTX\\Translate2";
        private readonly Microsoft.Office.Interop.PowerPoint.Application _application;
        private readonly CalraTorV2Client _client;
        private readonly bool _selectionTraceEnabled;
        private readonly bool _selectionTracePopupEnabled;
        private readonly int _selectionTraceMaxHistoryChars;
        private const double SuperscriptBaselineOffset = 0.30;
        private const double SubscriptBaselineOffset = -0.25;
        private const double BaselineThreshold = 0.05;
        private const string SemanticTokenLinkStart = "[[LINK:";
        private const string SemanticTokenLinkEnd = "[[/LINK]]";
        private const string SemanticTokenSupStart = "[[SUP:";
        private const string SemanticTokenSubStart = "[[SUB:";

        /// <summary>
        /// Because lineNumber is passed by ref, the caller sees every increment made before an
        /// exception, and units already appended remain in the list.
        /// </summary>
        private void CollectChartFromShape(Microsoft.Office.Interop.PowerPoint.Shape shape, IList<Translate2Unit> units, ref int lineNumber, string path)
        {
            try
            {
                // Shapes without a chart return without adding any units or changing lineNumber.
                if (shape == null || shape.HasChart != MsoTriState.msoTrue || shape.Chart == null)
                {
                    return;
                }

                // Binding the chart as dynamic makes the helpers' member lookups late-bound, so
                // errors surface at run time and land in the catch below.
                dynamic chart = shape.Chart;
                lineNumber = AppendChartTitleUnit(chart, units, lineNumber, path + ".Chart.Title");
                lineNumber = AppendChartAxisTitleUnit(chart, XlCategoryAxis, XlPrimaryAxisGroup, units, lineNumber, path + ".Chart.Axis.Category.Primary");
                lineNumber = AppendChartAxisTitleUnit(chart, XlValueAxis, XlPrimaryAxisGroup, units, lineNumber, path + ".Chart.Axis.Value.Primary");
                // Only the primary group is queried for the series axis; the secondary group is
                // queried only for the category and value axes.
                lineNumber = AppendChartAxisTitleUnit(chart, XlSeriesAxis, XlPrimaryAxisGroup, units, lineNumber, path + ".Chart.Axis.Series.Primary");
                lineNumber = AppendChartAxisTitleUnit(chart, XlCategoryAxis, XlSecondaryAxisGroup, units, lineNumber, path + ".Chart.Axis.Category.Secondary");
                lineNumber = AppendChartAxisTitleUnit(chart, XlValueAxis, XlSecondaryAxisGroup, units, lineNumber, path + ".Chart.Axis.Value.Secondary");

                lineNumber = AppendChartSeriesUnits(chart, units, lineNumber, path + ".Chart.Series");
            }
            catch (Exception ex)
            {
                // Only the message and the path are logged; the exception is not rethrown, so
                // extraction carries on for other shapes.
                LogDebug("Chart extraction skipped (" + path + "): " + ex.Message);
            }
        }
    }
}
