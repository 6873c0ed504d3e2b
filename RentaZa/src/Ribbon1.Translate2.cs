/*
 * Asks the user to pick a translation scope in a small button dialog, and separately runs a
 * translation over the text collected for a scope while a modal progress dialog shows its
 * progress. RunTranslation2 gathers units from the Excel host, logs each one, reads the target
 * language and batch size from settings, and hands everything to
 * RunTranslation2WithProgressDialog. That method starts the pipeline from the dialog's Shown event
 * and routes its progress reports into the bar and status label. It ties both the Cancel button
 * and closing the window to one cancellation token, and the dialog closes itself once the pipeline
 * finishes, fails or is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using CalraTor.OfficeAddins.Core;
using static CalraTor.OfficeAddins.Core.SheenProgressBar;

namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Shows a modal scope picker and returns the chosen scope, or null when the user cancels,
        /// closes the window, or the form's Tag does not hold a Translate2PromptChoice.
        /// </summary>
        private Translate2PromptChoice? Translate2PromptScope()
        {
            using (Form form = new Form())
            using (Label label = new Label())
            using (FlowLayoutPanel panel = new FlowLayoutPanel())
            using (Button selectedButton = new Button())
            using (Button cellButton = new Button())
            using (Button sheetButton = new Button())
            using (Button documentButton = new Button())
            using (Button cellTextButton = new Button())
            using (Button cancelButton = new Button())
            {
                form.Text = "Power Translate";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                // This starting width is replaced further down by a width computed from the
                // buttons and the label, so only the height of 105 lasts.
                form.ClientSize = new Size(Translate2ShowDeveloperScopeOptions ? 980 : 620, 105);
                form.ControlBox = true;
                UiAssets.ApplyTo(form);

                label.Dock = DockStyle.Top;
                label.Height = 42;
                label.Padding = new Padding(12, 12, 12, 0);
                label.Text = "Choose scope for Translate:";
                label.TextAlign = ContentAlignment.MiddleLeft;

                panel.Dock = DockStyle.Fill;
                panel.Padding = new Padding(12, 8, 12, 12);
                panel.FlowDirection = FlowDirection.LeftToRight;
                panel.WrapContents = false;
                panel.AutoScroll = false;

                // One handler serves every scope button: the clicked button's Tag carries its
                // choice, and copying it to form.Tag is how the result leaves the dialog after
                // ShowDialog returns.
                EventHandler choiceHandler = (s, _) =>
                {
                    Button clicked = s as Button;
                    if (clicked == null) return;
                    form.Tag = clicked.Tag;
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                };

                selectedButton.Text = "Selection";
                selectedButton.AutoSize = true;
                // The button captioned "Selection" maps to CellOrSelectedText, not to a separate
                // selection value.
                selectedButton.Tag = Translate2PromptChoice.CellOrSelectedText;
                selectedButton.Click += choiceHandler;

                cellButton.Text = "Cell";
                cellButton.AutoSize = true;
                cellButton.Tag = Translate2PromptChoice.Cell;
                cellButton.Click += choiceHandler;

                sheetButton.Text = "Sheet";
                sheetButton.AutoSize = true;
                sheetButton.Tag = Translate2PromptChoice.Sheet;
                sheetButton.Click += choiceHandler;

                documentButton.Text = "Document";
                documentButton.AutoSize = true;
                documentButton.Tag = Translate2PromptChoice.Document;
                documentButton.Click += choiceHandler;

                cellTextButton.Text = "Selected Text Inside Cell";
                cellTextButton.AutoSize = true;
                cellTextButton.Tag = Translate2PromptChoice.SelectedTextInsideCell;
                cellTextButton.Click += choiceHandler;

                cancelButton.Text = "Cancel";
                cancelButton.AutoSize = true;
                // Cancel sets no Tag, so the method returns null just as it does when the window's
                // close box is used.
                cancelButton.Click += (s, _) =>
                {
                    form.DialogResult = DialogResult.Cancel;
                    form.Close();
                };

                panel.Controls.Add(selectedButton);
                panel.Controls.Add(sheetButton);
                panel.Controls.Add(documentButton);
                // The Cell and Selected Text Inside Cell choices are offered only when the
                // developer option is on, so normal users see Selection, Sheet, Document and
                // Cancel.
                if (Translate2ShowDeveloperScopeOptions)
                {
                    panel.Controls.Add(cellButton);
                    panel.Controls.Add(cellTextButton);
                }
                panel.Controls.Add(cancelButton);

                // The fill panel is added before the top-docked label because WinForms docks the
                // last-added control first; the label claims its top strip and the panel fills the
                // rest.
                form.Controls.Add(panel);
                form.Controls.Add(label);

                // Starts from the panel's horizontal padding (12 + 12 = 24), then adds, for each
                // control whose Visible is true, its preferred width and left and right margins.
                int rawWidth = panel.Padding.Left + panel.Padding.Right;
                foreach (Control c in panel.Controls)
                {
                    if (c == null || !c.Visible) continue;
                    Size preferred = c.GetPreferredSize(Size.Empty);
                    rawWidth += preferred.Width + c.Margin.Left + c.Margin.Right;
                }

                Size labelMeasure = TextRenderer.MeasureText(label.Text ?? string.Empty, label.Font);
                int minInnerWidth = labelMeasure.Width + label.Padding.Left + label.Padding.Right + 20;
                // The wider of the button row and the label text, plus 132 of extra room, becomes
                // the client width; for example, a row of 400 and a label need of 250 give 400 +
                // 132 = 532.
                int requiredClientWidth = Math.Max(rawWidth, minInnerWidth) + 132;
                form.ClientSize = new Size(requiredClientWidth, form.ClientSize.Height);

                DialogResult result = form.ShowDialog();
                if (result != DialogResult.OK || !(form.Tag is Translate2PromptChoice)) return null;
                return (Translate2PromptChoice)form.Tag;
            }
        }

        /// <summary>
        /// Errors thrown while collecting units or reading settings are caught here and shown as a
        /// message box; failures inside the translation pass are handled by the progress dialog
        /// itself.
        /// </summary>
        private void RunTranslation2(TranslateScope scope)
        {
            try
            {
                Translate2Log("Run", "scope=" + scope.ToString());
                Excel.Application app = HostContext.Application;
                if (app == null)
                {
                    MessageBox.Show("Excel application is not available.", "CalraTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                List<Translate2CellUnit> units = Translate2CollectUnits(app, scope);
                Translate2Log("Collect", "scope=" + scope.ToString() + ", totalUnits=" + units.Count.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < units.Count; i++)
                {
                    Translate2CellUnit unit = units[i];
                    if (unit == null) continue;
                    // Verbose log of every collected unit, with its text passed through the
                    // payload truncation helper, so a run can be traced unit by unit before
                    // anything is sent.
                    Translate2LogVerbose("Collect.Unit", "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", hasInlineVariation=" + unit.HasInlineFormattingVariation.ToString(CultureInfo.InvariantCulture) + ", sourceVisibleLen=" + (unit.SourceVisibleText ?? string.Empty).Length.ToString(CultureInfo.InvariantCulture) + ", sourceVisible=" + Translate2TruncateForPayload(unit.SourceVisibleText) + ", sourceTokens=" + Translate2TruncateForPayload(unit.SourceTextWithSemanticTokens));
                }
                if (units.Count == 0)
                {
                    MessageBox.Show("No text cells or supported object text were detected for Translate.", "CalraTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string targetLanguage = OpenAISettingsStorage.GetTargetLanguage();
                // Domain and tone are always sent empty, and the source language is always "auto".
                string domain = string.Empty;
                string tone = string.Empty;
                int batchSize = OpenAISettingsStorage.GetBatchSize();
                string sourceLanguage = "auto";
                CalraTorV2Client client = new CalraTorV2Client();
                RunTranslation2WithProgressDialog(client, units, sourceLanguage, targetLanguage, domain, tone, batchSize);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "CalraTor Translate Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the whole translate pass inside a modal progress dialog. Nothing is written unless
        /// every line comes back translated. Closing the dialog, by any route, requests
        /// cancellation.
        /// </summary>
        private void RunTranslation2WithProgressDialog(CalraTorV2Client client, List<Translate2CellUnit> units, string sourceLanguage, string targetLanguage, string domain, string tone, int batchSize)
        {
            using (Form progress = new Form())
            using (Panel topPanel = new Panel())
            using (PictureBox logo = new PictureBox())
            using (Label label = new Label())
            using (Panel bottomPanel = new Panel())
            using (Label status = new Label())
            using (SheenProgressBar bar = new SheenProgressBar())
            using (Button cancel = new Button())
            using (CancellationTokenSource cts = new CancellationTokenSource())
            {
                progress.Text = "CalraTor Translate";
                progress.StartPosition = FormStartPosition.CenterScreen;
                progress.Width = 560;
                progress.Height = 220;
                progress.MinimizeBox = false;
                progress.MaximizeBox = false;
                progress.ShowInTaskbar = false;
                progress.FormBorderStyle = FormBorderStyle.FixedDialog;
                progress.ControlBox = true;
                UiAssets.ApplyTo(progress);
                // Closing the dialog through the close box, or through the Close call in the work
                // handler's finally block, triggers the same cancellation as the Cancel button;
                // the IsCancellationRequested check just avoids cancelling twice.
                progress.FormClosing += delegate (object sender, FormClosingEventArgs e)
                {
                    if (!cts.IsCancellationRequested) cts.Cancel();
                };
                // The bar is unregistered only after the form has closed.
                progress.FormClosed += (s, e) => { UnregisterSheen(bar); };

                topPanel.Dock = DockStyle.Top;
                topPanel.Height = 62;
                topPanel.Padding = new Padding(12, 12, 12, 0);
                logo.Image = UiAssets.Logo;
                logo.SizeMode = PictureBoxSizeMode.Zoom;
                logo.Width = 38;
                logo.Height = 38;
                logo.Left = topPanel.Padding.Left;
                logo.Top = 10;
                label.Text = "CalraTor Translator (Translate)";
                label.AutoSize = true;
                label.Font = new Font(progress.Font.FontFamily, 12, FontStyle.Bold);
                label.Left = logo.Right + 10;
                label.Top = 16;
                topPanel.Controls.Add(logo);
                topPanel.Controls.Add(label);

                bottomPanel.Dock = DockStyle.Fill;
                bottomPanel.Padding = new Padding(12, 6, 12, 10);
                status.Dock = DockStyle.Top;
                status.Height = 36;
                status.TextAlign = ContentAlignment.MiddleLeft;
                status.Text = "Preparing translation...";

                bar.Dock = DockStyle.Top;
                bar.Minimum = 0;
                // Three steps per unit give the initial scale, for example 4 units make a maximum
                // of 12; Math.Max keeps it at least 1 so an empty list never produces a zero
                // maximum.
                bar.Maximum = Math.Max(1, units.Count * 3);
                bar.Value = 0;
                bottomPanel.Controls.Add(bar);
                // Both controls dock to the top, and the later-added status label docks first, so
                // it sits above the bar.
                bottomPanel.Controls.Add(status);

                cancel.Text = "Cancel";
                cancel.Dock = DockStyle.Bottom;
                cancel.Height = 36;
                // Cancel only signals the token; the dialog stays open until the pipeline notices
                // the token and throws, after which the finally block closes it.
                cancel.Click += delegate (object sender, EventArgs e)
                {
                    if (!cts.IsCancellationRequested) cts.Cancel();
                };

                progress.Controls.Add(bottomPanel);
                progress.Controls.Add(cancel);
                progress.Controls.Add(topPanel);

                // The work runs in Shown so the dialog is already visible. The pipeline resumes on
                // this UI thread after each service call, so its progress reports and the Pass 3
                // writes into the workbook happen here while Cancel stays responsive.
                progress.Shown += async delegate (object sender, EventArgs e)
                {
                    try
                    {
                        // Progress<T> is created here on the UI thread, so its callbacks are
                        // posted back to this thread and may touch the bar and label directly.
                        IProgress<Translate2ProgressUpdate> reporter = new Progress<Translate2ProgressUpdate>(update =>
                        {
                            // A report posted while the dialog was closing finds the bar gone.
                            if (bar.IsDisposed) return;
                            bar.Maximum = Math.Max(1, update.TotalSteps);
                            // CompletedSteps is clamped into the range 0 to Maximum; with a total
                            // of 12, a report of 15 shows as 12 and a report of -1 shows as 0.
                            bar.Value = Math.Min(bar.Maximum, Math.Max(0, update.CompletedSteps));
                            status.Text = update.StatusText;
                        });
                        try
                        {
                            // ConfigureAwait(true) keeps the continuation on the UI thread, so the
                            // status label updates below and the Close in finally run on the
                            // thread that owns the controls.
                            await ExecuteTranslate2PipelineAsync(client, units, sourceLanguage, targetLanguage, domain, tone, batchSize, reporter, cts.Token).ConfigureAwait(true);
                            Translate2Log("TranslateSummary", "Completed successfully. cellsInspected=" + units.Count.ToString(CultureInfo.InvariantCulture));
                        }
                        catch (OperationCanceledException)
                        {
                            status.Text = "Translation cancelled.";
                            Translate2Log("TranslateSummary", "Translation cancelled.");
                        }
                        catch (Exception ex)
                        {
                            // The inner exception's message is appended when one exists, because
                            // wrapped failures often carry the useful detail there.
                            string extra = ex.InnerException != null ? " Inner: " + ex.InnerException.Message : string.Empty;
                            Translate2Log("TranslateHostFailure", "Translation host/file-processing failure: " + ex.Message + extra + System.Environment.NewLine + ex.StackTrace);
                            MessageBox.Show("Translation failed while preparing, sending, assembling, or applying the workbook text payload.\r\n\r\n" + ex.Message + extra + "\r\n\r\nCheck the Power Translate log for the exact failure point.", "CalraTor Translate Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            status.Text = "Translate Failed";
                        }
                    }
                    catch (Exception ex)
                    {
                        // This outer catch matters because the handler is async void: an exception
                        // escaping it, including one thrown by the logging or message boxes in the
                        // inner catches, would be rethrown on the UI context.
                        MessageBox.Show(ex.Message, "CalraTor Translate Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // Runs in every outcome, so the modal ShowDialog below returns and the
                        // using blocks dispose the dialog, its controls and the token source.
                        progress.Close();
                    }
                };

                progress.ShowDialog();
            }
        }
    }
}
