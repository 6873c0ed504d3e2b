/*
 * Changes the font size of an Office text object by a step, trying several routes in turn.
 * ScaleDynamicTextContainer first looks for a TextRange2, either the object itself or one reached
 * through Format.TextFrame2 or TextFrame2. If none is found, it tries the object's font, and
 * finally it scales each character on its own. The object is late-bound through dynamic, and any
 * failing probe is caught so the next route is tried.
 */
using Microsoft.Office.Core;
using System.Globalization;

namespace RentaZa
{
    public partial class Ribbon1
    {
        private void ScaleDynamicTextContainer(object targetObject, int step)
        {
            if (targetObject == null)
                return;

            // Each route returns as soon as it succeeds, so only one route scales the text.
            if (TryScaleDynamicTextRangeContainer(targetObject, step))
                return;

            if (TryScaleDynamicFont(GetDynamicFont(targetObject), step))
                return;

            ScaleDynamicCharacters(targetObject, step);
        }

        private bool TryScaleDynamicTextRangeContainer(object targetObject, int step)
        {
            TextRange2 textRange2 = targetObject as TextRange2;
            if (textRange2 != null)
            {
                ScaleTextRange2Fonts(textRange2, step);
                return true;
            }

            // Members are resolved at run time, so a missing Format or TextFrame2 throws here and
            // the catch moves on to the next probe.
            dynamic dynamicTarget = targetObject;
            try
            {
                dynamic format = dynamicTarget.Format;
                dynamic textFrame2 = (format != null) ? format.TextFrame2 : null;
                dynamic textRange = GetTextRange2(textFrame2);
                if (textRange != null)
                {
                    ScaleTextRange2Fonts(textRange, step);
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                dynamic ownTextFrame2 = dynamicTarget.TextFrame2;
                dynamic textRange = GetTextRange2(ownTextFrame2);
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
            dynamic parentContainer = targetObject;
            string text;

            try
            {
                // A null Text becomes empty, and a throwing Text property ends the method without
                // scaling anything.
                text = System.Convert.ToString(parentContainer.Text, CultureInfo.InvariantCulture) ??
                    string.Empty;
            }
            catch
            {
                return;
            }

            if (text.Length == 0)
                return;

            // Character positions start at 1, so the text "Hi" is read as Characters(1,1) and
            // Characters(2,1).
            for (int characterIndex = 1; characterIndex <= text.Length; characterIndex++)
            {
                dynamic characterRange = null;

                try
                {
                    // The method-call form is tried first, then the indexer form, and the
                    // character is skipped if both fail.
                    characterRange = parentContainer.Characters(characterIndex, 1);
                }
                catch
                {
                    try
                    {
                        characterRange = parentContainer.Characters[characterIndex, 1];
                    }
                    catch
                    {
                        continue;
                    }
                }

                if (characterRange == null)
                    continue;

                // The result is ignored, so the loop goes on to the next character either way.
                TryScaleDynamicFont(GetDynamicFont(characterRange), step);
            }
        }
    }
}
