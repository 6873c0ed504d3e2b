/*
 * Scales the fonts of text inside Office embedded objects by a given step. An inline shape's
 * SmartArt and chart are each handled in turn. SmartArt is walked node by node, and each node's
 * text is scaled as one range or, failing that, one character at a time. Errors are logged as
 * warnings that name a dotted object path, and work then moves on.
 */
using Microsoft.Office.Core;
using System;
using System.Globalization;

namespace MiraDor
{
    public partial class Ribbon1
	{
		private void ScaleWordInlineShapeFonts(dynamic inlineShape, int step, string path)
		{
			if (null == inlineShape)
			{
				return;
			}

			try
			{
				if (Translate2InlineShapeHasSmartArt(inlineShape))
				{
					ScaleSmartArtFonts(inlineShape.SmartArt, step, path + ".SmartArt");
				}
			}
			catch (Exception ex)
			{
				Translate2UiLogger.Warning("Inline SmartArt scaling skipped (" + (path ?? "InlineShape") + "): " + ex.Message);
			}

			// This has its own try block, so a SmartArt failure still lets the chart be scaled.
			try
			{
				if (Translate2InlineShapeHasChart(inlineShape))
				{
					ScaleDynamicChartFonts(inlineShape.Chart, step, path + ".Chart");
				}
			}
			catch (Exception ex)
			{
				Translate2UiLogger.Warning("Inline chart scaling skipped (" + (path ?? "InlineShape") + "): " + ex.Message);
			}
		}

		private void ScaleSmartArtFonts(SmartArt smartArt, int step, string path)
		{
			if (null == smartArt)
			{
				return;
			}

			int nodeIndex = 0;
			foreach (SmartArtNode node in smartArt.AllNodes)
			{
				// The index is counted before the try, so it is 1-based and names the node's
				// position in warnings even when nodes are skipped.
				nodeIndex++;
				try
				{
					if (null == node || null == node.TextFrame2 || null == node.TextFrame2.TextRange)
					{
						continue;
					}

					ScaleOfficeTextRange2Fonts(node.TextFrame2.TextRange, step);
				}
				catch (Exception ex)
				{
					Translate2UiLogger.Warning("SmartArt node scaling skipped (" + (path ?? "SmartArt") + ".Node[" + nodeIndex.ToString(CultureInfo.InvariantCulture) + "]): " + ex.Message);
				}
			}
		}

		private void ScaleOfficeTextRange2Fonts(TextRange2 textRange, int step)
		{
			if (null == textRange)
			{
				return;
			}

			object wholeTextFont = GetDynamicFont(textRange);
			// If the whole range is scaled at once, the method returns early. Otherwise it falls
			// back to scaling each character.
			if (TryScaleDynamicFont(wholeTextFont, step))
			{
				return;
			}

			int length = FontScalerToInt(GetDynamicTextRangeLength(textRange));
			// Characters is 1-based, so a length of 3 yields ranges at 1, 2 and 3.
			for (int index = 1; index <= length; index++)
			{
				dynamic characterRange = null;
				try
				{
					characterRange = ((dynamic)textRange).Characters[index, 1];
				}
				catch
				{
					// A character that cannot be fetched is skipped, not treated as an error.
					characterRange = null;
				}

				if (null == characterRange)
				{
					continue;
				}

				TryScaleDynamicFont(GetDynamicFont(characterRange), step);
			}
		}
    }
}
