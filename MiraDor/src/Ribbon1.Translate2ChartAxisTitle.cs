/*
 * Wraps one chart axis title as a translatable unit through late-bound dynamic calls, passing
 * getter and setter delegates to the shared appending helper, which returns the updated line
 * number.
 */
using System;
using System.Collections.Generic;

namespace MiraDor
{
    public partial class Ribbon1
    {
        private static int CollectTranslate2ChartAxisTitleUnit(object chart, int axisType, int axisGroup, IList<Translate2ParagraphUnit> units, int nextLineNumber, string path)
        {
            try
            {
                dynamic axis = ((dynamic)chart).Axes(axisType, axisGroup);
                // Axes without a title add no unit and keep the current line number.
                if (axis == null || !Translate2ToBool(axis.HasTitle))
                {
                    return nextLineNumber;
                }

                var title = axis.AxisTitle;
                if (title == null)
                {
                    return nextLineNumber;
                }

                Func<string> getText = () => Convert.ToString(title.Text) ?? string.Empty;
                // The closure keeps the title object, so the translation can be written back
                // later; null becomes empty text.
                Action<string> setText = translated => title.Text = translated ?? string.Empty;
                return AppendTranslate2ObjectTextUnit(units, nextLineNumber, getText, setText, path, false);
            }
            catch
            {
                // Any failure during lookup skips this axis instead of aborting collection.
                return nextLineNumber;
            }
        }
    }
}
