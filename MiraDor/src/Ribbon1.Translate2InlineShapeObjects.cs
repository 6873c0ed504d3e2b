/*
 * Collects translatable text units from an inline shape by handing its SmartArt and chart to their
 * collectors, threading one running line number through both so that numbering continues across
 * them. SmartArt nodes that hold text each become a unit whose getter and setter delegates read
 * and write that node's text range. Every failure is logged and swallowed, so the caller always
 * gets a line number back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace MiraDor
{
    public partial class Ribbon1
    {
        private static int CollectTranslate2ObjectUnitsFromInlineShape(dynamic inlineShape, IList<Translate2ParagraphUnit> units, int nextLineNumber, string path)
        {
            if (inlineShape == null || units == null)
            {
                return nextLineNumber;
            }

            try
            {
                int lineNumber = nextLineNumber;

                // SmartArt runs before the chart, and each collector starts at the number the
                // previous one returned. If SmartArt returns 7, chart units start at 7.
                if (Translate2InlineShapeHasSmartArt(inlineShape))
                {
                    try
                    {
                        // The argument comes from a dynamic shape, so this call binds at run time
                        // and its result is dynamic; the cast turns it back into an int.
                        lineNumber = (int)CollectTranslate2ObjectUnitsFromSmartArt(
                            inlineShape.SmartArt,
                            units,
                            lineNumber,
                            path + ".SmartArt");
                    }
                    catch (Exception ex)
                    {
                        LogTranslate2("Inline SmartArt object collection failed (" + (path ?? "InlineShape") + "): " + ex.Message);
                    }
                }

                if (Translate2InlineShapeHasChart(inlineShape))
                {
                    try
                    {
                        lineNumber = (int)CollectTranslate2ObjectUnitsFromChart(
                            inlineShape.Chart,
                            units,
                            lineNumber,
                            path + ".Chart");
                    }
                    catch (Exception ex)
                    {
                        LogTranslate2("Inline chart object collection failed (" + (path ?? "InlineShape") + "): " + ex.Message);
                    }
                }

                // An unchanged number is taken to mean that neither collector added a unit.
                if (lineNumber == nextLineNumber)
                {
                    LogTranslate2("Inline shape selection had no supported Translate2 object text (" + (path ?? "InlineShape") + ").");
                }

                return lineNumber;
            }
            catch (Exception ex)
            {
                LogTranslate2("Inline shape object collection failed (" + (path ?? "InlineShape") + "): " + ex.Message);
                // The outer catch returns the starting number rather than any number already
                // reached.
                return nextLineNumber;
            }
        }

        private static int CollectTranslate2ObjectUnitsFromSmartArt(Microsoft.Office.Core.SmartArt smartArt, IList<Translate2ParagraphUnit> units, int nextLineNumber, string path)
        {
            if (smartArt == null || units == null)
            {
                return nextLineNumber;
            }

            // The index counts up before the try block and before any skip, so it is 1-based and
            // counts nodes without text too. The third node is labelled Node[3] even if the first
            // two were skipped.
            int nodeIndex = 0;
            foreach (Microsoft.Office.Core.SmartArtNode node in smartArt.AllNodes)
            {
                nodeIndex++;
                try
                {
                    // HasText is a tri-state, so only msoTrue counts as having text.
                    if (node == null || node.TextFrame2 == null || node.TextFrame2.HasText != Microsoft.Office.Core.MsoTriState.msoTrue)
                    {
                        continue;
                    }

                    Microsoft.Office.Core.TextRange2 range = node.TextFrame2.TextRange;
                    if (range == null)
                    {
                        continue;
                    }

                    // The range is declared inside the loop, so each getter and setter reads and
                    // writes its own node's range.
                    Func<string> getter = delegate
                    {
                        return Convert.ToString(range.Text) ?? string.Empty;
                    };
                    Action<string> setter = delegate(string translated)
                    {
                        range.Text = translated ?? string.Empty;
                    };
                    // The returned number becomes the start for the next node.
                    nextLineNumber = AppendTranslate2ObjectTextUnit(
                        units,
                        nextLineNumber,
                        getter,
                        setter,
                        (path ?? "SmartArt") + ".Node[" + nodeIndex.ToString(CultureInfo.InvariantCulture) + "]",
                        false);
                }
                catch (Exception ex)
                {
                    // Catching per node lets the remaining nodes still be collected after one node
                    // fails.
                    LogTranslate2("SmartArt node object collection failed (" + (path ?? "SmartArt") + ".Node[" + nodeIndex.ToString(CultureInfo.InvariantCulture) + "]): " + ex.Message);
                }
            }

            return nextLineNumber;
        }
    }
}
