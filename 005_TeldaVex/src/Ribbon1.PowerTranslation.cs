using System;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;

namespace TeldaVex
{
    public partial class Ribbon1
    {
        /// <summary>
        /// The onLoad, onAction and getImage names are public methods of Connect, the object Office
        /// calls back (IConnectRibbonCallbacks). Every button shares OnRibbonAction and GetRibbonImage,
        /// and Connect.OnRibbonAction maps each id to its Handle... method below.
        /// </summary>
        public string GetCustomUI(string RibbonID)
        {
            return
                @"<customUI xmlns=""http://schemas.microsoft.com/office/2009/07/customui"" onLoad=""OnRibbonLoad"">
  <ribbon>
    <tabs>
      <tab id=""CalraTorTab"" label=""CalraTor"">
        <group id=""CalraTorTranslationGroup"" label=""Translation"">
          <button id=""CalraTorTranslate2Button"" label=""Power Translate"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
          <button id=""CalraTorSetPromptButton"" label=""Set Prompt"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
          <button id=""CalraTorSettingsButton"" label=""CalraTor Settings"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
        </group>
        <group id=""CalraTorGlobalFontScalerGroup"" label=""Global Font Scaler"">
          <button id=""CalraTorGlobalFontScaleUpButton"" label=""Size Up"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
          <button id=""CalraTorGlobalFontScaleDownButton"" label=""Size Down"" size=""large"" showImage=""true"" onAction=""OnRibbonAction"" getImage=""GetRibbonImage"" />
        </group>
      </tab>
    </tabs>
  </ribbon>
</customUI>";
        }

        #region Ribbon handlers

        internal void HandleRibbonLoad()
        {
            _ = UiAssets.RibbonLogoImage;
        }

        internal void HandlePowerTranslate()
        {
        }

        internal void HandleSetPrompt()
        {
            PromptForm.ShowEditor();
        }

        internal void HandleSettings()
        {
            OpenAISettingsForm.ShowEditor();
        }

        internal void HandleGlobalFontScaleUp()
        {
            ApplyGlobalFontScale(+1);
        }

        internal void HandleGlobalFontScaleDown()
        {
            ApplyGlobalFontScale(-1);
        }
        #endregion
    }
}
