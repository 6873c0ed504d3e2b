/*
 * Finds the text a user has selected inside a single Excel cell and turns it into a one-line
 * translation job with a callback that writes the translated text back.
 * TryBuildInlineSelectionResult is the entry point. It first asks UI Automation for the focused
 * control's selection, then a wider automation search, then the Win32 edit control under focus or
 * among Excel's child windows. If none of these yields a selection and edit mode is not detected,
 * it falls back to the whole cell value. Captured text is stored as a template in which the
 * selection is swapped for a unique placeholder. Line breaks are encoded as tokens before the text
 * leaves this code and decoded again before any write.
 */
namespace RentaZa
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Windows.Automation;
    using System.Windows.Automation.Text;
    using CalraTor.OfficeAddins.Core;

    public partial class Ribbon1
    {
        /// <summary>
        /// Returns true with a single-line result, or false when there is nothing to translate. The
        /// out flags report whether edit mode was seen and whether only part of the cell was taken.
        /// Any exception ends in false with the outputs left at their defaults or as last set.
        /// </summary>
        private static bool TryBuildInlineSelectionResult(
            Microsoft.Office.Interop.Excel.Application application,
            Microsoft.Office.Interop.Excel.Range selectionRange,
            out TextCollectionResult result,
            out bool editModeActive,
            out bool usedInlineSelection)
        {
            result = null;
            editModeActive = false;
            usedInlineSelection = false;

            try
            {
                // An explicit selection wins; without one the active cell is used, and anything
                // other than one cell is rejected.
                var targetCell = selectionRange ?? TryGetActiveCell(application);
                if (targetCell == null || !IsSingleCellSelection(targetCell))
                {
                    return false;
                }

                try
                {
                    // The cast yields null for any non-bool value, so only a definite true rejects
                    // the cell. An exception while reading the property is ignored, and the cell
                    // is treated as having no formula.
                    var hasFormula = targetCell.HasFormula as bool?;
                    if (hasFormula == true)
                    {
                        return false;
                    }
                }
                catch
                {
                }

                // An empty or null value is rejected before any window or automation work starts.
                var sourceText = Convert.ToString(targetCell.Value2) ?? string.Empty;
                if (sourceText.Length == 0)
                {
                    return false;
                }

                // Automation is tried first; the edit-control capture runs only if it fails, and
                // its editModeActive value then replaces the one automation set.
                if (TryCaptureInlineSelectionFromAutomation(application, targetCell, out var selection, out editModeActive)
                    || TryCaptureInlineSelectionFromEditControl(application, targetCell, out selection, out editModeActive))
                {
                    // Encoding returns empty for whitespace-only text, so a selection of only
                    // spaces or breaks gives no result.
                    var selectedText = EncodeInlineSelectionText(selection.SelectedText);
                    if (selectedText.Length == 0)
                    {
                        return false;
                    }

                    usedInlineSelection = true;
                    var output = new StringBuilder();
                    output.Append("Line-1: ").AppendLine(selectedText);

                    var placeholder = selection.Placeholder;
                    var templateText = selection.TextWithPlaceholder;
                    var targetCellForMutation = selection.TargetCell;
                    // The callback rebuilds the whole text from the captured template. For
                    // example, with "Hello world" and "world" selected, the template is "Hello
                    // __PB_SEL_<32 hex>__". The translation "mundo" is decoded and put in the
                    // placeholder's place, which gives "Hello mundo" for ApplyInlineSelectionText.
                    Action<string> applyTranslation = translated =>
                    {
                        var translatedSegment = DecodeInlineSelectionText(translated ?? string.Empty);
                        var rebuiltText = templateText.Replace(placeholder, translatedSegment);
                        ApplyInlineSelectionText(targetCellForMutation, rebuiltText);
                    };

                    result = new TextCollectionResult
                    {
                        Output = output.ToString(),
                        Lines = new List<TextLine> { new TextLine(1, selectedText, applyTranslation) }
                    };
                    return true;
                }

                // When edit mode was detected but no selection could be captured, no whole-cell
                // result is built.
                if (editModeActive)
                {
                    return false;
                }

                var encoded = EncodeInlineSelectionText(sourceText);
                if (encoded.Length == 0)
                {
                    return false;
                }

                var fallbackOutput = new StringBuilder();
                fallbackOutput.Append("Line-1: ").AppendLine(encoded);

                // The cell is resolved to its worksheet and address now, so the write-back later
                // looks the range up again rather than holding this Range.
                var applySingleCellTranslation = BuildWholeCellApplyAction(targetCell);
                Action<string> applyWholeCell = translated =>
                {
                    var translatedCell = DecodeInlineSelectionText(translated ?? string.Empty);
                    applySingleCellTranslation(translatedCell);
                };

                result = new TextCollectionResult
                {
                    Output = fallbackOutput.ToString(),
                    Lines = new List<TextLine>
                    {
                        new TextLine(1, encoded, applyWholeCell)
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
        /// Reads the selection from a Win32 edit control and builds the template by having the
        /// control itself swap the selection for a placeholder. It then reads the control's text
        /// back and puts the original selection back in place. The control ends with its original
        /// text whether the capture succeeds or fails.
        /// </summary>
        private static bool TryCaptureInlineSelectionFromEditControl(
            Microsoft.Office.Interop.Excel.Application application,
            Microsoft.Office.Interop.Excel.Range targetCell,
            out InlineEditSelection selection,
            out bool editModeActive)
        {
            selection = null;
            editModeActive = false;

            // editModeActive comes from the lookup and is kept even when a later check here
            // returns false.
            if (!TryGetEditControlSelection(application, out var editSelection, out editModeActive))
            {
                return false;
            }

            var text = editSelection.Text;
            if (editSelection.SelectionLength <= 0 || string.IsNullOrEmpty(text))
            {
                return false;
            }

            // TryReadEditSelection has already checked that start and end fall inside the text, so
            // this slice stays in range.
            var selectedText = text.Substring(editSelection.SelectionStart, editSelection.SelectionLength);
            if (string.IsNullOrWhiteSpace(selectedText))
            {
                return false;
            }

            // A fresh GUID in "N" form (32 hex digits) makes the marker unlikely to occur in real
            // cell text.
            var placeholder = "__PB_SEL_" + Guid.NewGuid().ToString("N") + "__";
            if (!ReplaceEditSelection(editSelection.Hwnd, editSelection.SelectionStart, editSelection.SelectionLength, placeholder))
            {
                return false;
            }

            // Reading the text back, instead of splicing the string here, gives the control's own
            // text around the placeholder. If the placeholder cannot be found, the selection is
            // restored and the capture fails.
            var templateText = ReadEditControlText(editSelection.Hwnd);
            if (string.IsNullOrEmpty(templateText) || templateText.IndexOf(placeholder, StringComparison.Ordinal) < 0)
            {
                // The placeholder now spans placeholder.Length characters from the same start, so
                // that span is what gets replaced by the original text.
                ReplaceEditSelection(editSelection.Hwnd, editSelection.SelectionStart, placeholder.Length, selectedText);
                return false;
            }

            // The restore on success leaves the user's visible text as it was before the capture.
            ReplaceEditSelection(editSelection.Hwnd, editSelection.SelectionStart, placeholder.Length, selectedText);

            selection = new InlineEditSelection
            {
                TargetCell = targetCell,
                SelectedText = selectedText,
                Placeholder = placeholder,
                TextWithPlaceholder = templateText
            };
            return true;
        }

        /// <summary>
        /// Captures the selection from the focused window through the UI Automation TextPattern, or
        /// from ValuePattern text when TextPattern gives none. It builds the template by splitting
        /// the string, without touching the control.
        /// </summary>
        private static bool TryCaptureInlineSelectionFromAutomation(
            Microsoft.Office.Interop.Excel.Application application,
            Microsoft.Office.Interop.Excel.Range targetCell,
            out InlineEditSelection selection,
            out bool editModeActive)
        {
            selection = null;
            editModeActive = false;

            var focused = GetExcelFocusedHandle(application);
            if (focused == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                var element = AutomationElement.FromHandle(focused);
                if (element == null)
                {
                    return false;
                }

                // The class name is read into the buffer but is not used further in this method.
                var className = new StringBuilder(64);
                GetClassName(focused, className, className.Capacity);

                string documentText = null;
                string selectedText = null;
                var selectionStart = -1;
                var selectionLength = 0;
                var hasTextPattern = false;
                var hasValuePattern = false;

                if (element.TryGetCurrentPattern(TextPattern.Pattern, out var textPatternObj))
                {
                    hasTextPattern = true;
                    var textPattern = (TextPattern)textPatternObj;
                    var documentRange = textPattern.DocumentRange;
                    documentText = documentRange?.GetText(-1);
                    var selectionRanges = textPattern.GetSelection();
                    if (selectionRanges != null && selectionRanges.Length > 0)
                    {
                        var selectionRange = selectionRanges[0];
                        selectedText = selectionRange.GetText(-1);

                        // The selection's offset is measured as text lengths. The prefix runs from
                        // the document start to the selection start, and the included range runs
                        // to the selection end. For "abc def" with "def" selected, the prefix "abc
                        // " gives start 4, the included "abc def" gives 7, and the length is 7 − 4
                        // = 3.
                        var prefixRange = documentRange.Clone();
                        prefixRange.MoveEndpointByRange(
                            TextPatternRangeEndpoint.End,
                            selectionRange,
                            TextPatternRangeEndpoint.Start);

                        var includedRange = documentRange.Clone();
                        includedRange.MoveEndpointByRange(
                            TextPatternRangeEndpoint.End,
                            selectionRange,
                            TextPatternRangeEndpoint.End);

                        var prefixText = prefixRange.GetText(-1);
                        var includedText = includedRange.GetText(-1);

                        selectionStart = string.IsNullOrEmpty(prefixText) ? 0 : prefixText.Length;
                        var includedLength = string.IsNullOrEmpty(includedText) ? 0 : includedText.Length;
                        selectionLength = Math.Max(0, includedLength - selectionStart);
                    }
                }

                // ValuePattern is read only when TextPattern gave no document text. It supplies
                // text but no selection, so this path then falls through to the search below.
                if (string.IsNullOrEmpty(documentText) && element.TryGetCurrentPattern(ValuePattern.Pattern, out var valuePatternObj))
                {
                    hasValuePattern = true;
                    var valuePattern = (ValuePattern)valuePatternObj;
                    documentText = valuePattern.Current.Value;
                }

                // Edit mode here means that the focused element exposes either text pattern.
                editModeActive = hasTextPattern || hasValuePattern;

                if (string.IsNullOrEmpty(documentText) ||
                    string.IsNullOrEmpty(selectedText) ||
                    selectionLength <= 0)
                {
                    // When text, selection or length is missing, the whole decision passes to the
                    // tree search, and its editModeActive replaces the value just set.
                    return TryCaptureInlineSelectionFromAutomationSearch(application, targetCell, out selection, out editModeActive);
                }

                // The offsets come from measured lengths, so they are checked against the document
                // text before any Substring call can throw.
                if (selectionStart < 0 || selectionStart + selectionLength > documentText.Length)
                {
                    return false;
                }

                var placeholder = "__PB_SEL_" + Guid.NewGuid().ToString("N") + "__";
                var templateText =
                    documentText.Substring(0, selectionStart) +
                    placeholder +
                    documentText.Substring(selectionStart + selectionLength);

                selection = new InlineEditSelection
                {
                    TargetCell = targetCell,
                    SelectedText = selectedText,
                    Placeholder = placeholder,
                    TextWithPlaceholder = templateText
                };
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fallback that searches Excel's main window subtree for Document or Edit elements and
        /// takes the first one with a non-blank TextPattern selection. The offsets are measured the
        /// same way as in the focused-element capture. editModeActive becomes true only when a
        /// candidate succeeds.
        /// </summary>
        private static bool TryCaptureInlineSelectionFromAutomationSearch(
            Microsoft.Office.Interop.Excel.Application application,
            Microsoft.Office.Interop.Excel.Range targetCell,
            out InlineEditSelection selection,
            out bool editModeActive)
        {
            selection = null;
            editModeActive = false;

            AutomationElement root = null;
            try
            {
                var hwnd = IntPtr.Zero;
                try
                {
                    // Reading Hwnd is a COM call, so a failure is treated like having no window.
                    hwnd = application != null ? new IntPtr(application.Hwnd) : IntPtr.Zero;
                }
                catch
                {
                    hwnd = IntPtr.Zero;
                }

                if (hwnd != IntPtr.Zero)
                {
                    root = AutomationElement.FromHandle(hwnd);
                }
            }
            catch
            {
                root = null;
            }

            if (root == null)
            {
                return false;
            }

            var editCondition = new OrCondition(
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Document),
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));

            AutomationElementCollection candidates;
            try
            {
                candidates = root.FindAll(TreeScope.Subtree, editCondition);
            }
            catch
            {
                return false;
            }

            if (candidates == null || candidates.Count == 0)
            {
                return false;
            }

            // Only the first 40 matches are examined, which bounds the number of automation calls
            // when the tree holds many elements.
            const int maxCandidates = 40;
            var candidateCount = Math.Min(maxCandidates, candidates.Count);
            for (var i = 0; i < candidateCount; i++)
            {
                var candidate = candidates[i];
                if (candidate == null)
                {
                    continue;
                }

                try
                {
                    if (!candidate.TryGetCurrentPattern(TextPattern.Pattern, out var textPatternObj))
                    {
                        continue;
                    }

                    var textPattern = (TextPattern)textPatternObj;
                    var selectionRanges = textPattern.GetSelection();
                    if (selectionRanges == null || selectionRanges.Length == 0)
                    {
                        continue;
                    }

                    var selectionRange = selectionRanges[0];
                    var selectedText = selectionRange.GetText(-1);
                    if (string.IsNullOrWhiteSpace(selectedText))
                    {
                        continue;
                    }

                    var documentRange = textPattern.DocumentRange;
                    var documentText = documentRange?.GetText(-1);
                    if (string.IsNullOrEmpty(documentText))
                    {
                        continue;
                    }

                    var prefixRange = documentRange.Clone();
                    prefixRange.MoveEndpointByRange(
                        TextPatternRangeEndpoint.End,
                        selectionRange,
                        TextPatternRangeEndpoint.Start);

                    var includedRange = documentRange.Clone();
                    includedRange.MoveEndpointByRange(
                        TextPatternRangeEndpoint.End,
                        selectionRange,
                        TextPatternRangeEndpoint.End);

                    var prefixText = prefixRange.GetText(-1);
                    var includedText = includedRange.GetText(-1);
                    var selectionStart = string.IsNullOrEmpty(prefixText) ? 0 : prefixText.Length;
                    var includedLength = string.IsNullOrEmpty(includedText) ? 0 : includedText.Length;
                    var selectionLength = Math.Max(0, includedLength - selectionStart);

                    if (selectionLength <= 0 || selectionStart < 0 || selectionStart + selectionLength > documentText.Length)
                    {
                        continue;
                    }

                    var placeholder = "__PB_SEL_" + Guid.NewGuid().ToString("N") + "__";
                    var templateText =
                        documentText.Substring(0, selectionStart) +
                        placeholder +
                        documentText.Substring(selectionStart + selectionLength);

                    editModeActive = true;
                    selection = new InlineEditSelection
                    {
                        TargetCell = targetCell,
                        SelectedText = selectedText,
                        Placeholder = placeholder,
                        TextWithPlaceholder = templateText
                    };
                    return true;
                }
                catch
                {
                    // An element that throws, for example because it vanished during the search,
                    // is skipped and the next one is tried.
                    continue;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks for an edit-control selection: first the focused window, then each Excel child
        /// window that IsExcelEditControl accepts. A non-empty selection is required in each case.
        /// When none is found, IsEditModeActive decides the flag.
        /// </summary>
        private static bool TryGetEditControlSelection(
            Microsoft.Office.Interop.Excel.Application application,
            out EditControlSelection selection,
            out bool editModeActive)
        {
            selection = null;
            editModeActive = false;

            var focused = GetExcelFocusedHandle(application);
            if (TryReadEditSelection(focused, out selection, requireSelection: true))
            {
                editModeActive = true;
                return true;
            }

            var excelHwnd = IntPtr.Zero;
            try
            {
                excelHwnd = application != null ? new IntPtr(application.Hwnd) : IntPtr.Zero;
            }
            catch
            {
                excelHwnd = IntPtr.Zero;
            }

            if (excelHwnd == IntPtr.Zero)
            {
                return false;
            }

            EditControlSelection found = null;
            // Returning false from the callback stops EnumChildWindows, so enumeration ends at the
            // first control whose selection reads successfully.
            EnumChildWindows(excelHwnd, delegate (IntPtr handle, IntPtr lParam)
            {
                if (found != null)
                {
                    return false;
                }

                if (!IsExcelEditControl(handle))
                {
                    return true;
                }

                if (TryReadEditSelection(handle, out found, requireSelection: true))
                {
                    return false;
                }

                return true;
            }, IntPtr.Zero);

            if (found != null)
            {
                editModeActive = true;
                selection = found;
                return true;
            }

            editModeActive = IsEditModeActive(application);
            return false;
        }

        /// <summary>
        /// Builds a selection from the control's text and its current selection start and end. When
        /// requireSelection is set, a collapsed caret (end ≤ start) is rejected.
        /// </summary>
        private static bool TryReadEditSelection(IntPtr hwnd, out EditControlSelection selection, bool requireSelection)
        {
            selection = null;
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }

            var text = ReadEditControlText(hwnd);
            if (text == null)
            {
                return false;
            }

            int start;
            int end;
            SendMessage(hwnd, EmGetSel, out start, out end);
            // The bounds are checked against the text just read, because the later Substring call
            // relies on start and end lying inside it.
            if (start < 0 || end > text.Length)
            {
                return false;
            }

            if (requireSelection && end <= start)
            {
                return false;
            }

            selection = new EditControlSelection
            {
                Hwnd = hwnd,
                Text = text,
                SelectionStart = start,
                SelectionLength = end - start
            };

            return true;
        }

        /// <summary>
        /// Returns empty, rather than null, both for an empty control and for text longer than
        /// 200000 characters. The buffer is sized to the reported length plus one.
        /// </summary>
        private static string ReadEditControlText(IntPtr hwnd)
        {
            var length = (int)SendMessage(hwnd, WmGetTextLength, IntPtr.Zero, IntPtr.Zero);
            if (length <= 0 || length > 200000)
            {
                return string.Empty;
            }

            var builder = new StringBuilder(length + 1);
            SendMessage(hwnd, 0x0D, (IntPtr)builder.Capacity, builder);
            return builder.ToString();
        }

        /// <summary>
        /// Selects the range [start, start + length) and replaces it with the given text, which can
        /// be null and is then treated as empty. It returns false only for a zero handle or a
        /// thrown exception, not when the control ignores the messages.
        /// </summary>
        private static bool ReplaceEditSelection(IntPtr hwnd, int start, int length, string replacement)
        {
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                SendMessage(hwnd, EmSetSel, (IntPtr)start, (IntPtr)(start + length));
                SendMessage(hwnd, EmReplaceSel, (IntPtr)1, replacement ?? string.Empty);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Turns CR, LF and VT into tokens so that the text travels as one line. Because CR is
        /// replaced before LF, "\r\n" becomes the CR token followed by the LF token.
        /// Whitespace-only input becomes empty, which callers treat as "nothing to translate".
        /// </summary>
        private static string EncodeInlineSelectionText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return text
                .Replace("\r", InlineTokenCr13)
                .Replace("\n", InlineTokenLf10)
                .Replace("\u000b", InlineTokenVt11);
        }

        /// <summary>
        /// Reverses the encoding, token by token, in the same order. Null or empty input gives
        /// empty, and the write-back callbacks skip empty results.
        /// </summary>
        private static string DecodeInlineSelectionText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text
                .Replace(InlineTokenCr13, "\r")
                .Replace(InlineTokenLf10, "\n")
                .Replace(InlineTokenVt11, "\u000b");
        }

        /// <summary>
        /// Builds the translation instructions. A blank target language is replaced by the words
        /// "target language". Any non-blank suffix is trimmed at the end and kept in front,
        /// separated by a blank line.
        /// </summary>
        private static string AppendInlineSelectionRules(string promptSuffix, string targetLanguage)
        {
            var language = string.IsNullOrWhiteSpace(targetLanguage) ? "target language" : targetLanguage.Trim();
            var languageRule =
                "Translate every token-delimited segment into " + language + ". " +
                "Do not keep source-language words unchanged unless they are proper nouns, codes, or product names.";

            var tokenRules =
                "Preserve these exact break tokens and their order: __PB_CR13__ (paragraph), " +
                "__PB_LF10__ (line break), __PB_VT11__ (manual line break). " +
                "Do not remove, translate, merge, split, or reorder these tokens. " +
                languageRule;

            if (string.IsNullOrWhiteSpace(promptSuffix))
            {
                return tokenRules;
            }

            return promptSuffix.TrimEnd() + "\r\n\r\n" + tokenRules;
        }

        #region Ribbon handlers

        /// <summary>
        /// Each handler forwards to the existing click handler with the ribbon as sender and null
        /// event args.
        /// </summary>
        internal void HandleRibbonLoad()
        {
            Ribbon1_Load(this, null);
        }

        internal void HandlePowerTranslate()
        {
            Translate2CalraTorButton_Click(this, null);
        }

        internal void HandleSetPrompt()
        {
            SetPromptButton_Click(this, null);
        }

        internal void HandleSettings()
        {
            OpenAiSettingsButton_Click(this, null);
        }

        internal void HandleGlobalFontScaleUp()
        {
            GlobalFontScaleUpButton_Click(this, null);
        }

        internal void HandleGlobalFontScaleDown()
        {
            GlobalFontScaleDownButton_Click(this, null);
        }
#endregion

        /// <summary>
        /// Makes a callback that replaces characters [startIndex, startIndex + length) of the
        /// cell's value at the time the callback runs. Start and length are clamped to the current
        /// text. For example, "Hello world" with start 6, length 5 and "mundo" gives "Hello mundo".
        /// If the cell has shrunk to "Hi", the start becomes 2 and the length 0, and nothing is
        /// written.
        /// </summary>
        private static Action<string> BuildCellSegmentApplyAction(
            Microsoft.Office.Interop.Excel.Range sourceCell,
            int startIndex,
            int length)
        {
            if (!TryResolveCellTarget(sourceCell, out var worksheet, out var address))
            {
                // Without a worksheet and address the callback does nothing, so callers always
                // receive a usable delegate.
                return delegate { };
            }

            return delegate(string translatedSegment)
            {
                var updatedSegment = DecodeInlineSelectionText(translatedSegment ?? string.Empty);
                // An empty translation leaves the cell unchanged instead of deleting the segment.
                if (updatedSegment.Length == 0)
                {
                    return;
                }

                try
                {
                    var currentText = Convert.ToString(worksheet.Range[address].Value2) ?? string.Empty;
                    var currentLength = currentText.Length;
                    var safeStart = Math.Max(0, Math.Min(startIndex, currentLength));
                    var safeLength = Math.Max(0, Math.Min(length, currentLength - safeStart));
                    if (safeLength <= 0)
                    {
                        return;
                    }

                    var rebuiltText =
                        currentText.Substring(0, safeStart) +
                        updatedSegment +
                        currentText.Substring(safeStart + safeLength);

                    worksheet.Range[address].Value2 = rebuiltText;
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Makes a callback that overwrites the whole cell with the decoded translation, skipping
        /// an empty one and ignoring a failed write.
        /// </summary>
        private static Action<string> BuildWholeCellApplyAction(Microsoft.Office.Interop.Excel.Range sourceCell)
        {
            if (!TryResolveCellTarget(sourceCell, out var worksheet, out var address))
            {
                return delegate { };
            }

            return delegate(string translatedCell)
            {
                var decoded = DecodeInlineSelectionText(translatedCell ?? string.Empty);
                if (decoded.Length == 0)
                {
                    return;
                }

                try
                {
                    worksheet.Range[address].Value2 = decoded;
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Succeeds only when both the worksheet and a non-empty address are read. Each read
        /// swallows its own exception.
        /// </summary>
        private static bool TryResolveCellTarget(
            Microsoft.Office.Interop.Excel.Range sourceCell,
            out Microsoft.Office.Interop.Excel.Worksheet outWorksheet,
            out string outAddress)
        {
            outWorksheet = null;
            outAddress = string.Empty;

            if (sourceCell == null)
            {
                return false;
            }

            try
            {
                outWorksheet = sourceCell.Worksheet;
            }
            catch
            {
                outWorksheet = null;
            }

            try
            {
                // Passing false twice gives a relative A1 address such as "B3" rather than "$B$3".
                outAddress = Convert.ToString(sourceCell.Address[false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1]) ?? string.Empty;
            }
            catch
            {
                outAddress = string.Empty;
            }

            return outWorksheet != null && outAddress.Length > 0;
        }

        /// <summary>
        /// Returns null when the application is null or when reading ActiveCell throws.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range TryGetActiveCell(Microsoft.Office.Interop.Excel.Application application)
        {
            try
            {
                return application != null ? application.ActiveCell : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
