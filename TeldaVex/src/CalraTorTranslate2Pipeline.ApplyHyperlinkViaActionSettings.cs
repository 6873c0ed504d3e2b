/*
 * Sets a hyperlink on a PowerPoint text range through its mouse-click action settings and reports
 * success as a bool instead of throwing. Each missing link in the range, action settings, click
 * action and hyperlink chain returns false. The trimmed URL is written to either the hyperlink's
 * Address or its SubAddress.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private bool TryApplyHyperlinkViaActionSettings(
            dynamic range,
            string url,
            Translate2Diagnostics diagnostics,
            Translate2Unit unit,
            SemanticSpan span)
        {
            if (range == null || string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            try
            {
                dynamic actionSettings = range.ActionSettings;
                if (actionSettings == null)
                {
                    return false;
                }

                dynamic clickAction = null;

                try
                {
                    // A failing indexer counts the same as a missing click action, so this case
                    // returns false without logging.
                    clickAction = actionSettings[PpMouseActivation.ppMouseClick];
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

                string normalizedValue = url.Trim();
                bool isExternal = LooksLikeExternalHyperlink(normalizedValue);

                // A value judged external goes to Address and empties SubAddress; any other value
                // becomes SubAddress and empties Address, so only one target is set.
                hyperlink.Address = isExternal ? normalizedValue : string.Empty;
                hyperlink.SubAddress = isExternal ? string.Empty : normalizedValue;

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the dynamic calls are logged with the unit's line number and
                // turned into a false result.
                LogDebug("Pass 3 line " + unit.LineNumber + ": hyperlink apply failed (ActionSettings) - " + ex.Message);
                return false;
            }
        }
    }
}
