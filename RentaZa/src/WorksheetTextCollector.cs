/*
 * Gathers text from an Excel workbook, one worksheet or a selected range into numbered lines, each
 * tied to a callback that writes a replacement string back into the same Excel object. Sources are
 * sheet names, text cells, shape text frames, SmartArt nodes, and chart titles, axis titles,
 * series names, category labels and data labels. A running line number is passed into each
 * collecting helper and handed back, so numbering stays consecutive across sheets and object
 * kinds. AppendMappedLine writes "Line-N: text" to the report buffer and records the TextLine.
 * Cell paths can swap line breaks for placeholder tokens that the write-back callbacks turn back
 * into breaks. Most Excel reads sit in their own try/catch, so an unreadable object is skipped
 * while the walk goes on.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using CalraTor.OfficeAddins.Core;
using Shape = Microsoft.Office.Interop.Excel.Shape;

namespace RentaZa
{
    internal sealed partial class WorksheetTextCollector
    {
        /// <summary>
        /// Placeholders for carriage return, line feed and vertical tab. With preserveBreakTokens
        /// set, NormalizeCellSelectionText puts them in place of those characters in cell text so
        /// the breaks survive as plain text, and DecodeBreakTokens restores them when a replacement
        /// is written back.
        /// </summary>
        private const string InlineTokenCr13 = "__PB_CR13__";
        private const string InlineTokenLf10 = "__PB_LF10__";
        private const string InlineTokenVt11 = "__PB_VT11__";

        /// <summary>
        /// May be null; Collect reads ActiveWorkbook through a null-conditional and reports that no
        /// workbook is open instead of throwing.
        /// </summary>
        private readonly Application _application;

        internal WorksheetTextCollector(Application application)
        {
            _application = application;
        }

        internal TextCollectionResult Collect(bool preserveBreakTokens = false)
        {
            var workbook = _application?.ActiveWorkbook;
            if (workbook == null)
            {
                return new TextCollectionResult
                {
                    Output = "No active workbook is open.",
                    Lines = new List<TextLine>()
                };
            }

            var buffer = new StringBuilder();
            var lines = new List<TextLine>();
            var lineNumber = 1;

            foreach (Worksheet worksheet in workbook.Worksheets)
            {
                lineNumber = CollectWorksheetInternal(worksheet, buffer, lines, lineNumber, preserveBreakTokens);
            }

            if (buffer.Length == 0)
            {
                buffer.Append("(no text found)");
            }

            return new TextCollectionResult
            {
                Output = buffer.ToString(),
                Lines = lines
            };
        }

        /// <summary>
        /// Numbering restarts at 1 for the single sheet. The line number returned by
        /// CollectWorksheetInternal is not needed here, so it is dropped.
        /// </summary>
        internal TextCollectionResult CollectWorksheet(Worksheet worksheet, bool preserveBreakTokens = false)
        {
            if (worksheet == null)
            {
                return new TextCollectionResult
                {
                    Output = "No active worksheet is selected.",
                    Lines = new List<TextLine>()
                };
            }

            var buffer = new StringBuilder();
            var lines = new List<TextLine>();
            CollectWorksheetInternal(worksheet, buffer, lines, 1, preserveBreakTokens);
            if (buffer.Length == 0)
            {
                buffer.Append("(no text found)");
            }

            return new TextCollectionResult
            {
                Output = buffer.ToString(),
                Lines = lines
            };
        }

        /// <summary>
        /// Convenience overload that keeps line breaks flattened to spaces.
        /// </summary>
        internal TextCollectionResult CollectSelection(Range selectionRange)
        {
            return CollectSelection(selectionRange, false);
        }

        /// <summary>
        /// Only the range's cells are read: unlike worksheet collection there is no sheet header,
        /// no sheet-name line and no shapes.
        /// </summary>
        internal TextCollectionResult CollectSelection(Range selectionRange, bool preserveBreakTokens)
        {
            if (selectionRange == null)
            {
                return new TextCollectionResult
                {
                    Output = "No cells are selected.",
                    Lines = new List<TextLine>()
                };
            }

            var buffer = new StringBuilder();
            var lines = new List<TextLine>();
            CollectRangeCells(selectionRange, buffer, lines, 1, preserveBreakTokens);
            if (buffer.Length == 0)
            {
                buffer.Append("(no text found)");
            }

            return new TextCollectionResult
            {
                Output = buffer.ToString(),
                Lines = lines
            };
        }

        /// <summary>
        /// Per sheet, the order is: an unnumbered "[Sheet i: name]" header, the sheet name as a
        /// numbered line, then cells, then shapes, then a blank separator. An exception records an
        /// error note in the buffer and returns the number reached so far, so Collect moves on to
        /// the next sheet.
        /// </summary>
        private int CollectWorksheetInternal(Worksheet worksheet, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber, bool preserveBreakTokens)
        {
            try
            {
                var sheetName = worksheet?.Name ?? "Sheet";
                buffer.AppendLine(string.Format("[Sheet {0}: {1}]", worksheet.Index, sheetName));
                // The sheet name is itself a translatable line; its callback renames the sheet
                // with the trimmed replacement, or an empty string when null is passed.
                lineNumber = AppendMappedLine(buffer, lines, lineNumber, sheetName, delegate (string translated)
                {
                    if (worksheet != null)
                    {
                        worksheet.Name = (translated ?? string.Empty).Trim();
                    }
                });

                lineNumber = CollectWorksheetCells(worksheet, buffer, lines, lineNumber, preserveBreakTokens);
                lineNumber = CollectWorksheetShapes(worksheet, buffer, lines, lineNumber);
                buffer.AppendLine();
            }
            catch (Exception ex)
            {
                buffer.AppendLine("[Error reading worksheet: " + ex.Message + "]");
            }

            return lineNumber;
        }

        /// <summary>
        /// The single place where lines are numbered. Text that normalizes to empty is dropped
        /// without using up a number. Otherwise the line is written and recorded, and N+1 is
        /// returned: "  Total\r\nSales " at 7 gives "Line-7: Total Sales" and returns 8. Break
        /// tokens contain no CR, LF, VT or tab, so tokenized cell text passes through unchanged
        /// apart from space collapsing.
        /// </summary>
        private static int AppendMappedLine(StringBuilder buffer, ICollection<TextLine> lines, int lineNumber, string sourceText, Action<string> applyAction)
        {
            var normalized = NormalizeText(sourceText);
            if (normalized.Length == 0)
            {
                return lineNumber;
            }

            buffer.Append("Line-").Append(lineNumber).Append(": ").AppendLine(normalized);
            lines.Add(new TextLine(lineNumber, normalized, applyAction));
            return lineNumber + 1;
        }

        /// <summary>
        /// Reads the whole used range at once through Value2. For several cells this yields a
        /// 1-based object[,]; for a single cell it yields the bare value, and that case is handled
        /// separately below.
        /// </summary>
        private int CollectWorksheetCells(Worksheet worksheet, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber, bool preserveBreakTokens)
        {
            var usedRange = worksheet?.UsedRange;
            if (usedRange == null)
            {
                return lineNumber;
            }

            object rangeValue = null;
            object[,] valueGrid = null;
            try
            {
                // If the bulk read throws, it is treated as no grid and goes to the single-value
                // branch.
                rangeValue = usedRange.Value2;
                valueGrid = rangeValue as object[,];
            }
            catch
            {
                rangeValue = null;
                valueGrid = null;
            }

            // Reached for a one-cell used range or when the bulk read failed. Text goes through as
            // one line unless the cell holds a formula; no text falls back to reading each cell by
            // address. Example: a sheet with only "Hi" in A1 has UsedRange A1, and Value2 returns
            // "Hi".
            if (valueGrid == null)
            {
                var singleValue = NormalizeCellSelectionText(Convert.ToString(rangeValue), preserveBreakTokens);
                if (singleValue.Length > 0)
                {
                    // A formula cell is left out, as in the loop below and in CollectRangeCells.
                    if (IsFormulaCell(usedRange))
                    {
                        return lineNumber;
                    }

                    // Captured in a local so the callback writes to this exact range when it runs
                    // later.
                    var rangeTarget = usedRange;
                    lineNumber = AppendMappedLine(buffer, lines, lineNumber, singleValue, delegate (string translated)
                    {
                        rangeTarget.Value2 = preserveBreakTokens ? DecodeBreakTokens(translated ?? string.Empty) : (translated ?? string.Empty);
                    });
                }
                else
                {
                    // Cell-by-cell read, used when the bulk read gave no text to work with.
                    lineNumber = CollectWorksheetCellsByAddress(usedRange, buffer, lines, lineNumber, preserveBreakTokens);
                }
                return lineNumber;
            }

            // Both dimensions of the Value2 grid start at 1, so the loops run from 1 through the
            // length inclusive.
            var rowCount = valueGrid.GetLength(0);
            var columnCount = valueGrid.GetLength(1);

            for (var row = 1; row <= rowCount; row++)
            {
                for (var column = 1; column <= columnCount; column++)
                {
                    var value = valueGrid[row, column];
                    // Only string values are candidates. Numbers, dates (doubles in Value2),
                    // booleans and error codes are skipped.
                    if (!(value is string))
                    {
                        continue;
                    }

                    var normalized = NormalizeCellSelectionText(Convert.ToString(value), preserveBreakTokens);
                    if (normalized.Length == 0)
                    {
                        continue;
                    }

                    Range target;
                    try
                    {
                        // Cells is relative to the used range's top-left corner, so grid position
                        // [1,1] of a used range B3:D5 is cell B3.
                        target = (Range)usedRange.Cells[row, column];
                    }
                    catch
                    {
                        continue;
                    }

                    // Checked only after the text tests, so HasFormula is asked only of cells that
                    // carry text.
                    if (IsFormulaCell(target))
                    {
                        continue;
                    }

                    // target is declared inside the loop body, so each callback keeps its own
                    // cell.
                    lineNumber = AppendMappedLine(buffer, lines, lineNumber, normalized, delegate (string translated)
                    {
                        target.Value2 = preserveBreakTokens ? DecodeBreakTokens(translated ?? string.Empty) : (translated ?? string.Empty);
                    });
                }
            }

            return lineNumber;
        }

        /// <summary>
        /// Asks Excel for each cell separately, which costs one call per cell. There is no
        /// string-type filter here: any value whose Convert.ToString is not blank becomes a line.
        /// </summary>
        private int CollectWorksheetCellsByAddress(Range usedRange, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber, bool preserveBreakTokens)
        {
            int rowCount;
            int columnCount;
            try
            {
                rowCount = usedRange.Rows.Count;
                columnCount = usedRange.Columns.Count;
            }
            catch
            {
                return lineNumber;
            }

            for (var row = 1; row <= rowCount; row++)
            {
                for (var column = 1; column <= columnCount; column++)
                {
                    // A cell that fails to read or convert is skipped alone; the rest of the range
                    // is still visited.
                    try
                    {
                        var target = (Range)usedRange.Cells[row, column];
                        var cellText = NormalizeCellSelectionText(Convert.ToString(target.Value2), preserveBreakTokens);
                        if (cellText.Length == 0)
                        {
                            continue;
                        }

                        lineNumber = AppendMappedLine(buffer, lines, lineNumber, cellText, delegate (string translated)
                        {
                            target.Value2 = preserveBreakTokens ? DecodeBreakTokens(translated ?? string.Empty) : (translated ?? string.Empty);
                        });
                    }
                    catch
                    {
                        continue;
                    }
                }
            }

            return lineNumber;
        }

        /// <summary>
        /// Same bulk-read approach as CollectWorksheetCells, applied to an arbitrary range. There
        /// is no cell-by-cell fallback, and the formula check here comes before normalization.
        /// </summary>
        private int CollectRangeCells(Range range, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber, bool preserveBreakTokens = false)
        {
            if (range == null)
            {
                return lineNumber;
            }

            object rangeValue = null;
            object[,] valueGrid = null;
            try
            {
                rangeValue = range.Value2;
                valueGrid = rangeValue as object[,];
            }
            catch
            {
                rangeValue = null;
                valueGrid = null;
            }

            // A one-cell selection gives a scalar Value2, which is taken as a single line for the
            // whole range.
            if (valueGrid == null)
            {
                var singleCell = NormalizeCellSelectionText(Convert.ToString(rangeValue), preserveBreakTokens);
                if (singleCell.Length == 0)
                {
                    return lineNumber;
                }

                var rangeTarget = range;
                return AppendMappedLine(buffer, lines, lineNumber, singleCell, delegate (string translated)
                {
                    rangeTarget.Value2 = preserveBreakTokens ? DecodeBreakTokens(translated ?? string.Empty) : (translated ?? string.Empty);
                });
            }

            var rowCount = valueGrid.GetLength(0);
            var columnCount = valueGrid.GetLength(1);

            for (var row = 1; row <= rowCount; row++)
            {
                for (var column = 1; column <= columnCount; column++)
                {
                    var value = valueGrid[row, column];
                    if (!(value is string))
                    {
                        continue;
                    }

                    Range target;
                    try
                    {
                        target = (Range)range.Cells[row, column];
                    }
                    catch
                    {
                        continue;
                    }

                    if (IsFormulaCell(target))
                    {
                        continue;
                    }

                    var normalized = NormalizeCellSelectionText(Convert.ToString(value), preserveBreakTokens);
                    if (normalized.Length == 0)
                    {
                        continue;
                    }

                    lineNumber = AppendMappedLine(buffer, lines, lineNumber, normalized, delegate (string translated)
                    {
                        target.Value2 = preserveBreakTokens ? DecodeBreakTokens(translated ?? string.Empty) : (translated ?? string.Empty);
                    });
                }
            }

            return lineNumber;
        }

        /// <summary>
        /// Shapes are indexed from 1. A shape that cannot be fetched is skipped, and the loop moves
        /// on to the next index.
        /// </summary>
        private int CollectWorksheetShapes(Worksheet worksheet, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            var shapes = worksheet?.Shapes;
            if (shapes == null)
            {
                return lineNumber;
            }

            for (var index = 1; index <= shapes.Count; index++)
            {
                Shape shape;
                try
                {
                    shape = shapes.Item(index);
                }
                catch
                {
                    continue;
                }

                lineNumber = CollectShape(shape, buffer, lines, lineNumber);
            }

            return lineNumber;
        }

        /// <summary>
        /// Four independent probes, each with its own try, so one shape can add text, SmartArt,
        /// chart and group lines in that order, and a failure in one probe does not stop the
        /// others.
        /// </summary>
        private int CollectShape(Shape shape, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            if (shape == null)
            {
                return lineNumber;
            }

            try
            {
                if (shape.TextFrame2 != null && shape.TextFrame2.HasText == MsoTriState.msoTrue)
                {
                    lineNumber = AppendTextRange(shape.TextFrame2.TextRange, buffer, lines, lineNumber);
                }
            }
            catch
            {
            }

            try
            {
                if (shape.HasSmartArt == MsoTriState.msoTrue && shape.SmartArt != null)
                {
                    lineNumber = AppendSmartArt(shape.SmartArt, buffer, lines, lineNumber);
                }
            }
            catch
            {
            }

            try
            {
                if (shape.HasChart == MsoTriState.msoTrue && shape.Chart != null)
                {
                    lineNumber = AppendChart(shape.Chart, buffer, lines, lineNumber);
                }
            }
            catch
            {
            }

            try
            {
                // Group members go through CollectShape recursively, depth first, so shapes in
                // nested groups are numbered in the place of their parent group.
                if (shape.Type == MsoShapeType.msoGroup && shape.GroupItems != null)
                {
                    for (var index = 1; index <= shape.GroupItems.Count; index++)
                    {
                        var grouped = shape.GroupItems.Item(index);
                        lineNumber = CollectShape(grouped, buffer, lines, lineNumber);
                    }
                }
            }
            catch
            {
            }

            return lineNumber;
        }

        /// <summary>
        /// Emits one line per paragraph so each paragraph can be replaced on its own.
        /// get_Paragraphs(-1, -1) returns the full collection for counting, and
        /// get_Paragraphs(index, 1) returns a single paragraph. If the count cannot be read, ToInt
        /// yields 0 and the loop does not run.
        /// </summary>
        private int AppendTextRange(TextRange2 textRange, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            var paragraphs = textRange?.get_Paragraphs(-1, -1);
            var paragraphCount = ToInt(paragraphs?.Count);
            for (var index = 1; index <= paragraphCount; index++)
            {
                TextRange2 paragraph;
                try
                {
                    paragraph = textRange.get_Paragraphs(index, 1);
                }
                catch
                {
                    continue;
                }

                // Built from the paragraph's runs by ReadTextRangeText and already normalized; an
                // empty paragraph is skipped.
                var sourceText = ReadTextRangeText(paragraph);
                if (sourceText.Length == 0)
                {
                    continue;
                }

                TextRange2 target = paragraph;
                lineNumber = AppendMappedLine(buffer, lines, lineNumber, sourceText, delegate (string translated)
                {
                    target.Text = translated ?? string.Empty;
                });
            }

            // With no paragraphs counted, the whole range's text becomes one line, and its
            // callback replaces all of it.
            if (paragraphCount == 0)
            {
                var plain = NormalizeText(textRange?.Text);
                if (plain.Length > 0)
                {
                    TextRange2 target = textRange;
                    lineNumber = AppendMappedLine(buffer, lines, lineNumber, plain, delegate (string translated)
                    {
                        target.Text = translated ?? string.Empty;
                    });
                }
            }

            return lineNumber;
        }

        /// <summary>
        /// Each node's text goes through AppendTextRange, so nodes are split by paragraph as well.
        /// A node that throws is skipped, but an exception from AllNodes itself propagates to
        /// CollectShape's catch.
        /// </summary>
        private int AppendSmartArt(SmartArt smartArt, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            foreach (SmartArtNode node in smartArt.AllNodes)
            {
                try
                {
                    if (node?.TextFrame2 == null || node.TextFrame2.HasText != MsoTriState.msoTrue)
                    {
                        continue;
                    }

                    lineNumber = AppendTextRange(node.TextFrame2.TextRange, buffer, lines, lineNumber);
                }
                catch
                {
                }
            }

            return lineNumber;
        }

        /// <summary>
        /// The fixed order here sets the line numbers within a chart: chart title, then primary
        /// category, value and series-axis titles, then secondary category and value titles, then
        /// the series.
        /// </summary>
        private int AppendChart(Chart chart, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            if (chart == null)
            {
                return lineNumber;
            }

            lineNumber = AppendChartTitle(chart, buffer, lines, lineNumber);
            lineNumber = AppendChartAxisTitle(chart, XlAxisType.xlCategory, XlAxisGroup.xlPrimary, buffer, lines, lineNumber);
            lineNumber = AppendChartAxisTitle(chart, XlAxisType.xlValue, XlAxisGroup.xlPrimary, buffer, lines, lineNumber);
            lineNumber = AppendChartAxisTitle(chart, XlAxisType.xlSeriesAxis, XlAxisGroup.xlPrimary, buffer, lines, lineNumber);
            lineNumber = AppendChartAxisTitle(chart, XlAxisType.xlCategory, XlAxisGroup.xlSecondary, buffer, lines, lineNumber);
            lineNumber = AppendChartAxisTitle(chart, XlAxisType.xlValue, XlAxisGroup.xlSecondary, buffer, lines, lineNumber);
            lineNumber = AppendChartSeries(chart, buffer, lines, lineNumber);

            return lineNumber;
        }

        /// <summary>
        /// HasTitle comes back as an object, so ToBool turns it into a flag, with false when it
        /// cannot be read. Any exception returns the line number unchanged.
        /// </summary>
        private int AppendChartTitle(Chart chart, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            try
            {
                if (!ToBool(chart.HasTitle))
                {
                    return lineNumber;
                }

                var title = chart.ChartTitle;
                var normalizedTitle = NormalizeText(Convert.ToString(title?.Text));
                if (normalizedTitle.Length == 0)
                {
                    return lineNumber;
                }

                var target = title;
                return AppendMappedLine(buffer, lines, lineNumber, normalizedTitle, delegate (string translated)
                {
                    target.Text = translated ?? string.Empty;
                });
            }
            catch
            {
                return lineNumber;
            }
        }

        /// <summary>
        /// Each axis is checked with HasAxis before Axes is called. A missing axis, a result that
        /// is not an Axis, or a missing title adds nothing.
        /// </summary>
        private int AppendChartAxisTitle(Chart chart, XlAxisType axisType, XlAxisGroup axisGroup, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            try
            {
                if (!ToBool(chart.HasAxis[axisType, axisGroup]))
                {
                    return lineNumber;
                }

                var axis = chart.Axes(axisType, axisGroup) as Axis;
                if (axis == null || !ToBool(axis.HasTitle))
                {
                    return lineNumber;
                }

                var axisTitle = axis.AxisTitle;
                var normalizedTitle = NormalizeText(Convert.ToString(axisTitle?.Text));
                if (normalizedTitle.Length == 0)
                {
                    return lineNumber;
                }

                var target = axisTitle;
                return AppendMappedLine(buffer, lines, lineNumber, normalizedTitle, delegate (string translated)
                {
                    target.Text = translated ?? string.Empty;
                });
            }
            catch
            {
                return lineNumber;
            }
        }

        /// <summary>
        /// For each series the order is: name, then category labels, then data labels. The
        /// parameterless SeriesCollection() call returns the whole collection.
        /// </summary>
        private int AppendChartSeries(Chart chart, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            SeriesCollection seriesCollection;
            try
            {
                seriesCollection = chart.SeriesCollection() as SeriesCollection;
            }
            catch
            {
                return lineNumber;
            }

            if (seriesCollection == null)
            {
                return lineNumber;
            }

            var count = ToInt(seriesCollection.Count);
            for (var index = 1; index <= count; index++)
            {
                Series series;
                try
                {
                    series = seriesCollection.Item(index);
                }
                catch
                {
                    continue;
                }

                try
                {
                    // The name has its own try, so a name that cannot be read does not stop the
                    // label passes below.
                    var normalizedName = NormalizeText(Convert.ToString(series?.Name));
                    if (normalizedName.Length > 0)
                    {
                        var targetSeries = series;
                        lineNumber = AppendMappedLine(buffer, lines, lineNumber, normalizedName, delegate (string translated)
                        {
                            targetSeries.Name = translated ?? string.Empty;
                        });
                    }
                }
                catch
                {
                }

                lineNumber = AppendSeriesCategoryLabels(series, buffer, lines, lineNumber);
                lineNumber = AppendSeriesDataLabels(series, buffer, lines, lineNumber);
            }

            return lineNumber;
        }

        /// <summary>
        /// XValues is either an array of category values or a single value. The array bounds are
        /// read from the array rather than assumed. String entries that look like formulas are
        /// skipped.
        /// </summary>
        private int AppendSeriesCategoryLabels(Series series, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            if (series == null)
            {
                return lineNumber;
            }

            object xValues;
            try
            {
                xValues = series.XValues;
            }
            catch
            {
                return lineNumber;
            }

            var valueArray = xValues as Array;
            if (valueArray != null)
            {
                for (var index = valueArray.GetLowerBound(0); index <= valueArray.GetUpperBound(0); index++)
                {
                    var raw = valueArray.GetValue(index);
                    if (!(raw is string))
                    {
                        continue;
                    }

                    var normalized = NormalizeText(Convert.ToString(raw));
                    if (normalized.Length == 0 || LooksLikeFormula(normalized))
                    {
                        continue;
                    }

                    // The for-loop variable is one variable shared by all iterations, so it is
                    // copied here. Otherwise every callback would see the index value left after
                    // the loop ended.
                    var entryIndex = index;
                    var targetSeries = series;
                    lineNumber = AppendMappedLine(buffer, lines, lineNumber, normalized, delegate (string translated)
                    {
                        SetSeriesXValue(targetSeries, entryIndex, translated ?? string.Empty);
                    });
                }

                return lineNumber;
            }

            // A value that is neither an array nor a string, such as null or a number, adds
            // nothing.
            if (!(xValues is string))
            {
                return lineNumber;
            }

            var singleText = NormalizeText(Convert.ToString(xValues));
            if (singleText.Length == 0 || LooksLikeFormula(singleText))
            {
                return lineNumber;
            }

            var singleTarget = series;
            return AppendMappedLine(buffer, lines, lineNumber, singleText, delegate (string translated)
            {
                SetSeriesXValues(singleTarget, translated ?? string.Empty);
            });
        }

        /// <summary>
        /// Lines come only from series that report data labels, one for each point whose label text
        /// is not blank. An exception outside the inner tries ends the pass for the remaining
        /// points of this series.
        /// </summary>
        private int AppendSeriesDataLabels(Series series, StringBuilder buffer, ICollection<TextLine> lines, int lineNumber)
        {
            if (series == null)
            {
                return lineNumber;
            }

            try
            {
                if (!ToBool(series.HasDataLabels))
                {
                    return lineNumber;
                }

                var points = series.Points() as Points;
                var count = ToInt(points?.Count);
                for (var index = 1; index <= count; index++)
                {
                    Point point = null;
                    try
                    {
                        point = points.Item(index);
                    }
                    catch
                    {
                        continue;
                    }

                    DataLabel dataLabel = null;
                    try
                    {
                        dataLabel = point.DataLabel;
                    }
                    catch
                    {
                        dataLabel = null;
                    }

                    var sourceText = NormalizeText(Convert.ToString(dataLabel?.Text));
                    if (sourceText.Length == 0)
                    {
                        continue;
                    }

                    DataLabel target = dataLabel;
                    lineNumber = AppendMappedLine(buffer, lines, lineNumber, sourceText, delegate (string translated)
                    {
                        target.Text = translated ?? string.Empty;
                    });
                }
            }
            catch
            {
            }

            return lineNumber;
        }

        /// <summary>
        /// Convert.ToInt32 maps null to 0, and a value that cannot be converted also gives 0, so
        /// loops bounded by this count simply do not run.
        /// </summary>
        private static int ToInt(object value)
        {
            try
            {
                return Convert.ToInt32(value);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Convert.ToBoolean maps null to false, so a null HasFormula counts as no formula, and so
        /// does a read that throws.
        /// </summary>
        private static bool IsFormulaCell(Range cell)
        {
            try
            {
                return cell != null && ToBool(cell.HasFormula);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Null or unconvertible values yield false, so a flag that cannot be read means "absent".
        /// </summary>
        private static bool ToBool(object value)
        {
            try
            {
                return Convert.ToBoolean(value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Leading "=" after spaces, or a "!" anywhere, marks the text as formula-like; so
        /// "=Sheet1!A1" is skipped, and so is a plain label such as "Wow!".
        /// </summary>
        private static bool LooksLikeFormula(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var trimmed = value.TrimStart();
            return trimmed.StartsWith("=", StringComparison.Ordinal) || trimmed.Contains("!");
        }

        /// <summary>
        /// Re-reads the current XValues, copies them into a zero-based object array, replaces one
        /// entry and assigns the whole array back. With lower bound 1 and values {"A","B","C"},
        /// index 2 sets values[1], giving {"A","new","C"}. An index outside the fresh array, or any
        /// failure, leaves the series unchanged.
        /// </summary>
        private static void SetSeriesXValue(Series series, int index, string value)
        {
            if (series == null)
            {
                return;
            }

            try
            {
                var storage = series.XValues as Array;
                if (storage == null)
                {
                    return;
                }

                // Bounds are checked against the array just read, since the index was recorded at
                // collection time and the values may have changed since.
                if (index < storage.GetLowerBound(0) || index > storage.GetUpperBound(0))
                {
                    return;
                }

                var length = storage.Length;
                var lowerBound = storage.GetLowerBound(0);
                var values = new object[length];
                for (var offset = 0; offset < length; offset++)
                {
                    values[offset] = storage.GetValue(lowerBound + offset);
                }

                values[index - lowerBound] = value ?? string.Empty;
                series.XValues = values;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Write-back for the single-string category case; the whole XValues is replaced by the
        /// string, and a failure is ignored.
        /// </summary>
        private static void SetSeriesXValues(Series series, string value)
        {
            if (series == null)
            {
                return;
            }

            try
            {
                series.XValues = value ?? string.Empty;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Joins the text of every run, then normalizes it. A run that cannot be read is left out
        /// of the result. With no runs counted, the range's own Text is used.
        /// </summary>
        private static string ReadTextRangeText(TextRange2 textRange)
        {
            if (textRange == null)
            {
                return string.Empty;
            }

            var runCount = ToInt(textRange.get_Runs(-1, -1)?.Count);
            if (runCount <= 0)
            {
                return NormalizeText(textRange.Text);
            }

            var buffer = new StringBuilder();
            for (var run = 1; run <= runCount; run++)
            {
                try
                {
                    buffer.Append(textRange.get_Runs(run, 1).Text);
                }
                catch
                {
                }
            }

            return NormalizeText(buffer.ToString());
        }

        /// <summary>
        /// Turns CR, LF, VT and tab into spaces, trims, then repeatedly collapses double spaces.
        /// "A\r\n\tB" becomes "A   B", one pass gives "A  B", and a second gives "A B". Null or
        /// whitespace-only input gives an empty string.
        /// </summary>
        private static string NormalizeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var normalized = text
                .Replace("\r", " ")
                .Replace("\n", " ")
                .Replace("\x0B", " ")
                .Replace("\t", " ")
                .Trim();

            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized;
        }

        /// <summary>
        /// Without preserveBreakTokens this is plain NormalizeText. With it, only the outer
        /// whitespace is trimmed, and each CR, LF and VT becomes its token while tabs and inner
        /// spaces stay, so "A\r\nB" becomes "A" + InlineTokenCr13 + InlineTokenLf10 + "B".
        /// </summary>
        private static string NormalizeCellSelectionText(string text, bool preserveBreakTokens)
        {
            if (!preserveBreakTokens)
            {
                return NormalizeText(text);
            }

            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            var trimmed = text.Trim();
            if (trimmed.Length == 0)
            {
                return string.Empty;
            }

            return trimmed
                .Replace("\r", InlineTokenCr13)
                .Replace("\n", InlineTokenLf10)
                .Replace("\x0B", InlineTokenVt11);
        }

        /// <summary>
        /// Reverses the token substitution; a token that a replacement text altered stays as
        /// literal text. Null or empty input gives an empty string.
        /// </summary>
        private static string DecodeBreakTokens(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text
                .Replace(InlineTokenCr13, "\r")
                .Replace(InlineTokenLf10, "\n")
                .Replace(InlineTokenVt11, "\x0B");
        }
    }
}
