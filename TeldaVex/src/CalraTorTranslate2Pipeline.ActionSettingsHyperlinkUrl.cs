/*
 * Reads the mouse-click hyperlink from a PowerPoint range's action settings through late binding.
 * It prefers the trimmed Address and falls back to the trimmed SubAddress, and on any exception
 * returns false with url left null.
 */
using System;
using PPT = Microsoft.Office.Interop.PowerPoint;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private bool TryGetHyperlinkUrlFromActionSettings(dynamic range, out string url)
        {
            url = null;
            if (range == null)
                return false;

            try
            {
                dynamic actionSettings = range.ActionSettings;
                if (actionSettings == null)
                    return false;

                dynamic clickAction = null;
                // A throwing indexer is treated the same as a missing click action.
                try { clickAction = actionSettings[PPT.PpMouseActivation.ppMouseClick]; } catch { clickAction = null; }
                if (clickAction == null)
                    return false;

                dynamic hyperlink = clickAction.Hyperlink;
                if (hyperlink == null)
                    return false;

                // Coalescing to empty lets the whitespace checks below treat absent and blank
                // parts alike.
                var address = Convert.ToString(hyperlink.Address) ?? string.Empty;
                var subAddress = Convert.ToString(hyperlink.SubAddress) ?? string.Empty;

                if (!string.IsNullOrWhiteSpace(address))
                {
                    url = address.Trim();
                    return true;
                }

                // Used only when Address is empty or whitespace.
                if (!string.IsNullOrWhiteSpace(subAddress))
                {
                    url = subAddress.Trim();
                    return true;
                }
            }
            catch { }

            // Reached when both parts are blank or an exception was swallowed; url stays null.
            return false;
        }
    }
}
