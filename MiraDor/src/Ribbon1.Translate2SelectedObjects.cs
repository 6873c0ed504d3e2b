/*
 * Probes a Word selection through COM and gathers translatable units from it. Predicate helpers
 * check for floating or child shapes, table cells, a non-empty span, inline charts or SmartArt, or
 * an object selection type, and each turns a COM exception into false or zero. Collector helpers
 * walk table cells and inline shapes by 1-based index. They take a running line number and return
 * it advanced, so a caller must feed each result into the next call. Inline shapes get a path
 * string built from a prefix and the index, such as "Selection.InlineShape[2]".
 */
using System.Collections.Generic;
using System.Globalization;
using Word = Microsoft.Office.Interop.Word;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Reports true when either the selection's ShapeRange or its late-bound ChildShapeRange
        /// holds at least one shape.
        /// </summary>
        private static bool HasSelectedShapesTranslate2(Word.Selection selection)
        {
            Word.ShapeRange shapes = null;
            // A throwing ShapeRange read counts as no shapes, so the method still goes on to check
            // child shapes below.
            try
            {
                shapes = selection?.ShapeRange;
            }
            catch
            {
                shapes = null;
            }

            try
            {
                if (shapes != null && shapes.Count > 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                // ChildShapeRange is reached through dynamic, so a missing member or failed call
                // lands in the empty catch and the method falls through to false; the untyped
                // Count is normalised with Translate2ToInt before comparing.
                dynamic childShapes = selection != null ? ((dynamic)selection).ChildShapeRange : null;
                if (childShapes != null && Translate2ToInt(childShapes.Count) > 0)
                {
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool HasSelectedTableCellsTranslate2(Word.Selection selection)
        {
            try
            {
                // A selection that touches a table yields a Cells count above zero, while any COM
                // error here is reported as no cells.
                return selection?.Range?.Cells != null && selection.Range.Cells.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private static bool HasNonEmptySelectionTranslate2(Word.Selection selection)
        {
            try
            {
                // A collapsed insertion point has equal ends, for example Start 10 and End 10, and
                // so counts as empty.
                return selection?.Range != null && selection.Range.Start != selection.Range.End;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports true only if some inline shape in the selected range carries a chart or
        /// SmartArt; other inline pictures do not count.
        /// </summary>
        private static bool HasSelectedInlineSupportedObjectsTranslate2(Word.Selection selection)
        {
            Word.InlineShapes shapes = null;
            try
            {
                shapes = selection?.Range?.InlineShapes;
            }
            catch
            {
                shapes = null;
            }

            if (shapes == null)
            {
                return false;
            }

            int shapeCount;
            try
            {
                shapeCount = shapes.Count;
            }
            catch
            {
                shapeCount = 0;
            }

            // Word collections are 1-based, so the loop runs from 1 to Count inclusive; a failure
            // on one index skips only that shape, and the first chart or SmartArt found returns at
            // once.
            for (int i = 1; i <= shapeCount; i++)
            {
                dynamic inlineShape = null;
                try
                {
                    inlineShape = shapes[i];
                    if (inlineShape != null && Translate2InlineShapeHasChart(inlineShape))
                    {
                        return true;
                    }

                    if (inlineShape != null && Translate2InlineShapeHasSmartArt(inlineShape))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private static int GetTranslate2SelectedInlineShapeCount(Word.Selection selection)
        {
            try
            {
                // Gives 0 both when the range has no InlineShapes collection and when reading it
                // throws.
                return selection?.Range?.InlineShapes != null ? selection.Range.InlineShapes.Count : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static bool IsTranslate2ObjectSelectionType(Word.Selection selection)
        {
            try
            {
                if (selection == null)
                {
                    return false;
                }

                // Shapes, inline shapes and frames count as object selections; plain text or an
                // insertion point gives false.
                return selection.Type == Word.WdSelectionType.wdSelectionShape
                    || selection.Type == Word.WdSelectionType.wdSelectionInlineShape
                    || selection.Type == Word.WdSelectionType.wdSelectionFrame;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects paragraphs cell by cell and passes the same units list and seenParagraphs set
        /// to the range collector for every cell.
        /// </summary>
        private static int CollectTranslate2ParagraphsFromSelectedTableCells(
            Word.Selection selection,
            IList<Translate2ParagraphUnit> units,
            ISet<string> seenParagraphs,
            int nextLineNumber)
        {
            Word.Cells cells = null;
            try
            {
                cells = selection?.Range?.Cells;
            }
            catch
            {
                cells = null;
            }

            if (cells == null || cells.Count == 0)
            {
                // With no readable cells the line number comes back unchanged.
                return nextLineNumber;
            }

            // cells.Count is read again through COM on each pass of the loop.
            for (int i = 1; i <= cells.Count; i++)
            {
                Word.Cell cell = null;
                try
                {
                    cell = cells[i];
                }
                catch
                {
                    // A cell that cannot be fetched is skipped instead of stopping the whole walk.
                    continue;
                }

                Word.Range cellRange = null;
                try
                {
                    // Duplicate yields a separate Range with the same bounds, so the collector can
                    // work on it without touching the cell's own range.
                    cellRange = cell?.Range?.Duplicate;
                }
                catch
                {
                    cellRange = null;
                }

                if (cellRange != null)
                {
                    // Each cell's returned line number becomes the start for the next cell, so
                    // numbering runs on across cells in order.
                    nextLineNumber = CollectTranslate2ParagraphsFromRange(
                        cellRange,
                        units,
                        seenParagraphs,
                        nextLineNumber,
                        null);
                }
            }

            return nextLineNumber;
        }

        private static int CollectTranslate2ObjectUnitsFromSelectedInlineShapes(
            Word.Selection selection,
            IList<Translate2ParagraphUnit> units,
            int nextLineNumber)
        {
            Word.InlineShapes shapes = null;
            try
            {
                shapes = selection?.Range?.InlineShapes;
            }
            catch
            {
                shapes = null;
            }

            if (shapes == null)
            {
                return nextLineNumber;
            }

            int shapeCount;
            try
            {
                shapeCount = shapes.Count;
            }
            catch
            {
                shapeCount = 0;
            }

            for (int i = 1; i <= shapeCount; i++)
            {
                dynamic inlineShape = null;
                try
                {
                    // A failed fetch still passes null on, so the inline-shape collector decides
                    // how to treat a missing shape. Each index is handled the same way, as
                    // Selection.InlineShape[i].
                    inlineShape = shapes[i];
                }
                catch
                {
                    inlineShape = null;
                }

                // The index is formatted with the invariant culture so that the path digits do not
                // depend on the user's locale.
                nextLineNumber = CollectTranslate2ObjectUnitsFromInlineShape(
                    inlineShape,
                    units,
                    nextLineNumber,
                    "Selection.InlineShape[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }

            return nextLineNumber;
        }

        /// <summary>
        /// Like the selection walk, but for any range, with a caller-chosen prefix for each shape's
        /// path.
        /// </summary>
        private static int CollectTranslate2ObjectUnitsFromInlineShapesInRange(
            Word.Range range,
            IList<Translate2ParagraphUnit> units,
            int nextLineNumber,
            string pathPrefix)
        {
            Word.InlineShapes shapes = null;
            try
            {
                shapes = range?.InlineShapes;
            }
            catch
            {
                shapes = null;
            }

            if (shapes == null)
            {
                return nextLineNumber;
            }

            int shapeCount;
            try
            {
                shapeCount = shapes.Count;
            }
            catch
            {
                shapeCount = 0;
            }

            for (int i = 1; i <= shapeCount; i++)
            {
                dynamic inlineShape = null;
                try
                {
                    inlineShape = shapes[i];
                }
                catch
                {
                    inlineShape = null;
                }

                // A null prefix falls back to "Range.InlineShape", so index 3 then gives
                // "Range.InlineShape[3]".
                nextLineNumber = CollectTranslate2ObjectUnitsFromInlineShape(
                    inlineShape,
                    units,
                    nextLineNumber,
                    (pathPrefix ?? "Range.InlineShape") + "[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }

            return nextLineNumber;
        }

        /// <summary>
        /// Builds a shape's path from a prefix and the shape's name, for example prefix "Header"
        /// and name "Box 2" give "Header(Box 2)".
        /// </summary>
        private static string BuildTranslate2ShapePath(Word.Shape shape, string fallbackPrefix)
        {
            // A null, empty or whitespace prefix is replaced by "Shape".
            string basePath = string.IsNullOrWhiteSpace(fallbackPrefix) ? "Shape" : fallbackPrefix;
            if (shape == null)
            {
                return basePath;
            }

            string shapeName = string.Empty;
            try
            {
                shapeName = shape.Name ?? string.Empty;
                if (shapeName.Length > 0)
                {
                    return basePath + "(" + shapeName + ")";
                }
            }
            catch
            {
            }

            // An empty name, or a Name read that throws, leaves the bare base path.
            return basePath;
        }
    }
}
