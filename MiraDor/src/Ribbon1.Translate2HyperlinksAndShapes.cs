using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Word = Microsoft.Office.Interop.Word;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// The hyperlinks inside a paragraph's content range, as offsets from its start, half-open
        /// [StartOffset, EndOffset), sorted and without overlaps. Never null: callers read Count
        /// without a check.
        /// </summary>
        private static List<Translate2HyperlinkSourceSpan> GetTranslate2HyperlinkSpans(Word.Range range)
        {
            List<Translate2HyperlinkSourceSpan> spans = new List<Translate2HyperlinkSourceSpan>();
            if (range == null)
            {
                return spans;
            }

            try
            {
                AppendTranslate2HyperlinkSpans(range.Hyperlinks, range, spans);
            }
            catch (Exception ex)
            {
                LogTranslate2("Hyperlink span read failed: " + ex.Message);
            }

            return SortTranslate2HyperlinkSpans(spans);
        }

        /// <summary>
        /// The same for a selection. A link the selection covers only in part may be missing from
        /// the selection's own Hyperlinks, so the links of every paragraph it touches are read and
        /// clipped to it. Never null.
        /// </summary>
        private static List<Translate2HyperlinkSourceSpan> GetTranslate2SelectionHyperlinkSpans(Word.Range selectionRange)
        {
            List<Translate2HyperlinkSourceSpan> spans = new List<Translate2HyperlinkSourceSpan>();
            if (selectionRange == null)
            {
                return spans;
            }

            try
            {
                foreach (Word.Paragraph paragraph in selectionRange.Paragraphs)
                {
                    AppendTranslate2HyperlinkSpans(paragraph.Range.Hyperlinks, selectionRange, spans);
                }
            }
            catch (Exception ex)
            {
                LogTranslate2("Selection hyperlink span read failed: " + ex.Message);
            }

            return SortTranslate2HyperlinkSpans(spans);
        }

        /// <summary>
        /// True when one hyperlink covers the whole range; url is then that link's address.
        /// </summary>
        private static bool TryGetTranslate2HyperlinkUrlFromRangeObject(Word.Range range, out string url)
        {
            url = null;
            try
            {
                int length = range.End - range.Start;
                List<Translate2HyperlinkSourceSpan> spans = GetTranslate2SelectionHyperlinkSpans(range);
                if (length > 0 && spans.Count == 1 && spans[0].StartOffset == 0 && spans[0].EndOffset >= length)
                {
                    url = spans[0].Url;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Adds each link's part inside clipRange, relative to clipRange.Start. Links without an
        /// address are left out.
        /// </summary>
        private static void AppendTranslate2HyperlinkSpans(Word.Hyperlinks hyperlinks, Word.Range clipRange, List<Translate2HyperlinkSourceSpan> spans)
        {
            int clipStart = clipRange.Start;
            int clipEnd = clipRange.End;
            foreach (Word.Hyperlink hyperlink in hyperlinks)
            {
                try
                {
                    Word.Range linkRange = hyperlink.Range;
                    int start = Math.Max(clipStart, linkRange.Start);
                    int end = Math.Min(clipEnd, linkRange.End);
                    string url = BuildTranslate2HyperlinkUrl(hyperlink);
                    if (end > start && !string.IsNullOrWhiteSpace(url))
                    {
                        spans.Add(new Translate2HyperlinkSourceSpan
                        {
                            StartOffset = start - clipStart,
                            EndOffset = end - clipStart,
                            Url = url
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogTranslate2("Hyperlink span skipped: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sorted by start. A span that overlaps the one before it, such as the same link read
        /// through two paragraphs, is dropped, because callers only ever walk forward.
        /// </summary>
        private static List<Translate2HyperlinkSourceSpan> SortTranslate2HyperlinkSpans(List<Translate2HyperlinkSourceSpan> spans)
        {
            List<Translate2HyperlinkSourceSpan> sorted = new List<Translate2HyperlinkSourceSpan>();
            foreach (Translate2HyperlinkSourceSpan span in spans.OrderBy(s => s.StartOffset).ThenByDescending(s => s.EndOffset))
            {
                if (sorted.Count == 0 || span.StartOffset >= sorted[sorted.Count - 1].EndOffset)
                {
                    sorted.Add(span);
                }
            }

            return sorted;
        }

        /// <summary>
        /// The selected floating shapes; shapes picked inside a group (ChildShapeRange) are taken
        /// instead of the whole group. A failure reading the selection reaches the caller.
        /// </summary>
        private static int CollectTranslate2ParagraphsFromSelectedShapes(
            Word.Selection selection,
            IList<Translate2ParagraphUnit> units,
            ISet<string> seenParagraphs,
            int nextLineNumber)
        {
            IEnumerable shapes = null;
            try
            {
                dynamic childShapes = ((dynamic)selection).ChildShapeRange;
                if (childShapes != null && Translate2ToInt(childShapes.Count) > 0)
                {
                    shapes = (IEnumerable)childShapes;
                }
            }
            catch
            {
            }

            foreach (Word.Shape shape in shapes ?? selection.ShapeRange)
            {
                nextLineNumber = CollectTranslate2ParagraphsAndObjectUnitsFromShape(shape, units, seenParagraphs, nextLineNumber, BuildTranslate2ShapePath(shape, "Selection.Shape"));
            }

            return nextLineNumber;
        }

        /// <summary>
        /// The floating shapes anchored in a story range. Text box text must be collected here,
        /// because the story walk skips text frame stories on purpose.
        /// </summary>
        private static int CollectTranslate2ParagraphsAndObjectUnitsFromShapesInRange(
            Word.Range range,
            IList<Translate2ParagraphUnit> units,
            ISet<string> seenParagraphs,
            int nextLineNumber,
            string pathPrefix)
        {
            Word.ShapeRange shapes;
            try
            {
                shapes = range?.ShapeRange;
            }
            catch
            {
                shapes = null;
            }

            if (shapes == null)
            {
                return nextLineNumber;
            }

            foreach (Word.Shape shape in shapes)
            {
                nextLineNumber = CollectTranslate2ParagraphsAndObjectUnitsFromShape(shape, units, seenParagraphs, nextLineNumber, BuildTranslate2ShapePath(shape, pathPrefix));
            }

            return nextLineNumber;
        }

        /// <summary>
        /// One shape: each member of a group in turn, or a text box's paragraphs (deduplicated
        /// within the shape's path) followed by its SmartArt and chart text as object units.
        /// </summary>
        private static int CollectTranslate2ParagraphsAndObjectUnitsFromShape(
            Word.Shape shape,
            IList<Translate2ParagraphUnit> units,
            ISet<string> seenParagraphs,
            int nextLineNumber,
            string path)
        {
            try
            {
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (Word.Shape item in shape.GroupItems)
                    {
                        nextLineNumber = CollectTranslate2ParagraphsAndObjectUnitsFromShape(item, units, seenParagraphs, nextLineNumber, BuildTranslate2ShapePath(item, path + ".GroupItem"));
                    }

                    return nextLineNumber;
                }

                if (shape.TextFrame.HasText != 0)
                {
                    nextLineNumber = CollectTranslate2ParagraphsFromRange(shape.TextFrame.TextRange, units, seenParagraphs, nextLineNumber, path);
                }
            }
            catch (Exception ex)
            {
                LogTranslate2("Shape text collection failed (" + path + "): " + ex.Message);
            }

            return CollectTranslate2ObjectUnitsFromInlineShape(shape, units, nextLineNumber, path);
        }
    }
}
