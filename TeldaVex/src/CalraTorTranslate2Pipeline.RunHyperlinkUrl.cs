/*
 * Reads the click-action hyperlink target of a PowerPoint text run through late-bound COM calls.
 * It prefers the external address and falls back to the sub-address. Any failure returns false and
 * leaves url null.
 */
using System;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private bool TryGetRunHyperlinkUrl(Microsoft.Office.Core.TextRange2 run, out string url)
        {
            url = null;
            if (run == null)
            {
                return false;
            }

            try
            {
                // ActionSettings is read through dynamic, so a missing member throws at run time
                // and is caught by the outer catch.
                dynamic actionSettings = ((dynamic)run).ActionSettings;
                if (actionSettings == null)
                {
                    return false;
                }

                dynamic clickAction = null;
                try
                {
                    // If indexing the click action throws, this is treated as having no click
                    // action, and the method returns false.
                    clickAction = actionSettings[Microsoft.Office.Interop.PowerPoint.PpMouseActivation.ppMouseClick];
                }
                catch
                {
                    clickAction = null;
                }

                if (clickAction == null)
                {
                    return false;
                }

                dynamic hyperlink = clickAction.Hyperlink;
                if (hyperlink == null)
                {
                    return false;
                }

                var address = Convert.ToString(hyperlink.Address) ?? string.Empty;
                var subAddress = Convert.ToString(hyperlink.SubAddress) ?? string.Empty;
                // Only a non-blank value counts, and it is trimmed. For example, address "" and
                // subAddress " s2 " yield "s2".
                if (!string.IsNullOrWhiteSpace(address))
                {
                    url = address.Trim();
                    return true;
                }

                if (!string.IsNullOrWhiteSpace(subAddress))
                {
                    url = subAddress.Trim();
                    return true;
                }
            }
            catch
            {
            }

            // This is reached when both values are blank or when any late-bound call throws.
            return false;
        }
    }
}
