/*
 * Adjusts font sizes and starts the Excel translate flow, reading Office objects through dynamic
 * late binding. The font helpers turn any COM failure into a neutral default (null, 0 or false) so
 * callers can test one result. A translate click checks the service session, then prompts for the
 * target language once per workbook key, then asks for a scope and dispatches to range translation
 * or in-cell selection translation. The workbook keys live in a shared static set that is read and
 * written only under Translate2TargetLanguagePromptSync. The in-cell path sends the selection as
 * one numbered line and attaches a callback that writes the translation back into the cell.
 */
using CalraTor.OfficeAddins.Core;
using Microsoft.Office.Tools.Ribbon;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Returns the frame's TextRange only when it is a TextRange2 whose length reads as
        /// positive. It returns null for a null frame, for empty text or for any exception.
        /// </summary>
        private static Microsoft.Office.Core.TextRange2 GetTextRange2(object textFrame2)
        {
            if ((dynamic)textFrame2 == null)
            {
                return null;
            }

            try
            {
                Microsoft.Office.Core.TextRange2 candidate = ((dynamic)textFrame2).TextRange as Microsoft.Office.Core.TextRange2;
                // The length comes back boxed and goes through SafeToInt, so a failed or
                // non-numeric read counts as 0 and the range is rejected.
                if (candidate != null && SafeToInt(GetDynamicTextRangeLength(candidate)) > 0)
                {
                    return candidate;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Returns the boxed Length, or 0 when the late-bound read throws; conversion is left to
        /// the caller.
        /// </summary>
        private static object GetDynamicTextRangeLength(Microsoft.Office.Core.TextRange2 textRange)
        {
            try
            {
                return ((dynamic)textRange).Length;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Reads a Font property from any object by late binding. Yields null when the object is
        /// null or has no readable Font.
        /// </summary>
        private static object GetDynamicFont(object targetObject)
        {
            if (targetObject == null)
            {
                return null;
            }

            try
            {
                return ((dynamic)targetObject).Font;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True means the font now has the target size, either because it was written or because it
        /// already matched within tolerance. False covers a zero step, a missing font, an
        /// unreadable or non-positive size and a failed write.
        /// </summary>
        private static bool TryScaleDynamicFont(object fontObject, int step)
        {
            double currentFontSize = 0d;
            if (fontObject == null || step == 0)
            {
                return false;
            }

            try
            {
                dynamic font = fontObject;
                if (!TryReadFontSize(font.Size, out currentFontSize) || currentFontSize <= 0)
                {
                    return false;
                }

                double updatedFontSize = GetScaledFontSize(currentFontSize, step);
                // When the clamped target equals the current size, for example at either end of
                // the standard list, the write is skipped but success is still reported.
                if (Math.Abs(updatedFontSize - currentFontSize) < FontSizeTolerance)
                {
                    return true;
                }

                font.Size = updatedFontSize;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses invariant-culture conversion, so string sizes parse with '.' decimals. When
        /// conversion succeeds but gives NaN, infinity or a non-positive value, fontSize keeps that
        /// value while the method returns false.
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
                fontSize = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                return !double.IsNaN(fontSize)
                    && !double.IsInfinity(fontSize)
                    && fontSize > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Yields 0 for null, for unconvertible values and for overflow, so callers cannot tell a
        /// real zero from a failure. Convert.ToInt32 rounds doubles to even, so 2.5 gives 2.
        /// </summary>
        private static int SafeToInt(object value)
        {
            if (value == null)
            {
                return 0;
            }

            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Yields false for null or unconvertible input. Numbers convert as nonzero is true, and
        /// strings must read "True" or "False".
        /// </summary>
        private static bool SafeToBool(object value)
        {
            if (value == null)
            {
                return false;
            }

            try
            {
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses two regimes. Above MaxStandardFontSize, each step multiplies or divides by
        /// LargeFontScaleStep, clamped to MaxStandardFontSize..MaxOfficeFontSize, and the result is
        /// rounded to a whole size. Below it, the size snaps to the nearest StandardFontSizes entry
        /// and moves by step entries.
        /// </summary>
        private static double GetScaledFontSize(double currentFontSize, int step)
        {
            if (step == 0)
            {
                return currentFontSize;
            }

            // A size sitting exactly on MaxStandardFontSize uses the geometric regime only when
            // stepping up. Stepping down from it walks the standard list instead.
            if (currentFontSize > MaxStandardFontSize
                || (Math.Abs(currentFontSize - MaxStandardFontSize) < FontSizeTolerance && step > 0))
            {
                double scaledFontSize = currentFontSize;
                // Clamping inside the loop means a large downward step stops at
                // MaxStandardFontSize; a later call from there continues through the list.
                for (int i = 0; i < Math.Abs(step); i++)
                {
                    scaledFontSize = step > 0
                        ? Math.Min(MaxOfficeFontSize, scaledFontSize * LargeFontScaleStep)
                        : Math.Max(MaxStandardFontSize, scaledFontSize / LargeFontScaleStep);
                }

                // Midpoints round away from zero, so a scaled 14.5 becomes 15.
                return Math.Round(scaledFontSize, 0, MidpointRounding.AwayFromZero);
            }

            // OrderBy is stable, so a size exactly between two entries snaps to the one listed
            // first.
            double normalizedSize = StandardFontSizes
                .OrderBy(size => Math.Abs(size - currentFontSize))
                .First();

            int currentIndex = Array.IndexOf(StandardFontSizes, normalizedSize);
            // Clamping to the array bounds makes steps past either end stop at the first or last
            // entry.
            int updatedIndex = Math.Max(0, Math.Min(StandardFontSizes.Length - 1, currentIndex + step));

            // A size just above a list entry steps down to that entry first: 12.4 snaps to 12, and
            // step -1 gives 12, not 11.
            if (step < 0 && normalizedSize < currentFontSize - FontSizeTolerance)
            {
                updatedIndex = Math.Max(0, currentIndex + step + 1);
            }

            // These corrections push the result one more entry in the step's direction when the
            // chosen entry is not strictly beyond the current size. At the list ends the clamp can
            // still return an entry equal to the current size.
            if (step > 0 && StandardFontSizes[updatedIndex] <= currentFontSize)
            {
                updatedIndex = Math.Min(StandardFontSizes.Length - 1, updatedIndex + 1);
            }
            else if (step < 0 && StandardFontSizes[updatedIndex] >= currentFontSize)
            {
                updatedIndex = Math.Max(0, updatedIndex - 1);
            }

            return StandardFontSizes[updatedIndex];
        }

        /// <summary>
        /// Builds the key from FullName, falling back to Name when FullName is blank or throws, and
        /// trims it. A null workbook or two failed reads give an empty key, which callers treat as
        /// no workbook.
        /// </summary>
        private static string Translate2BuildWorkbookSessionKey(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            if (workbook == null)
            {
                return string.Empty;
            }

            string workbookPath = string.Empty;
            try
            {
                workbookPath = workbook.FullName ?? string.Empty;
            }
            catch
            {
                workbookPath = string.Empty;
            }

            if (string.IsNullOrWhiteSpace(workbookPath))
            {
                try
                {
                    workbookPath = workbook.Name ?? string.Empty;
                }
                catch
                {
                    workbookPath = string.Empty;
                }
            }

            return (workbookPath ?? string.Empty).Trim();
        }

        /// <summary>
        /// Blank keys always count as unconfirmed; set membership is read under the shared lock.
        /// </summary>
        private static bool Translate2IsTargetLanguageConfirmedForWorkbook(string workbookSessionKey)
        {
            if (string.IsNullOrWhiteSpace(workbookSessionKey))
            {
                return false;
            }

            lock (Translate2TargetLanguagePromptSync)
            {
                return Translate2TargetLanguagePromptedWorkbooks.Contains(workbookSessionKey);
            }
        }

        /// <summary>
        /// Blank keys are never recorded, so they can never satisfy the confirmation check.
        /// </summary>
        private static void Translate2MarkTargetLanguageConfirmedForWorkbook(string workbookSessionKey)
        {
            if (string.IsNullOrWhiteSpace(workbookSessionKey))
            {
                return;
            }

            lock (Translate2TargetLanguagePromptSync)
            {
                Translate2TargetLanguagePromptedWorkbooks.Add(workbookSessionKey);
            }
        }

        /// <summary>
        /// Returns true only when translation may proceed. The order is session status, then login,
        /// then workbook key, then a target-language prompt shown only for keys not yet confirmed.
        /// Each failing step shows a message or opens settings and returns false.
        /// </summary>
        private bool Translate2EnsureSessionAndTargetLanguage(Microsoft.Office.Interop.Excel.Application application)
        {
            Translate2UiLogger.Info("Translate2 session check started.");

            OpenAIClient.SessionStatus sessionStatus;
            try
            {
                // Blocks the calling thread until the status call finishes.
                // GetAwaiter().GetResult() rethrows the task's own exception rather than an
                // AggregateException, so ex.Message is the underlying message.
                sessionStatus = OpenAIClient.GetSessionStatusAsync(CancellationToken.None).GetAwaiter().GetResult();
                Translate2UiLogger.Info(
                    "Translate2 session status=" + (sessionStatus == null ? "null" : sessionStatus.State.ToString()));
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Error("Translate2 session check failed.", ex);
                MessageBox.Show(
                    ex.Message,
                    "CalraTor Translate Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return false;
            }

            // A null status, or any state other than NeedsLogin, falls through and counts as
            // logged in.
            if (sessionStatus != null && sessionStatus.State == OpenAIClient.SessionState.NeedsLogin)
            {
                Translate2UiLogger.Warning("Translate2 requires login. Opening settings editor.");
                OpenAISettingsForm.ShowEditor();
                return false;
            }

            string workbookSessionKey = Translate2BuildWorkbookSessionKey(application == null ? null : application.ActiveWorkbook);
            if (string.IsNullOrWhiteSpace(workbookSessionKey))
            {
                Translate2UiLogger.Warning("Translate2 blocked: no active workbook session key.");
                MessageBox.Show(
                    "No active workbook is available for Power Translate.",
                    "CalraTor",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            // A key is recorded only after the user confirms the prompt, so cancelling brings the
            // prompt back on the next click.
            if (Translate2IsTargetLanguageConfirmedForWorkbook(workbookSessionKey))
            {
                return true;
            }

            if (!OpenAISettingsForm.ShowTargetTranslationLanguagePrompt())
            {
                Translate2UiLogger.Warning("Translate2 target language prompt canceled.");
                return false;
            }

            Translate2MarkTargetLanguageConfirmedForWorkbook(workbookSessionKey);
            Translate2UiLogger.Info("Translate2 target language confirmed for workbook session.");
            return true;
        }

        /// <summary>
        /// Entry point for the ribbon button. Any exception thrown by the checks or by the chosen
        /// translation run is logged and shown in one error dialog.
        /// </summary>
        private void Translate2CalraTorButton_Click(object sender, RibbonControlEventArgs e)
        {
            try
            {
                Microsoft.Office.Interop.Excel.Application application = HostContext.Application;
                Translate2UiLogger.Info("Translate2 button clicked. HasApplication=" + (application != null));
                if (!Translate2EnsureSessionAndTargetLanguage(application))
                {
                    return;
                }

                Translate2PromptChoice? choice = Translate2PromptScope();
                Translate2UiLogger.Info("Translate2 scope choice=" + (!choice.HasValue ? "none" : choice.Value.ToString()));
                if (!choice.HasValue)
                {
                    return;
                }

                // The in-cell choice is handled before the switch. Document and any unlisted
                // choice fall through to whole-document translation.
                if (choice.Value == Translate2PromptChoice.SelectedTextInsideCell)
                {
                    Translate2RunSelectedTextInsideCellWithSemanticTokens();
                    return;
                }

                switch (choice.Value)
                {
                    case Translate2PromptChoice.CellOrSelectedText:
                        Translate2RunCellOrSelectedText();
                        break;
                    case Translate2PromptChoice.Cell:
                        RunTranslation2(TranslateScope.Selection);
                        break;
                    case Translate2PromptChoice.Sheet:
                        RunTranslation2(TranslateScope.Sheet);
                        break;
                    case Translate2PromptChoice.Document:
                    default:
                        RunTranslation2(TranslateScope.Document);
                        break;
                }
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Error("Translate2 button handler failed.", ex);
                MessageBox.Show(
                    ex.Message,
                    "CalraTor Translate Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// When IsEditModeActive reports true, the selection lives inside the cell's text, so the
        /// inline path runs; otherwise the selected cells are translated.
        /// </summary>
        private void Translate2RunCellOrSelectedText()
        {
            var app = HostContext.Application;
            if (app != null && IsEditModeActive(app))
            {
                Translate2RunSelectedTextInsideCellWithSemanticTokens();
                return;
            }

            RunTranslation2(TranslateScope.Selection);
        }

        /// <summary>
        /// Loads model, language, batch size and prompt from storage. The prompt gets the
        /// inline-selection rules and then the semantic-token rules appended. It returns quietly
        /// when no selection could be captured or there is nothing to send.
        /// </summary>
        private void Translate2RunSelectedTextInsideCellWithSemanticTokens()
        {
            try
            {
                Microsoft.Office.Interop.Excel.Application application = HostContext.Application;
                if (application == null)
                {
                    MessageBox.Show("Excel application is not available.", "CalraTor", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                TextCollectionResult inlineResult;
                bool editModeActive;
                if (!Translate2TryBuildInlineSelectionSemanticResult(application, out inlineResult, out editModeActive))
                {
                    return;
                }

                if (inlineResult == null || inlineResult.Lines == null || inlineResult.Lines.Count == 0)
                {
                    return;
                }

                string model = OpenAISettingsStorage.GetModel();
                string targetLanguage = OpenAISettingsStorage.GetTargetLanguage();
                int batchSize = OpenAISettingsStorage.GetBatchSize();
                string promptSuffix = Translate2AppendSemanticTokenRulesForInlineSelection(
                    AppendInlineSelectionRules(PromptStorage.GetPrompt(), targetLanguage));
                string directionHeader = BuildDirectionHeader(targetLanguage);

                OpenAIClient client = new OpenAIClient(model);
                List<string> batches = BuildBatches(inlineResult.Output, batchSize);
                if (batches.Count == 0)
                {
                    return;
                }

                RedactSettings redactSettings;
                // If the redaction settings cannot be loaded, a default RedactSettings is used so
                // the run still proceeds.
                if (!TryLoadRuntimeRedactSettingsSilent(out redactSettings))
                {
                    redactSettings = new RedactSettings();
                }

                RunTranslationWithProgressDialog(client, batches, promptSuffix, directionHeader, redactSettings, inlineResult, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "CalraTor Translate Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Accepts only a single cell without a formula. It captures the in-cell selection through
        /// automation and falls back to the edit control. The selection becomes one encoded request
        /// line whose callback writes the translation back into the captured cell.
        /// </summary>
        private bool Translate2TryBuildInlineSelectionSemanticResult(
            Microsoft.Office.Interop.Excel.Application application,
            out TextCollectionResult result,
            out bool editModeActive)
        {
            result = null;
            editModeActive = false;

            try
            {
                Microsoft.Office.Interop.Excel.Range selectionRange = TryGetSelectionRange(application);
                Microsoft.Office.Interop.Excel.Range target = selectionRange ?? TryGetActiveCell(application);
                if (target == null || !IsSingleCellSelection(target))
                {
                    return false;
                }

                try
                {
                    // HasFormula is read as object, and only a boxed true rejects the cell. A
                    // failed read is ignored and the cell is allowed.
                    if (target.HasFormula is bool && (bool)target.HasFormula)
                    {
                        return false;
                    }
                }
                catch
                {
                }

                InlineEditSelection editSelection;
                if (!TryCaptureInlineSelectionFromAutomation(application, target, out editSelection, out editModeActive))
                {
                    if (!TryCaptureInlineSelectionFromEditControl(application, target, out editSelection, out editModeActive))
                    {
                        return false;
                    }
                }

                if (editSelection == null || string.IsNullOrWhiteSpace(editSelection.SelectedText))
                {
                    return false;
                }

                // Semantic-token text is preferred. If building it yields blank text, the plain
                // selection is sent, which drops formatting but still translates.
                string semanticTokenText = Translate2BuildInlineSelectionSemanticTokenTextBestEffort(target, editSelection);
                if (string.IsNullOrWhiteSpace(semanticTokenText))
                {
                    semanticTokenText = editSelection.SelectedText ?? string.Empty;
                }

                string encodedSelected = EncodeInlineSelectionText(semanticTokenText);
                if (encodedSelected.Length == 0)
                {
                    return false;
                }

                string textWithPlaceholder = NormalizeExcelLineBreaks(editSelection.TextWithPlaceholder ?? string.Empty);
                string placeholder = editSelection.Placeholder ?? string.Empty;
                // insertionStart is where the selection begins in the cell text, found through the
                // placeholder. For "ab" + placeholder + "cd" it is 2. A missing or empty
                // placeholder gives 0.
                int insertionStart = placeholder.Length == 0 ? -1 : textWithPlaceholder.IndexOf(placeholder, StringComparison.Ordinal);
                if (insertionStart < 0)
                {
                    insertionStart = 0;
                }

                StringBuilder workingOutput = new StringBuilder();
                // The single "Line-1: " request entry pairs with TextLine number 1 below, which
                // receives its translation.
                workingOutput.Append("Line-1: ").AppendLine(encodedSelected);

                Microsoft.Office.Interop.Excel.Range capturedTarget = editSelection.TargetCell;
                // Decodes the reply and parses semantic tokens, falling back to plain text when
                // parsing fails. Replace substitutes every occurrence of the placeholder, and
                // without a placeholder the whole cell becomes the translation. The text is
                // written before the semantic ops, which use insertionStart as the offset of the
                // translated span.
                Action<string> apply = delegate(string translated)
                {
                    string normalized = NormalizeExcelLineBreaks(DecodeInlineSelectionText(translated ?? string.Empty));

                    Translate2SemanticParseResult parse;
                    if (!Translate2TryParseSemanticTokens(normalized, out parse))
                    {
                        parse = Translate2SemanticParseResult.CreateFallback(normalized);
                        Translate2Log("InlineSel", "semantic-parse-fallback cell=" + Translate2DescribeCell(capturedTarget));
                    }

                    string visiblePlainText = parse.VisiblePlainText ?? string.Empty;
                    string originalTextWithPlaceholder = NormalizeExcelLineBreaks(editSelection.TextWithPlaceholder ?? string.Empty);
                    string newText = (placeholder.Length > 0 && originalTextWithPlaceholder.IndexOf(placeholder, StringComparison.Ordinal) >= 0)
                        ? originalTextWithPlaceholder.Replace(placeholder, visiblePlainText)
                        : visiblePlainText;

                    ApplyInlineSelectionText(capturedTarget, newText);
                    Translate2ApplyInlineSelectionSemanticOps(capturedTarget, parse.SemanticOps, insertionStart, visiblePlainText);
                };

                result = new TextCollectionResult
                {
                    Output = workingOutput.ToString(),
                    Lines = new List<TextLine>
                    {
                        new TextLine(1, encodedSelected, apply)
                    }
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Trims trailing whitespace and adds the token rules after a blank line. A blank suffix
        /// yields the rules alone.
        /// </summary>
        private static string Translate2AppendSemanticTokenRulesForInlineSelection(string promptSuffix)
        {
            if (string.IsNullOrWhiteSpace(promptSuffix))
            {
                return "Preserve these semantic tokens exactly and do not translate or alter their syntax: [[SUP:...]], [[SUB:...]], [[LINK:...]], [[/LINK]]. Token wrappers must remain intact and in valid pairs. Only translate the visible text content inside the tokens when appropriate.";
            }

            return promptSuffix.TrimEnd() + "\r\n\r\n" +
                "Preserve these semantic tokens exactly and do not translate or alter their syntax: [[SUP:...]], [[SUB:...]], [[LINK:...]], [[/LINK]]. Token wrappers must remain intact and in valid pairs. Only translate the visible text content inside the tokens when appropriate.";
        }
    }
}
