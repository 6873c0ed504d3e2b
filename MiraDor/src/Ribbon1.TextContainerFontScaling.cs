/*
 * Scales the font of a late-bound Office text object by a step, trying strategies in order and
 * stopping at the first that works: a TextRange2 reached directly, through Format.TextFrame2 or
 * through TextFrame2, then the object's own font, then one character at a time. Probe failures are
 * caught so the next strategy still runs.
 */
using System;
using System.Globalization;
using Microsoft.Office.Core;

namespace MiraDor
{
    public partial class Ribbon1
    {
        private void ScaleDynamicTextContainer(object targetObject, int step)
        {
            if (targetObject == null)
                return;

            if (TryScaleDynamicTextRange2Container(targetObject, step))
                return;

            object dynamicFont = GetDynamicFont(targetObject);
            if (TryScaleDynamicFont(dynamicFont, step))
                return;

            // Reached only when the whole-object font could not be scaled.
            ScaleDynamicCharacters(targetObject, step);
        }

        private bool TryScaleDynamicTextRange2Container(object targetObject, int step)
        {
            if (targetObject is TextRange2 textRange2)
            {
                ScaleOfficeTextRange2Fonts(textRange2, step);
                return true;
            }

            // Late binding means a missing member throws at run time; each probe catches that and
            // falls through.
            dynamic dynamicTarget = targetObject;
            try
            {
                dynamic format = dynamicTarget.Format;
                dynamic wrappedTextFrame = format != null ? format.TextFrame2 : null;
                dynamic wrappedTextRange = GetTextRange2(wrappedTextFrame);
                if (wrappedTextRange != null)
                {
                    ScaleOfficeTextRange2Fonts(wrappedTextRange, step);
                    return true;
                }
            }
            catch { }

            // Second probe: TextFrame2 read straight off the target, used when the Format route
            // yields nothing.
            try
            {
                dynamic wrappedTextFrame = dynamicTarget.TextFrame2;
                dynamic wrappedTextRange = GetTextRange2(wrappedTextFrame);

                if (wrappedTextRange != null)
                {
                    ScaleOfficeTextRange2Fonts(wrappedTextRange, step);
                    return true;
                }
            }
            catch { }

            return false;
        }

        private void ScaleDynamicCharacters(object targetObject, int step)
        {
            dynamic dynamicTarget = targetObject;
            string sourceText;
            try
            {
                sourceText = Convert.ToString(dynamicTarget.Text, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch
            {
                // Missing or unreadable text leaves the string empty, so nothing is scaled.
                sourceText = string.Empty;
            }

            if (sourceText.Length == 0)
                return;

            // Indexes are 1-based, so a 5-character text visits positions 1 through 5.
            for (int index = 1; index <= sourceText.Length; index++)
            {
                dynamic characterRange = null;

                try
                {
                    characterRange = dynamicTarget.Characters(index, 1);
                }
                catch
                {
                    // The indexed-property form is tried when the method call fails.
                    try
                    {
                        characterRange = dynamicTarget.Characters[index, 1];
                    }
                    catch
                    {
                        characterRange = null;
                    }
                }

                // A character whose font cannot be scaled is skipped, and the loop continues.
                if (characterRange != null)
                    TryScaleDynamicFont(GetDynamicFont(characterRange), step);
            }
        }

    }
}
