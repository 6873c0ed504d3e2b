/*
 * Scales the font size of a late-bound text container by a step, trying strategies in a fixed
 * order and stopping at the first that works: a TextRange2, either typed or reached through
 * Format.TextFrame2 or TextFrame2; then one font taken from the object; then each character's font
 * in turn. Member access on unknown objects goes through dynamic inside try/catch, so a missing
 * member moves on to the next strategy.
 */
using System;
using System.Globalization;
using TextRange2 = Microsoft.Office.Core.TextRange2;

namespace TeldaVex
{
    public partial class Ribbon1
    {
        private void ScaleDynamicTextContainer(object targetObject, int step)
        {
            if (targetObject == null) return;

            // Each branch returns on success, so a container is scaled by one strategy only and
            // the step is never applied twice.
            if (TryScaleDynamicTextRangeContainer(targetObject, step))
            {
                return;
            }

            if (TryScaleDynamicFont(GetDynamicFont(targetObject), step))
            {
                return;
            }

            ScaleDynamicCharacters(targetObject, step);
        }

        private bool TryScaleDynamicTextRangeContainer(object targetObject, int step)
        {
            if (targetObject is TextRange2 typedTextRange)
            {
                ScaleTextRange2Fonts(typedTextRange, step);
                return true;
            }

            dynamic dynamicTarget = targetObject;

            // Any failure while binding or reading Format is swallowed so that the direct
            // TextFrame2 lookup below still runs.
            try
            {
                dynamic format = dynamicTarget.Format;
                dynamic formatFrame = format != null ? format.TextFrame2 : null;
                dynamic formatTextRange = GetTextRange2(formatFrame);
                if (formatTextRange != null)
                {
                    ScaleTextRange2Fonts(formatTextRange, step);
                    return true;
                }
            }
            catch
            {
            }

            // Tried when Format is missing, throws, or yields no text range.
            try
            {
                dynamic frame = dynamicTarget.TextFrame2;
                dynamic textRange = GetTextRange2(frame);
                if (textRange != null)
                {
                    ScaleTextRange2Fonts(textRange, step);
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private void ScaleDynamicCharacters(object targetObject, int step)
        {
            dynamic dynamicTarget = targetObject;
            string text;
            try
            {
                text = Convert.ToString(dynamicTarget.Text, CultureInfo.InvariantCulture) ?? string.Empty;
            }
            catch
            {
                text = string.Empty;
            }

            if (text.Length == 0)
            {
                return;
            }

            // Characters is addressed from 1, so for the text "ab" the loop requests (1,1) and
            // then (2,1).
            for (int index = 1; index <= text.Length; index++)
            {
                dynamic character = null;
                try
                {
                    character = dynamicTarget.Characters(index, 1);
                }
                catch
                {
                    // The indexed-property form is tried only after the method-call form fails.
                    try
                    {
                        character = dynamicTarget.Characters[index, 1];
                    }
                    catch
                    {
                        character = null;
                    }
                }

                // A character that cannot be fetched is skipped, and the loop goes on to the rest.
                if (character == null)
                {
                    continue;
                }

                // The result is ignored, so a character whose font cannot be scaled is left
                // unchanged.
                TryScaleDynamicFont(GetDynamicFont(character), step);
            }
        }
    }
}
