/*
 * Holds the ribbon XML that Word loads: one tab with a translation group and a font-scaling group.
 * Every button sends its clicks and icon requests through the same OnRibbonAction and
 * GetRibbonImage callbacks, which must tell the buttons apart by control id.
 */
namespace MiraDor
{
    internal static class RibbonXml
    {
        /// <summary>
        /// The legacy translate button is declared with visible false, so it stays hidden but keeps
        /// its id. The onLoad attribute hands the IRibbonUI to OnRibbonLoad. Quotes are doubled
        /// because this is a verbatim string.
        /// </summary>
        internal const string CustomUi = @"<customUI xmlns=""http://schemas.microsoft.com/office/2009/07/customui"" onLoad=""OnRibbonLoad"">
  <ribbon>
    <tabs>
      <tab id=""PowerBunTab"" label=""PowerBun"">
        <group id=""PowerBunTranslationGroup"" label=""Translation"">
          <button id=""PowerBunTranslateLegacyButton"" label=""Translate (PowerBun)"" size=""large"" showImage=""true"" visible=""false"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
          <button id=""PowerBunTranslate2Button"" label=""Power Translate"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
          <button id=""PowerBunSetPromptButton"" label=""Set Prompt"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
          <button id=""PowerBunSettingsButton"" label=""PowerBun Settings"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
        </group>
        <group id=""PowerBunGlobalFontScalerGroup"" label=""Global Font Scaler"">
          <button id=""PowerBunGlobalFontScaleUpButton"" label=""Size Up"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
          <button id=""PowerBunGlobalFontScaleDownButton"" label=""Size Down"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";
    }
}
