/*
 * Adds a PowerPoint ribbon tab and runs its buttons' actions, chiefly Power Translate. That flow
 * checks the sign-in session, asks once per presentation for a target language, asks for a scope
 * and collects units through the pipeline. It then runs the translation in a modal progress window
 * that can be canceled. Presentations already asked about are kept in a shared set, and every read
 * or write of that set is made under a lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace TeldaVex
{
    public partial class Ribbon1
    {
        /// <summary>
        /// The onLoad, onAction and getImage names are public methods of Connect, the object Office
        /// calls back (IConnectRibbonCallbacks). Every button shares OnRibbonAction and GetRibbonImage,
        /// and Connect.OnRibbonAction maps each id to its Handle... method below.
        /// </summary>
        public string GetCustomUI(string ribbonID)
        {
            // The same markup is returned whatever ribbonID is passed. The button ids are the only
            // thing that tells the shared callbacks apart.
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
            // The property is read and the value discarded, so its getter runs when the ribbon
            // loads.
            _ = UiAssets.RibbonLogoImage;
        }

        internal void HandlePowerTranslate()
        {
            // Any exception from these steps, except those raised inside the progress dialog, is
            // logged and shown in an error box.
            try
            {
                var application = HostContext.Application;
                Translate2UiLogger.Info("Translate2 button clicked. HasApplication=" + (application != null));
                if (!Translate2EnsureSessionAndTargetLanguage(application))
                {
                    return;
                }

                var scope = ScopePrompt.Show<Translate2Scope>("Power Translate", "Choose what to translate:");
                Translate2UiLogger.Info("Translate2 scope choice=" + (scope == null ? "none" : scope.Value.ToString()));
                // A null scope means the prompt was dismissed, and the run stops without a
                // message.
                if (scope == null)
                {
                    return;
                }

                var pipeline = new CalraTorTranslate2Pipeline(application);
                var units = pipeline.CollectUnits(scope.Value);
                if (units.Count == 0)
                {
                    MessageBox.Show("No translatable text was found for Power Translate.", "CalraTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                RunTranslate2WithProgressDialog(pipeline, units);
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Error("Translate2 button handler failed.", ex);
                MessageBox.Show(ex.Message, "CalraTor Translate Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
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
            // The sign of the argument gives the direction of the scale step.
            ApplyGlobalFontScale(+1);
        }

        internal void HandleGlobalFontScaleDown()
        {
            ApplyGlobalFontScale(-1);
        }
        #endregion

        /// <summary>
        /// The sign-in check comes first, so a signed-out user is sent to the settings editor
        /// without being asked for a language. A presentation is marked as confirmed only after the
        /// prompt is accepted, so a canceled prompt asks again next time.
        /// </summary>
        private bool Translate2EnsureSessionAndTargetLanguage(PowerPoint.Application application)
        {
            Translate2UiLogger.Info("Translate2 session check started.");
            OpenAIClient.SessionStatus sessionStatus;
            try
            {
                // The async status call is waited on synchronously, so the handler blocks until it
                // returns.
                sessionStatus = OpenAIClient.GetSessionStatusAsync(CancellationToken.None).GetAwaiter().GetResult();
                Translate2UiLogger.Info("Translate2 session status=" + (sessionStatus == null ? "null" : sessionStatus.State.ToString()));
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Error("Translate2 session check failed.", ex);
                MessageBox.Show(ex.Message, "CalraTor Translate Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // Only NeedsLogin stops the run; a null status or any other state carries on.
            if (sessionStatus != null && sessionStatus.State == OpenAIClient.SessionState.NeedsLogin)
            {
                Translate2UiLogger.Warning("Translate2 requires login. Opening settings editor.");
                OpenAISettingsForm.ShowEditor();
                return false;
            }

            string presentationSessionKey = Translate2BuildPresentationSessionKey(application?.ActivePresentation);
            if (string.IsNullOrWhiteSpace(presentationSessionKey))
            {
                Translate2UiLogger.Warning("Translate2 blocked: no active presentation session key.");
                MessageBox.Show("No active presentation is available for Power Translate.", "CalraTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            // The set is checked and added to under two separate locks, and the prompt runs with
            // no lock held.
            lock (Translate2TargetLanguagePromptSync)
            {
                if (Translate2TargetLanguagePromptedPresentations.Contains(presentationSessionKey))
                {
                    return true;
                }
            }

            if (!OpenAISettingsForm.ShowTargetTranslationLanguagePrompt())
            {
                Translate2UiLogger.Warning("Translate2 target language prompt canceled.");
                return false;
            }

            lock (Translate2TargetLanguagePromptSync)
            {
                Translate2TargetLanguagePromptedPresentations.Add(presentationSessionKey);
            }

            Translate2UiLogger.Info("Translate2 target language confirmed for presentation session.");
            return true;
        }

        /// <summary>
        /// The full path, else the name; empty when there is no presentation.
        /// </summary>
        private static string Translate2BuildPresentationSessionKey(PowerPoint.Presentation presentation)
        {
            try
            {
                if (presentation == null)
                {
                    return string.Empty;
                }

                string key = presentation.FullName;
                // Whitespace around the chosen value is trimmed; any exception while reading it
                // gives empty.
                return (string.IsNullOrWhiteSpace(key) ? presentation.Name ?? string.Empty : key).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The run starts once the modal window is shown and resumes on the UI thread, which the
        /// window and PowerPoint need. Cancel, or closing the window, cancels the run; an error
        /// closes the window before its message is shown.
        /// </summary>
        private void RunTranslate2WithProgressDialog(CalraTorTranslate2Pipeline pipeline, List<Translate2Unit> units)
        {
            // Every control and the cancellation source are disposed when the window returns.
            using (var progressForm = new Form())
            using (var status = new Label())
            using (var bar = new SheenProgressBar())
            using (var cancel = new Button())
            using (var cts = new CancellationTokenSource())
            {
                progressForm.Text = "Power Translate";
                progressForm.StartPosition = FormStartPosition.CenterScreen;
                progressForm.ClientSize = new System.Drawing.Size(480, 130);
                progressForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                progressForm.MinimizeBox = false;
                progressForm.MaximizeBox = false;
                progressForm.ShowInTaskbar = false;
                UiAssets.ApplyTo(progressForm);
                // A close while the run goes on is the user's (a modal close has already set
                // DialogResult to Cancel): it cancels, and the window stays until the run has
                // stopped and closes it.
                var running = true;
                progressForm.FormClosing += (_, e) =>
                {
                    if (running)
                    {
                        cts.Cancel();
                        e.Cancel = true;
                    }
                };

                status.Dock = DockStyle.Top;
                status.Height = 48;
                status.Padding = new Padding(12, 12, 12, 0);
                status.Text = "Preparing translation...";
                bar.Dock = DockStyle.Top;
                bar.Minimum = 0;
                // A maximum of 1 keeps the bar valid before the first report arrives.
                bar.Maximum = 1;
                cancel.Text = "Cancel";
                cancel.Dock = DockStyle.Bottom;
                cancel.Height = 36;
                cancel.Click += (_, __) => cts.Cancel();

                progressForm.Controls.Add(bar);
                progressForm.Controls.Add(status);
                progressForm.Controls.Add(cancel);

                // Each report sets the text and scales the bar. A total of 0 becomes a maximum of
                // 1, and a completed count outside the range is clamped, so 7 of 5 shows as 5.
                var progress = new Progress<Translate2Progress>(update =>
                {
                    status.Text = update.Message ?? string.Empty;
                    bar.Maximum = Math.Max(1, update.TotalSteps);
                    bar.Value = Math.Max(0, Math.Min(bar.Maximum, update.CompletedSteps));
                });

                progressForm.Shown += async (_, __) =>
                {
                    try
                    {
                        await pipeline.RunAsync(units, progress, cts.Token);
                        // running is cleared before DialogResult is set, because setting it closes
                        // the modal window and the FormClosing handler must then allow the close.
                        running = false;
                        progressForm.DialogResult = DialogResult.OK;
                    }
                    catch (OperationCanceledException)
                    {
                        Translate2UiLogger.Info("Translate2 canceled by user.");
                        running = false;
                        progressForm.DialogResult = DialogResult.Cancel;
                    }
                    catch (Exception ex)
                    {
                        running = false;
                        progressForm.DialogResult = DialogResult.Abort;
                        // The window is closed before the message box, so the error is not shown
                        // over the progress window.
                        progressForm.Close();
                        Translate2UiLogger.Error("Translate2 pipeline failed.", ex);
                        MessageBox.Show(ex.Message, "CalraTor Translate Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                };

                progressForm.ShowDialog();
                // The bar is unregistered after ShowDialog returns and before the using blocks
                // dispose it.
                SheenProgressBar.UnregisterSheen(bar);
            }
        }
    }
}
