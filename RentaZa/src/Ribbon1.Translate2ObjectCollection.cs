/*
 * Gathers translatable text from Excel shapes, taken either from the current selection or from
 * every shape on a worksheet, into a list of Translate2CellUnit entries, each made by
 * Translate2AppendObjectPlainTextUnit from the source text and a delegate that writes the
 * translated text back to the Office object. Selection handling first resolves a ShapeRange, then
 * both entry points hand each shape to Translate2CollectShapeObject, which visits its text frame,
 * SmartArt, chart and, for groups, each member shape in turn. A running lineNumber is passed into
 * every call and the value each helper returns is passed on, so every caller must keep the
 * returned number rather than the one it passed in. Almost every COM access sits in its own
 * try/catch, so a failing shape, part or item is skipped and collection goes on with the rest. A
 * dotted debug path such as "Sheet.Data.Shape[2].Chart.Title" is built along the way to label each
 * unit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Tries three routes in turn and returns the first ShapeRange found: a direct cast of the
        /// selection, a late-bound read of the selection's ShapeRange property, and a late-bound
        /// read of ActiveWindow.Selection.ShapeRange. Any exception in a late-bound route is
        /// swallowed and the next route tried; null comes back when none yields a ShapeRange.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.ShapeRange Translate2TryGetSelectedShapeRange(
            Microsoft.Office.Interop.Excel.Application application,
            object selectionObject)
        {
            Microsoft.Office.Interop.Excel.ShapeRange shapeRange = selectionObject as Microsoft.Office.Interop.Excel.ShapeRange;
            if (shapeRange != null) return shapeRange;

            try
            {
                // Late binding lets the code read a ShapeRange property from whatever COM type the
                // selection happens to be, without a compile-time type for it.
                dynamic dynamicSelection = selectionObject;
                if (dynamicSelection != null)
                {
                    Microsoft.Office.Interop.Excel.ShapeRange dynamicRange = dynamicSelection.ShapeRange as Microsoft.Office.Interop.Excel.ShapeRange;
                    if (dynamicRange != null) return dynamicRange;
                }
            }
            catch
            {
            }

            try
            {
                // This route ignores selectionObject and asks the window again, so it still works
                // when the passed selection is null or has no usable ShapeRange; a null
                // application skips it.
                object activeWindow = application != null ? application.ActiveWindow : null;
                if (activeWindow != null)
                {
                    dynamic dynamicWindow = activeWindow;
                    object windowSelection = dynamicWindow.Selection;
                    if (windowSelection != null)
                    {
                        dynamic dynamicSelection = windowSelection;
                        Microsoft.Office.Interop.Excel.ShapeRange dynamicRange = dynamicSelection.ShapeRange as Microsoft.Office.Interop.Excel.ShapeRange;
                        if (dynamicRange != null) return dynamicRange;
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Feeds each shape of the range to Translate2CollectShapeObject in index order and returns
        /// the final line number, or the input number unchanged when the range or list is null. A
        /// null pathPrefix yields paths like "Selection.ShapeRange[1]".
        /// </summary>
        private int Translate2CollectSelectedShapeRange(
            Microsoft.Office.Interop.Excel.ShapeRange shapeRange,
            List<Translate2CellUnit> units,
            int lineNumber,
            string pathPrefix)
        {
            if (shapeRange == null || units == null) return lineNumber;

            int count = 0;
            try
            {
                // If reading Count fails, count stays 0 and the loop adds nothing.
                count = Convert.ToInt32(shapeRange.Count, CultureInfo.InvariantCulture);
            }
            catch
            {
                count = 0;
            }

            // Office collections are 1-based, so indexes run from 1 through count inclusive.
            for (int i = 1; i <= count; i++)
            {
                Microsoft.Office.Interop.Excel.Shape shape = null;
                try
                {
                    // A shape whose Item lookup throws is skipped on its own; the loop moves on to
                    // the next index.
                    shape = shapeRange.Item(i);
                }
                catch
                {
                    shape = null;
                }

                if (shape == null) continue;
                lineNumber = Translate2CollectShapeObject(
                    shape,
                    units,
                    lineNumber,
                    (pathPrefix ?? "Selection.ShapeRange") + "[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }

            return lineNumber;
        }

        /// <summary>
        /// Same walk as for a selection, but over every shape on the worksheet; paths read
        /// "Sheet.&lt;name&gt;.Shape[i]", with "?" when the sheet name is null. Returns the input
        /// number unchanged if the sheet, list or Shapes collection is unavailable.
        /// </summary>
        private int Translate2CollectWorksheetObjects(
            Microsoft.Office.Interop.Excel.Worksheet worksheet,
            List<Translate2CellUnit> units,
            int lineNumber)
        {
            if (worksheet == null || units == null) return lineNumber;

            Microsoft.Office.Interop.Excel.Shapes shapes = null;
            try
            {
                shapes = worksheet.Shapes;
            }
            catch
            {
                shapes = null;
            }

            if (shapes == null) return lineNumber;

            int count = 0;
            try
            {
                count = Convert.ToInt32(shapes.Count, CultureInfo.InvariantCulture);
            }
            catch
            {
                count = 0;
            }

            for (int i = 1; i <= count; i++)
            {
                Microsoft.Office.Interop.Excel.Shape shape = null;
                try
                {
                    shape = shapes.Item(i);
                }
                catch
                {
                    shape = null;
                }

                if (shape == null) continue;
                lineNumber = Translate2CollectShapeObject(
                    shape,
                    units,
                    lineNumber,
                    "Sheet." + (worksheet.Name ?? "?") + ".Shape[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }

            return lineNumber;
        }

        /// <summary>
        /// Checks four aspects of one shape in fixed order, text frame, SmartArt, chart, then group
        /// members, and each check has its own try so a failure in one still lets the later ones
        /// run. A shape can therefore add units from more than one aspect, and this order decides
        /// the order of its units in the list.
        /// </summary>
        private int Translate2CollectShapeObject(
            Microsoft.Office.Interop.Excel.Shape shape,
            List<Translate2CellUnit> units,
            int lineNumber,
            string debugPath)
        {
            if (shape == null || units == null) return lineNumber;

            string safeDebugPath = debugPath ?? "Shape";

            try
            {
                // Only frames that report HasText as msoTrue are read; shapes with empty frames
                // add nothing here.
                if (shape.TextFrame2 != null && shape.TextFrame2.HasText == Microsoft.Office.Core.MsoTriState.msoTrue)
                {
                    lineNumber = Translate2AppendObjectTextRangeUnits(
                        shape.TextFrame2.TextRange,
                        units,
                        lineNumber,
                        safeDebugPath + ".Text");
                }
            }
            catch
            {
            }

            try
            {
                if (shape.HasSmartArt == Microsoft.Office.Core.MsoTriState.msoTrue && shape.SmartArt != null)
                {
                    lineNumber = Translate2AppendObjectSmartArtUnits(
                        shape.SmartArt,
                        units,
                        lineNumber,
                        safeDebugPath + ".SmartArt");
                }
            }
            catch
            {
            }

            try
            {
                if (shape.HasChart == Microsoft.Office.Core.MsoTriState.msoTrue && shape.Chart != null)
                {
                    lineNumber = Translate2AppendObjectChartUnits(
                        shape.Chart,
                        units,
                        lineNumber,
                        safeDebugPath + ".Chart");
                }
            }
            catch
            {
            }

            try
            {
                // Group members are handled by recursing into this same method, so nested groups
                // are followed to any depth and paths grow like "Shape[3].Group[2].Group[1].Text".
                // An exception while reading the member count ends the whole group block, while a
                // single failing member is only skipped.
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup && shape.GroupItems != null)
                {
                    int nestedCount = Convert.ToInt32(shape.GroupItems.Count, CultureInfo.InvariantCulture);
                    for (int i = 1; i <= nestedCount; i++)
                    {
                        Microsoft.Office.Interop.Excel.Shape nested = null;
                        try
                        {
                            nested = shape.GroupItems.Item(i);
                        }
                        catch
                        {
                            nested = null;
                        }

                        if (nested == null) continue;
                        lineNumber = Translate2CollectShapeObject(
                            nested,
                            units,
                            lineNumber,
                            safeDebugPath + ".Group[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                    }
                }
            }
            catch
            {
            }

            return lineNumber;
        }

        /// <summary>
        /// Adds one unit per paragraph, so each write-back delegate replaces only its own
        /// paragraph's text and leaves the rest of the frame in place. The range itself is passed
        /// as the last argument, while the chart helpers pass null there.
        /// </summary>
        private int Translate2AppendObjectTextRangeUnits(
            Microsoft.Office.Core.TextRange2 textRange,
            List<Translate2CellUnit> units,
            int lineNumber,
            string debugPath)
        {
            if (textRange == null || units == null) return lineNumber;

            int paragraphCount = 0;
            try
            {
                // A failed count read leaves paragraphCount at 0, which sends control to the
                // whole-range fallback below instead of the loop.
                paragraphCount = Translate2ObjectToInt(textRange.get_Paragraphs().Count);
            }
            catch
            {
                paragraphCount = 0;
            }

            for (int i = 1; i <= paragraphCount; i++)
            {
                Microsoft.Office.Core.TextRange2 paragraph = null;
                try
                {
                    // Arguments (i, 1) take one paragraph starting at paragraph i.
                    paragraph = textRange.get_Paragraphs(i, 1);
                }
                catch
                {
                    paragraph = null;
                }

                if (paragraph == null) continue;
                // Declared inside the loop body, so each delegate captures its own paragraph
                // rather than whichever one the loop reached last.
                Microsoft.Office.Core.TextRange2 targetParagraph = paragraph;
                lineNumber = Translate2AppendObjectPlainTextUnit(
                    Translate2ReadObjectTextRangeText(paragraph),
                    delegate(string translated) { targetParagraph.Text = translated ?? string.Empty; },
                    units,
                    lineNumber,
                    (debugPath ?? "ObjectText") + ".Paragraph[" + i.ToString(CultureInfo.InvariantCulture) + "]",
                    paragraph);
            }

            // When paragraphs were counted, the whole range is not added too; a frame with 3
            // paragraphs yields 3 units, not 4.
            if (paragraphCount > 0) return lineNumber;

            Microsoft.Office.Core.TextRange2 wholeTextRange = textRange;
            // Fallback for a range that reports no paragraphs: the entire text becomes one unit
            // and its delegate overwrites the full range.
            return Translate2AppendObjectPlainTextUnit(
                Translate2NormalizeObjectText(Convert.ToString(textRange.Text)),
                delegate(string translated) { wholeTextRange.Text = translated ?? string.Empty; },
                units,
                lineNumber,
                debugPath ?? "ObjectText",
                textRange);
        }

        /// <summary>
        /// Enumerates every node in AllNodes and sends each node that has text through the
        /// paragraph splitter, so each paragraph of a node becomes its own unit.
        /// </summary>
        private int Translate2AppendObjectSmartArtUnits(
            Microsoft.Office.Core.SmartArt smartArt,
            List<Translate2CellUnit> units,
            int lineNumber,
            string debugPath)
        {
            if (smartArt == null || units == null) return lineNumber;

            int nodeIndex = 0;
            foreach (Microsoft.Office.Core.SmartArtNode node in smartArt.AllNodes)
            {
                // Incremented before the text check, so skipped empty nodes still use up an index
                // and the number in the path matches the node's position in AllNodes; with nodes
                // A, empty, C the paths end in Node[1] and Node[3].
                nodeIndex++;
                try
                {
                    if (node == null || node.TextFrame2 == null || node.TextFrame2.HasText != Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        continue;
                    }

                    lineNumber = Translate2AppendObjectTextRangeUnits(
                        node.TextFrame2.TextRange,
                        units,
                        lineNumber,
                        (debugPath ?? "SmartArt") + ".Node[" + nodeIndex.ToString(CultureInfo.InvariantCulture) + "]");
                }
                catch
                {
                }
            }

            return lineNumber;
        }

        /// <summary>
        /// Collects chart text in a fixed order: chart title, primary category, value and series
        /// axis titles, secondary category and value axis titles, then per-series names, category
        /// labels and data labels. Each helper handles its own errors and hands back the counter
        /// unchanged when it finds nothing.
        /// </summary>
        private int Translate2AppendObjectChartUnits(
            Microsoft.Office.Interop.Excel.Chart chart,
            List<Translate2CellUnit> units,
            int lineNumber,
            string debugPath)
        {
            if (chart == null || units == null) return lineNumber;

            lineNumber = Translate2AppendObjectChartTitleUnit(chart, units, lineNumber, (debugPath ?? "Chart") + ".Title");
            lineNumber = Translate2AppendObjectChartAxisTitleUnit(chart, Microsoft.Office.Interop.Excel.XlAxisType.xlCategory, Microsoft.Office.Interop.Excel.XlAxisGroup.xlPrimary, units, lineNumber, (debugPath ?? "Chart") + ".Axis.Category.Primary");
            lineNumber = Translate2AppendObjectChartAxisTitleUnit(chart, Microsoft.Office.Interop.Excel.XlAxisType.xlValue, Microsoft.Office.Interop.Excel.XlAxisGroup.xlPrimary, units, lineNumber, (debugPath ?? "Chart") + ".Axis.Value.Primary");
            lineNumber = Translate2AppendObjectChartAxisTitleUnit(chart, Microsoft.Office.Interop.Excel.XlAxisType.xlSeriesAxis, Microsoft.Office.Interop.Excel.XlAxisGroup.xlPrimary, units, lineNumber, (debugPath ?? "Chart") + ".Axis.Series.Primary");
            lineNumber = Translate2AppendObjectChartAxisTitleUnit(chart, Microsoft.Office.Interop.Excel.XlAxisType.xlCategory, Microsoft.Office.Interop.Excel.XlAxisGroup.xlSecondary, units, lineNumber, (debugPath ?? "Chart") + ".Axis.Category.Secondary");
            lineNumber = Translate2AppendObjectChartAxisTitleUnit(chart, Microsoft.Office.Interop.Excel.XlAxisType.xlValue, Microsoft.Office.Interop.Excel.XlAxisGroup.xlSecondary, units, lineNumber, (debugPath ?? "Chart") + ".Axis.Value.Secondary");
            lineNumber = Translate2AppendObjectChartSeriesUnits(chart, units, lineNumber, (debugPath ?? "Chart") + ".Series");
            return lineNumber;
        }

        /// <summary>
        /// Adds a unit for the chart title only when the chart reports having a title and its
        /// normalized text is non-empty; any COM error returns the counter unchanged.
        /// </summary>
        private int Translate2AppendObjectChartTitleUnit(
            Microsoft.Office.Interop.Excel.Chart chart,
            List<Translate2CellUnit> units,
            int lineNumber,
            string debugPath)
        {
            try
            {
                if (!Translate2ObjectToBool(chart.HasTitle)) return lineNumber;

                Microsoft.Office.Interop.Excel.ChartTitle title = chart.ChartTitle;
                string text = Translate2NormalizeObjectText(Convert.ToString(title != null ? title.Text : null));
                if (text.Length == 0) return lineNumber;

                Microsoft.Office.Interop.Excel.ChartTitle targetTitle = title;
                return Translate2AppendObjectPlainTextUnit(
                    text,
                    delegate(string translated) { targetTitle.Text = translated ?? string.Empty; },
                    units,
                    lineNumber,
                    debugPath,
                    null);
            }
            catch
            {
                return lineNumber;
            }
        }

        /// <summary>
        /// Adds a unit for one axis title only when the axis exists for that type and group,
        /// resolves to an Axis, reports a title, and that title's normalized text is non-empty.
        /// Every exit, including a thrown exception, returns the counter unchanged.
        /// </summary>
        private int Translate2AppendObjectChartAxisTitleUnit(
            Microsoft.Office.Interop.Excel.Chart chart,
            Microsoft.Office.Interop.Excel.XlAxisType axisType,
            Microsoft.Office.Interop.Excel.XlAxisGroup axisGroup,
            List<Translate2CellUnit> units,
            int lineNumber,
            string debugPath)
        {
            try
            {
                if (!Translate2ObjectToBool(chart.get_HasAxis(axisType, axisGroup))) return lineNumber;

                // Axes returns an object, so the cast guards against a result that is not an Axis.
                Microsoft.Office.Interop.Excel.Axis axis = chart.Axes(axisType, axisGroup) as Microsoft.Office.Interop.Excel.Axis;
                if (axis == null) return lineNumber;
                if (!Translate2ObjectToBool(axis.HasTitle)) return lineNumber;

                Microsoft.Office.Interop.Excel.AxisTitle title = axis.AxisTitle;
                string text = Translate2NormalizeObjectText(Convert.ToString(title != null ? title.Text : null));
                if (text.Length == 0) return lineNumber;

                Microsoft.Office.Interop.Excel.AxisTitle targetTitle = title;
                return Translate2AppendObjectPlainTextUnit(
                    text,
                    delegate(string translated) { targetTitle.Text = translated ?? string.Empty; },
                    units,
                    lineNumber,
                    debugPath,
                    null);
            }
            catch
            {
                return lineNumber;
            }
        }

        /// <summary>
        /// Walks every series of the chart and, for each, adds its name, then its category labels,
        /// then its data labels, so units from one series stay together in the list.
        /// </summary>
        private int Translate2AppendObjectChartSeriesUnits(
            Microsoft.Office.Interop.Excel.Chart chart,
            List<Translate2CellUnit> units,
            int lineNumber,
            string debugPath)
        {
            Microsoft.Office.Interop.Excel.SeriesCollection seriesCollection = null;
            try
            {
                // Passing Type.Missing asks for the whole collection instead of one series.
                seriesCollection = chart.SeriesCollection(Type.Missing) as Microsoft.Office.Interop.Excel.SeriesCollection;
            }
            catch
            {
                seriesCollection = null;
            }

            if (seriesCollection == null) return lineNumber;

            int seriesCount = Translate2ObjectToInt(seriesCollection.Count);
            for (int i = 1; i <= seriesCount; i++)
            {
                Microsoft.Office.Interop.Excel.Series series = null;
                try
                {
                    series = seriesCollection.Item(i) as Microsoft.Office.Interop.Excel.Series;
                }
                catch
                {
                    series = null;
                }

                if (series == null) continue;

                // The name has its own try so a failure reading or normalizing it still lets the
                // category and data-label steps run for this series.
                try
                {
                    string seriesName = Translate2NormalizeObjectText(Convert.ToString(series.Name));
                    // Series with an empty normalized name add no name unit.
                    if (seriesName.Length > 0)
                    {
                        Microsoft.Office.Interop.Excel.Series targetSeries = series;
                        lineNumber = Translate2AppendObjectPlainTextUnit(
                            seriesName,
                            delegate(string translated) { targetSeries.Name = translated ?? string.Empty; },
                            units,
                            lineNumber,
                            (debugPath ?? "Chart.Series") + "[" + i.ToString(CultureInfo.InvariantCulture) + "].Name",
                            null);
                    }
                }
                catch
                {
                }

                lineNumber = Translate2AppendObjectSeriesCategoryLabelUnits(
                    series,
                    units,
                    lineNumber,
                    (debugPath ?? "Chart.Series") + "[" + i.ToString(CultureInfo.InvariantCulture) + "].Category");

                lineNumber = Translate2AppendObjectSeriesDataLabelUnits(
                    series,
                    units,
                    lineNumber,
                    (debugPath ?? "Chart.Series") + "[" + i.ToString(CultureInfo.InvariantCulture) + "].DataLabel");
            }

            return lineNumber;
        }

        /// <summary>
        /// XValues may come back as an array or as a single value, and both shapes are handled; the
        /// counter is returned unchanged if XValues cannot be read.
        /// </summary>
        private int Translate2AppendObjectSeriesCategoryLabelUnits(
            Microsoft.Office.Interop.Excel.Series series,
            List<Translate2CellUnit> units,
            int lineNumber,
            string debugPath)
        {
            if (series == null) return lineNumber;

            object xValues = null;
            try
            {
                xValues = series.XValues;
            }
            catch
            {
                return lineNumber;
            }

            Array xValueArray = xValues as Array;
            if (xValueArray != null)
            {
                // Uses the array's own bounds instead of assuming 0-based, and the same index j is
                // later used to write the value back.
                for (int j = xValueArray.GetLowerBound(0); j <= xValueArray.GetUpperBound(0); j++)
                {
                    object value = xValueArray.GetValue(j);
                    // Only string entries are translatable; numbers or dates among the categories
                    // are skipped without using up a unit.
                    if (!(value is string)) continue;

                    string text = Translate2NormalizeObjectText(Convert.ToString(value));
                    if (text.Length == 0) continue;
                    // Entries that Translate2ObjectLooksLikeFormula accepts are left alone so they
                    // are not sent for translation.
                    if (Translate2ObjectLooksLikeFormula(text)) continue;

                    // Copied into loop-scoped locals so each delegate writes back to its own
                    // position; for XValues {1:"North", 2:42, 3:"South"} two units are added,
                    // writing to indexes 1 and 3.
                    int entryIndex = j;
                    Microsoft.Office.Interop.Excel.Series targetSeries = series;
                    lineNumber = Translate2AppendObjectPlainTextUnit(
                        text,
                        delegate(string translated) { Translate2SetObjectSeriesXValue(targetSeries, entryIndex, translated ?? string.Empty); },
                        units,
                        lineNumber,
                        (debugPath ?? "Chart.Series.Category") + "[" + j.ToString(CultureInfo.InvariantCulture) + "]",
                        null);
                }

                return lineNumber;
            }

            // Scalar case: a single string value becomes one unit whose delegate replaces the
            // whole XValues through Translate2SetObjectSeriesXValues; any other scalar type adds
            // nothing.
            if (!(xValues is string)) return lineNumber;
            string singleText = Translate2NormalizeObjectText(Convert.ToString(xValues));
            if (singleText.Length == 0) return lineNumber;
            if (Translate2ObjectLooksLikeFormula(singleText)) return lineNumber;

            Microsoft.Office.Interop.Excel.Series singleTargetSeries = series;
            return Translate2AppendObjectPlainTextUnit(
                singleText,
                delegate(string translated) { Translate2SetObjectSeriesXValues(singleTargetSeries, translated ?? string.Empty); },
                units,
                lineNumber,
                (debugPath ?? "Chart.Series.Category"),
                null);
        }
    }
}
