/*
 * Applies a font-size step to the text on a PowerPoint slide: its shapes, its notes-page shapes,
 * table cells, SmartArt nodes, charts and the members of grouped shapes. ScaleSlideFonts passes
 * each shape to ScaleShapeFonts, which recurses into groups and hands each text range to
 * ScaleTextRange2Fonts. That method first tries the whole range, then falls back to paragraphs,
 * then runs, then single characters, and stops at the first level that handles the text. Each kind
 * of content has its own try block, so a COM failure in one part is logged or ignored and the
 * other parts are still scaled.
 */
using System;
using System.Globalization;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace TeldaVex
{
    public partial class Ribbon1
    {
        private void ScaleSlideFonts(Slide slide, int step)
        {
            // A null slide returns without logging anything.
            if (slide == null)
            {
                return;
            }

            // Slide shapes and notes shapes are wrapped in separate try blocks, so an exception on
            // the slide does not stop the notes page from being scaled. Because the catch sits
            // outside the loop, one failing shape ends the walk for the remaining shapes of that
            // part.
            try
            {
                if (slide.Shapes != null)
                {
                    // COM shape collections are 1-based, so i runs from 1 up to and including
                    // Count. The loop condition reads Count again on every pass.
                    for (int i = 1; i <= SafeToInt(slide.Shapes.Count); i++)
                    {
                        // For the second shape on slide 4 the label is "Slide 4.Shape[2]". It is
                        // used only in warnings from deeper calls.
                        ScaleShapeFonts(slide.Shapes[i], step, "Slide " + slide.SlideIndex.ToString(CultureInfo.InvariantCulture) + ".Shape[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Warning("Slide shape scaling skipped (slide " + slide.SlideIndex.ToString(CultureInfo.InvariantCulture) + "): " + ex.Message);
            }

            try
            {
                // Either the notes page or its shape collection may be null, and in that case only
                // the notes step is skipped.
                if (slide.NotesPage != null && slide.NotesPage.Shapes != null)
                {
                    for (int i = 1; i <= SafeToInt(slide.NotesPage.Shapes.Count); i++)
                    {
                        ScaleShapeFonts(slide.NotesPage.Shapes[i], step, "Slide " + slide.SlideIndex.ToString(CultureInfo.InvariantCulture) + ".Notes[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Warning("Slide notes scaling skipped (slide " + slide.SlideIndex.ToString(CultureInfo.InvariantCulture) + "): " + ex.Message);
            }
        }

        private void ScaleShapeFonts(Shape shape, int step, string path)
        {
            if (shape == null)
            {
                return;
            }

            // Each block below checks its own content kind, so a shape that matches more than one
            // kind is scaled once for each kind. Failures in the text-frame and table blocks are
            // ignored without a warning.
            try
            {
                if (shape.HasTextFrame == MsoTriState.msoTrue && shape.TextFrame2 != null && shape.TextFrame2.TextRange != null)
                {
                    ScaleTextRange2Fonts(shape.TextFrame2.TextRange, step);
                }
            }
            catch
            {
            }

            try
            {
                if (shape.HasTable == MsoTriState.msoTrue && shape.Table != null)
                {
                    // Both counts are read once before the loops, and every row and column pair is
                    // visited. For example, a 3x4 table makes 12 Cell calls.
                    int rowCount = SafeToInt(shape.Table.Rows.Count);
                    int columnCount = SafeToInt(shape.Table.Columns.Count);
                    for (int row = 1; row <= rowCount; row++)
                    {
                        for (int column = 1; column <= columnCount; column++)
                        {
                            Cell cell = shape.Table.Cell(row, column);
                            if (cell != null && cell.Shape != null && cell.Shape.TextFrame2 != null && cell.Shape.TextFrame2.TextRange != null)
                            {
                                ScaleTextRange2Fonts(cell.Shape.TextFrame2.TextRange, step);
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (shape.HasSmartArt == MsoTriState.msoTrue && shape.SmartArt != null)
                {
                    // AllNodes is used so that nested child nodes are scaled as well as the
                    // top-level ones.
                    foreach (SmartArtNode node in shape.SmartArt.AllNodes)
                    {
                        if (node != null && node.TextFrame2 != null && node.TextFrame2.TextRange != null)
                        {
                            ScaleTextRange2Fonts(node.TextFrame2.TextRange, step);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Warning("SmartArt scaling skipped (" + (path ?? "Shape") + "): " + ex.Message);
            }

            try
            {
                if (shape.HasChart == MsoTriState.msoTrue && shape.Chart != null)
                {
                    ScaleDynamicChartFonts(shape.Chart, step);
                }
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Warning("Chart scaling skipped (" + (path ?? "Shape") + "): " + ex.Message);
            }

            try
            {
                // Group members are passed back into this method with their index appended to the
                // path. For example, a shape two levels deep logs as "Slide
                // 1.Shape[3].Group[2].Group[1]".
                if (shape.Type == MsoShapeType.msoGroup && shape.GroupItems != null)
                {
                    for (int i = 1; i <= SafeToInt(shape.GroupItems.Count); i++)
                    {
                        // When path is null, the label starts from "Shape".
                        ScaleShapeFonts(shape.GroupItems[i], step, (path ?? "Shape") + ".Group[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Warning("Grouped shape scaling skipped (" + (path ?? "Shape") + "): " + ex.Message);
            }
        }

        private void ScaleTextRange2Fonts(TextRange2 textRange, int step)
        {
            if (textRange == null)
            {
                return;
            }

            // When the whole range can be scaled as one font, nothing finer is visited. Otherwise,
            // splitting into paragraphs, runs and characters lets each differing size get the step
            // on its own.
            if (TryScaleDynamicFont(GetDynamicFont(textRange), step))
            {
                return;
            }

            if (ScaleTextRange2Paragraphs(textRange, step))
            {
                return;
            }

            if (ScaleTextRange2Runs(textRange, step))
            {
                return;
            }

            // This is the last resort, and its outcome is not checked.
            ScaleTextRange2Characters(textRange, step);
        }

        private bool ScaleTextRange2Paragraphs(TextRange2 textRange, int step)
        {
            int paragraphCount;
            // Paragraphs is reached through dynamic. Any exception here counts as zero paragraphs,
            // which returns false so the caller falls back to runs.
            try
            {
                dynamic dynamicRange = textRange;
                paragraphCount = SafeToInt(dynamicRange.Paragraphs != null ? dynamicRange.Paragraphs.Count : 0);
            }
            catch
            {
                paragraphCount = 0;
            }

            if (paragraphCount <= 0)
            {
                return false;
            }

            bool scaledAnyParagraph = false;
            for (int i = 1; i <= paragraphCount; i++)
            {
                TextRange2 paragraph = null;
                try
                {
                    dynamic dynamicRange = textRange;
                    // The arguments (i, 1) request one paragraph starting at paragraph i. A
                    // paragraph that throws is skipped, and the others are still processed.
                    paragraph = (TextRange2)dynamicRange.Paragraphs[i, 1];
                }
                catch
                {
                    paragraph = null;
                }

                if (paragraph == null)
                {
                    continue;
                }

                // The result becomes true once a single paragraph is retrieved, even if that
                // paragraph's own scaling fell through to characters. A true result keeps
                // ScaleTextRange2Fonts from scaling the same text again by runs.
                scaledAnyParagraph = true;
                // Each paragraph tries its whole font first, then its runs, and only then its
                // characters.
                if (!TryScaleDynamicFont(GetDynamicFont(paragraph), step) && !ScaleTextRange2Runs(paragraph, step))
                {
                    ScaleTextRange2Characters(paragraph, step);
                }
            }

            return scaledAnyParagraph;
        }

        private bool ScaleTextRange2Runs(TextRange2 textRange, int step)
        {
            int runCount;
            try
            {
                dynamic dynamicRange = textRange;
                // Any exception while reading the run count counts as zero runs, so false is
                // returned and the caller moves on to characters.
                runCount = SafeToInt(dynamicRange.Runs != null ? dynamicRange.Runs.Count : 0);
            }
            catch
            {
                runCount = 0;
            }

            if (runCount <= 0)
            {
                return false;
            }

            bool scaledAnyRun = false;
            for (int i = 1; i <= runCount; i++)
            {
                TextRange2 run = null;
                try
                {
                    dynamic dynamicRange = textRange;
                    // The arguments (i, 1) request the single run starting at run i.
                    run = (TextRange2)dynamicRange.Runs[i, 1];
                }
                catch
                {
                    run = null;
                }

                if (run == null)
                {
                    continue;
                }

                // As with paragraphs, retrieving any run returns true, which keeps the caller from
                // also scaling character by character.
                scaledAnyRun = true;
                if (!TryScaleDynamicFont(GetDynamicFont(run), step))
                {
                    ScaleTextRange2Characters(run, step);
                }
            }

            return scaledAnyRun;
        }
    }
}
