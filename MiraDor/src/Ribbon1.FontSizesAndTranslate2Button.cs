/*
 * Steps font sizes up or down on Word and Office text objects, and handles the click that starts a
 * Translate2 run. Font objects are reached through dynamic dispatch: TryScaleDynamicFont reads the
 * size, GetScaledFontSize picks the next size, and the new size is written only when it differs.
 * The translate handler checks the service session, asks once per document key for a target
 * language, collects paragraph units, and then runs the async pipeline behind a modal progress
 * dialog that can be canceled. The confirmed-document set is static and guarded by a lock.
 */
using Microsoft.Office.Tools.Ribbon;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;
using CalraTor.OfficeAddins.Core;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Above this size GetScaledFontSize stops using the StandardFontSizes table and multiplies
        /// by LargeFontScaleStep instead. A large size stepping down never falls below this value.
        /// </summary>
        private const double MaxStandardFontSize = 96d;
        /// <summary>
        /// Applied once per step. For example, 100 with step +1 becomes 120, and 100 with step -1
        /// gives 83.3, which is clamped back up to 96.
        /// </summary>
        private const double LargeFontScaleStep = 1.2d;
        private const double MaxOfficeFontSize = 4000d;
        /// <summary>
        /// Two sizes closer than this count as equal. It is used to detect exactly 96 and to skip
        /// writes that would not change the size.
        /// </summary>
        private const double FontSizeTolerance = 0.001d;
        /// <summary>
        /// These three values are fixed for every request. The click handler reads only the target
        /// language and batch size from stored settings.
        /// </summary>
        private const string Translate2DefaultSourceLang = "auto";
        private const string Translate2DefaultDomain = "general";
        private const string Translate2DefaultTone = "default";
        private const int Translate2SourceRunPreviewLimit = 10;
        private const int Translate2SourceBackgroundSampleLimit = 16;

        /// <summary>
        /// Static, so one lock and one set are shared by every Ribbon1 instance for the life of the
        /// process.
        /// </summary>
        private static readonly object Translate2TargetLanguagePromptSync = new object();
        /// <summary>
        /// Holds keys from Translate2BuildDocumentSessionKey. Matching ignores case, so two paths
        /// that differ only in case count as the same document.
        /// </summary>
        private static readonly HashSet<string> Translate2TargetLanguagePromptedDocuments =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns null for a null frame, a range that is not an Office.TextRange2, a range of
        /// length zero, or any late-bound failure. Callers therefore treat empty text the same as
        /// missing text.
        /// </summary>
        private static Office.TextRange2 GetTextRange2(object textFrame2)
        {
            if (textFrame2 == null)
            {
                return null;
            }

            try
            {
                dynamic dynamicTextFrame2 = textFrame2;
                var textRange = dynamicTextFrame2.TextRange as Office.TextRange2;
                if (textRange != null && FontScalerToInt(GetDynamicTextRangeLength(textRange)) > 0)
                {
                    return textRange;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// On failure it returns a boxed 0, which FontScalerToInt reads as 0, so GetTextRange2
        /// rejects the range.
        /// </summary>
        private static object GetDynamicTextRangeLength(Office.TextRange2 textRange)
        {
            try
            {
                dynamic rangeAccessor = textRange;
                return rangeAccessor.Length;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Works for any object that exposes a Font property. A null target or a failed late-bound
        /// read gives null instead of an exception.
        /// </summary>
        private static object GetDynamicFont(object targetObject)
        {
            if (targetObject == null)
            {
                return null;
            }

            try
            {
                dynamic accessor = targetObject;
                return accessor.Font;
            }
            catch
            {
                return null;
            }
        }

        private static bool TryScaleWordFontObject(object fontObject, int step)
        {
            return TryScaleDynamicFont(fontObject, step);
        }

        /// <summary>
        /// Returns true when the size was written or is already at its limit. Returns false for a
        /// null font, a zero step, an unreadable size, or an exception on read or write.
        /// </summary>
        private static bool TryScaleDynamicFont(object fontObject, int step)
        {
            if (fontObject == null || step == 0)
            {
                return false;
            }

            try
            {
                dynamic font = fontObject;
                // The size is read through dynamic dispatch so that Word and Office font objects
                // can share this path. Mixed Office text reports no single usable size (Word's mixed
                // 9999999 is kept out by the Word walker, ScaleWordRangeFonts); that case, along with
                // zero and negative sizes, is rejected and nothing is written.
                if (!TryReadFontSize(font.Size, out double currentFontSize) || currentFontSize <= 0)
                {
                    return false;
                }

                var scaledSize = GetScaledFontSize(currentFontSize, step);
                // A size that cannot change (for example 4 pt going down) still counts as handled,
                // so the caller does not treat it as a failure. Skipping the write also avoids a
                // needless change to the document.
                if (Math.Abs(scaledSize - currentFontSize) < FontSizeTolerance)
                {
                    return true;
                }

                font.Size = scaledSize;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses invariant-culture conversion, so boxed numbers of any type are accepted. Null, NaN,
        /// infinity, zero, negative values and failed conversions all return false.
        /// </summary>
        private static bool TryReadFontSize(object value, out double fontSize)
        {
            fontSize = 0d;
            if (value == null)
            {
                return false;
            }

            try
            {
                fontSize = System.Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);
                return !double.IsNaN(fontSize) && !double.IsInfinity(fontSize) && fontSize > 0d;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A null or unconvertible COM value becomes 0 instead of throwing.
        /// </summary>
        private static int FontScalerToInt(object value)
        {
            if (value == null)
            {
                return 0;
            }

            try
            {
                return System.Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// A null or unconvertible value becomes false instead of throwing.
        /// </summary>
        private static bool FontScalerToBool(object value)
        {
            if (value == null)
            {
                return false;
            }

            try
            {
                return System.Convert.ToBoolean(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each unit of step is one table position in the standard range, or one 1.2x
        /// multiplication above 96. The sign of step sets the direction.
        /// </summary>
        private static double GetScaledFontSize(double currentFontSize, int step)
        {
            if (step == 0)
            {
                return currentFontSize;
            }

            // At exactly 96 a downward step must use the table so that it reaches 88. An upward
            // step must use the multiplier, because 96 is the last table entry and the table would
            // leave it unchanged.
            if (currentFontSize > MaxStandardFontSize ||
                (Math.Abs(currentFontSize - MaxStandardFontSize) < FontSizeTolerance && step > 0))
            {
                // Clamping happens on every iteration. For example, 3000 with step +2 goes to 3600
                // and then 4320, which is clamped to 4000. 150 with step -3 goes to 125, then
                // 104.17, then 86.8, which is raised to 96.
                var scaledLargeValue = currentFontSize;
                for (var i = 0; i < Math.Abs(step); i++)
                {
                    scaledLargeValue = step > 0
                        ? Math.Min(MaxOfficeFontSize, scaledLargeValue * LargeFontScaleStep)
                        : Math.Max(MaxStandardFontSize, scaledLargeValue / LargeFontScaleStep);
                }

                // The result is rounded to whole points, so the 104.17 above becomes 104.
                return Math.Round(scaledLargeValue, 0, MidpointRounding.AwayFromZero);
            }

            // Snaps to the nearest table entry. OrderBy is a stable sort, so when the size sits
            // exactly between two entries the earlier one in the table wins.
            var currentStandardSize = StandardFontSizes
                .OrderBy(size => Math.Abs(size - currentFontSize))
                .First();
            var currentIndex = Array.IndexOf(StandardFontSizes, currentStandardSize);
            // The target index is clamped to the table bounds, so a step at 4 pt or at 96 pt going
            // down stays in range.
            var targetIndex = Math.Max(0, Math.Min(StandardFontSizes.Length - 1, currentIndex + step));

            // The snapped entry may sit on the far side of the current size, so the index move may
            // not change the size at all. For example, 13.9 snaps to 14, and step +1 picks 16,
            // which is correct. But 12.4 snaps to 12, and step -1 would pick 11, skipping 12, so a
            // size just above an entry steps down to that entry first. The checks after that make
            // sure the result moves strictly in the requested direction when the table allows it.
            if (step < 0 && currentStandardSize < currentFontSize - FontSizeTolerance)
            {
                // For 12.4 with step -2, the size snaps to 12 and the index moves back by one, not
                // two, so the result is 11.
                targetIndex = Math.Max(0, currentIndex + step + 1);
            }

            // At the table's ends these corrections are clamped. For 4 pt with step -1 the index
            // stays at 0, so 4 is returned and TryScaleDynamicFont treats that as handled without
            // writing.
            if (step > 0 && StandardFontSizes[targetIndex] <= currentFontSize)
            {
                targetIndex = Math.Min(StandardFontSizes.Length - 1, targetIndex + 1);
            }
            else if (step < 0 && StandardFontSizes[targetIndex] >= currentFontSize)
            {
                targetIndex = Math.Max(0, targetIndex - 1);
            }

            return StandardFontSizes[targetIndex];
        }

        /// <summary>
        /// Prefers the document's full path and falls back to Name when FullName is blank or
        /// throws. The result is trimmed, and an empty string means no usable key.
        /// </summary>
        private static string Translate2BuildDocumentSessionKey(Word.Document document)
        {
            if (document == null)
            {
                return string.Empty;
            }

            var key = string.Empty;
            try
            {
                key = document.FullName ?? string.Empty;
            }
            catch
            {
                key = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(key))
            {
                try
                {
                    key = document.Name ?? string.Empty;
                }
                catch
                {
                    key = string.Empty;
                }
            }

            return (key ?? string.Empty).Trim();
        }

        /// <summary>
        /// A blank key always reports false.
        /// </summary>
        private static bool Translate2IsTargetLanguageConfirmedForDocument(string documentSessionKey)
        {
            if (string.IsNullOrWhiteSpace(documentSessionKey))
            {
                return false;
            }

            lock (Translate2TargetLanguagePromptSync)
            {
                return Translate2TargetLanguagePromptedDocuments.Contains(documentSessionKey);
            }
        }

        /// <summary>
        /// A blank key is not recorded, so a document without a key is never marked as confirmed.
        /// </summary>
        private static void Translate2MarkTargetLanguageConfirmedForDocument(string documentSessionKey)
        {
            if (string.IsNullOrWhiteSpace(documentSessionKey))
            {
                return;
            }

            lock (Translate2TargetLanguagePromptSync)
            {
                Translate2TargetLanguagePromptedDocuments.Add(documentSessionKey);
            }
        }

        /// <summary>
        /// Returns true only when the session does not need login, an active document yields a key,
        /// and a target language has been confirmed for that key. The session is checked first, so
        /// a login problem stops the flow before any language prompt. The status call blocks the UI
        /// thread until it completes, and its exception is shown directly.
        /// </summary>
        private bool Translate2EnsureSessionAndTargetLanguage(Word.Application application)
        {
            Translate2UiLogger.Info("Translate2 session check started.");
            OpenAIClient.SessionStatus sessionStatus;
            try
            {
                sessionStatus = OpenAIClient
                    .GetSessionStatusAsync(CancellationToken.None)
                    .GetAwaiter()
                    .GetResult();
                Translate2UiLogger.Info("Translate2 session status=" + (sessionStatus != null ? sessionStatus.State.ToString() : "null"));
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Error("Translate2 session check failed.", ex);
                MessageBox.Show(ex.Message, "PowerBun Translate Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // A null status is not treated as needing login, so the flow continues to the document
            // check.
            if (sessionStatus != null && sessionStatus.State == OpenAIClient.SessionState.NeedsLogin)
            {
                Translate2UiLogger.Warning("Translate2 requires login. Opening settings editor.");
                OpenAISettingsForm.ShowEditor();
                return false;
            }

            var documentSessionKey = Translate2BuildDocumentSessionKey(application?.ActiveDocument);
            if (string.IsNullOrWhiteSpace(documentSessionKey))
            {
                Translate2UiLogger.Warning("Translate2 blocked: no active document session key.");
                MessageBox.Show(
                    "No active document is available for Power Translate.",
                    "PowerBun",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            // After the first confirmation for a document, later clicks skip the prompt for as
            // long as the process runs.
            if (Translate2IsTargetLanguageConfirmedForDocument(documentSessionKey))
            {
                return true;
            }

            // If the prompt is canceled the key stays unmarked, so the next click prompts again.
            if (!OpenAISettingsForm.ShowTargetTranslationLanguagePrompt())
            {
                Translate2UiLogger.Warning("Translate2 target language prompt canceled.");
                return false;
            }

            Translate2MarkTargetLanguageConfirmedForDocument(documentSessionKey);
            Translate2UiLogger.Info("Translate2 target language confirmed for document session.");
            return true;
        }

        /// <summary>
        /// Runs the gate checks, collects units and builds settings on the UI thread, then hands
        /// the long-running work to the pipeline started from the dialog's Shown event.
        /// </summary>
        private void Translate2Button_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                Translate2UiLogger.Info("Translate2 button clicked.");
                LogTranslate2($"Session start: Build=docx-bgtrace-r1-20260301, AddinVersion={typeof(Ribbon1).Assembly?.GetName()?.Version?.ToString() ?? "(unknown)"}");
                var application = HostContext.Application;
                if (!Translate2EnsureSessionAndTargetLanguage(application))
                {
                    return;
                }

                // A non-empty Message means collection stopped with an explanation, and that
                // explanation is shown instead of running the pipeline.
                var collection = CollectTranslate2ParagraphUnits(application);
                if (!string.IsNullOrWhiteSpace(collection.Message))
                {
                    MessageBox.Show(collection.Message, "PowerBun", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (collection.Units.Count == 0)
                {
                    MessageBox.Show("No translatable paragraphs were detected for Translate.", "PowerBun", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Settings are read once per click, so a settings change during a run does not
                // affect it.
                var settings = new Translate2RequestSettings
                {
                    SourceLang = Translate2DefaultSourceLang,
                    TargetLang = NormalizeTranslate2TargetLanguage(OpenAISettingsStorage.GetTargetLanguage()),
                    Domain = Translate2DefaultDomain,
                    Tone = Translate2DefaultTone,
                    BatchSize = OpenAISettingsStorage.GetBatchSize()
                };
                var configuredModel = OpenAISettingsStorage.GetModel();
                var client = new OpenAIClient(configuredModel);

                // Each control and the token source is disposed when ShowDialog returns. The
                // header panel is not in a using block; it is disposed with the form through its
                // Controls collection.
                using (var progress = new Form())
                using (var logo = new PictureBox())
                using (var headerTitle = new Label())
                using (var content = new Panel())
                using (var status = new Label())
                using (var bar = new SheenProgressBar())
                using (var cancel = new Button())
                using (var cts = new CancellationTokenSource())
                {
                    progress.Text = "PowerBun Translation";
                    progress.StartPosition = FormStartPosition.CenterScreen;
                    progress.Width = 560;
                    progress.Height = 220;
                    progress.MinimizeBox = false;
                    progress.MaximizeBox = false;
                    progress.ShowInTaskbar = false;
                    progress.FormBorderStyle = FormBorderStyle.FixedDialog;
                    progress.ControlBox = true;
                    UiAssets.ApplyTo(progress);
                    // Closing the window with the title bar close button cancels the pipeline, and the
                    // window stays open until the pipeline has stopped and closes it itself. A modal
                    // close has already set DialogResult to Cancel, so only pipelineRunning tells
                    // the user's close from the pipeline's.
                    var pipelineRunning = true;
                    progress.FormClosing += (_, e) =>
                    {
                        if (pipelineRunning)
                        {
                            cts.Cancel();
                            e.Cancel = true;
                        }
                    };
                    // Detaches the shared UiAssets.Logo image from the PictureBox as the dialog
                    // closes.
                    progress.FormClosed += (_, __) =>
                    {
                        logo.Image = null;
                    };

                    var header = new Panel
                    {
                        Dock = DockStyle.Top,
                        Height = 62,
                        Padding = new Padding(12, 12, 12, 0)
                    };

                    logo.Image = UiAssets.Logo;
                    logo.SizeMode = PictureBoxSizeMode.Zoom;
                    logo.Width = 38;
                    logo.Height = 38;
                    logo.Left = header.Padding.Left;
                    logo.Top = 10;

                    headerTitle.Text = "PowerBun Translator (Translate)";
                    headerTitle.AutoSize = true;
                    headerTitle.Font = new Font(progress.Font.FontFamily, 12f, FontStyle.Bold);
                    headerTitle.Left = logo.Right + 10;
                    headerTitle.Top = 16;

                    header.Controls.Add(logo);
                    header.Controls.Add(headerTitle);

                    content.Dock = DockStyle.Fill;
                    content.Padding = new Padding(12, 6, 12, 10);

                    status.Dock = DockStyle.Top;
                    status.Height = 48;
                    status.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
                    status.Text = "Preparing translation...";

                    bar.Dock = DockStyle.Top;
                    bar.Minimum = 0;
                    // Max keeps Maximum at 1 or more, so it never equals Minimum.
                    bar.Maximum = Math.Max(1, collection.Units.Count);
                    bar.Value = 0;

                    // Controls docked to the top that are added later are docked first, so status
                    // appears above bar.
                    content.Controls.Add(bar);
                    content.Controls.Add(status);

                    cancel.Text = "Cancel";
                    cancel.Dock = DockStyle.Bottom;
                    cancel.Height = 36;
                    // The button only signals the token. The pipeline then throws
                    // OperationCanceledException, and the Shown handler closes the dialog.
                    cancel.Click += (_, __) => cts.Cancel();

                    // Content is added first so that its Fill dock is laid out last, taking the
                    // space left between header and cancel.
                    progress.Controls.Add(content);
                    progress.Controls.Add(cancel);
                    progress.Controls.Add(header);

                    // Running from Shown starts the work after the dialog is visible and its
                    // message loop is pumping. ConfigureAwait(true) resumes on the UI thread, so
                    // progress updates and Close run there.
                    progress.Shown += async (_, __) =>
                    {
                        try
                        {
                            var diagnostics = new Translate2Diagnostics();
                            var progressReporter = new Translate2ProgressUpdater(status, bar, collection.Units.Count);
                            await RunTranslate2PipelineAsync(application, client, collection, settings, diagnostics, progressReporter, cts.Token).ConfigureAwait(true);
                            diagnostics.LogSummary();
                            // The flag is cleared before Close, so the FormClosing handler lets
                            // this close go through instead of canceling it.
                            pipelineRunning = false;
                            progress.DialogResult = DialogResult.OK;
                            progress.Close();
                        }
                        catch (OperationCanceledException)
                        {
                            LogTranslate2("Operation canceled by user.");
                            pipelineRunning = false;
                            progress.DialogResult = DialogResult.Cancel;
                            progress.Close();
                        }
                        catch (Exception ex)
                        {
                            // Unlike a user cancel, a failure is logged as an error and reported
                            // to the user after the dialog has closed.
                            pipelineRunning = false;
                            progress.DialogResult = DialogResult.Abort;
                            progress.Close();
                            Translate2UiLogger.Error("Translate2 async pipeline failed.", ex);
                            MessageBox.Show(ex.Message, "PowerBun Translate Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    };

                    // Blocks here while pumping messages until one of the Shown handler's branches
                    // closes the form.
                    progress.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Catches failures in the gate checks, collection and dialog setup. Pipeline
                // failures are handled inside the Shown handler.
                Translate2UiLogger.Error("Translate2 button handler failed.", ex);
                MessageBox.Show(ex.Message, "PowerBun Translate Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
