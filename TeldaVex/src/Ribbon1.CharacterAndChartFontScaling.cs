/*
 * Scales font sizes by a step, either character by character across a text range or over a chart's
 * legend, title, axes and series. The legend and title are each tried separately, so a failure on
 * one skips only that part.
 */
using Microsoft.Office.Core;
namespace TeldaVex
{
    public partial class Ribbon1
    {

		private void ScaleTextRange2Characters(TextRange2 textRange, int step)
		{
			int count = SafeToInt(GetDynamicTextRangeLength(textRange));
			// Characters are indexed from 1, and an empty range skips the loop.
			for (int index = 1; index <= count; index++)
			{
				dynamic character = null;
				try
				{
					dynamic range = textRange;
					character = range.Characters[index, 1];
				}
				catch
				{
					// A character that cannot be fetched is skipped, and the other characters are
					// still scaled.
					character = null;
				}
				if (character != null)
				{
					TryScaleDynamicFont(GetDynamicFont(character), step);
				}
			}
		}

		private void ScaleDynamicChartFonts(dynamic chart, int step)
		{
			if (chart == null)
			{
				return;
			}
			try
			{
				ScaleDynamicTextContainer(chart.Legend, step);
			}
			catch
			{
			}
			try
			{
				ScaleDynamicTextContainer(chart.ChartTitle, step);
			}
			catch
			{
			}
			ScaleAxisFonts(chart, 1, 1, step);
			ScaleAxisFonts(chart, 2, 1, step);
			ScaleAxisFonts(chart, 3, 1, step);
			ScaleAxisFonts(chart, 1, 2, step);
			ScaleAxisFonts(chart, 2, 2, step);
			ScaleSeriesFonts(chart, step);
		}
	}
}
