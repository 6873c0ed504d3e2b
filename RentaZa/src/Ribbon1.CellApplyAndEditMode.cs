/*
 * Writes translated text back into Excel cells and gets Excel out of cell edit mode when a write
 * is refused. Segment and whole-cell replacements build the final string and pass it to
 * TrySetCellValue, which writes Value2 and, if that throws, commits or cancels the pending edit
 * and writes once more. Inline selection text first goes straight into the in-cell edit control
 * and is then committed by a two-stage timer sequence that sends Enter and reselects the active
 * cell while the message queue is pumped. Keystrokes reach Excel through SendKeys or as SendInput
 * key-down/key-up pairs, after the Excel window is given focus.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;

namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Win32 SendInput values: the keyboard input type, the key-up flag, and the virtual-key
        /// code of Enter.
        /// </summary>
        private const uint INPUT_KEYBOARD = 1;
        private const uint KEYEVENTF_KEYUP = 2;
        private const int VK_RETURN = 13;

        /// <summary>
        /// Replaces length characters starting at startIndex with the translation; out-of-range
        /// arguments are clamped instead of throwing.
        /// </summary>
        private static void ApplyCellSegmentTranslation(Excel.Range targetCell, int startIndex, int length, string translated)
        {
            if (targetCell == null)
            {
                return;
            }

            // A null or empty cell value becomes an empty string, so the splice still works and
            // just inserts the replacement.
            var cellText = Convert.ToString(targetCell.Value2) ?? string.Empty;
            // Example: on "Hello world" (11 chars), start 6 and length 5 with "мир" give "Hello
            // мир"; start 20 clamps to 11 with length 0, which appends; start -3 clamps to 0.
            var safeStart = Math.Max(0, Math.Min(startIndex, cellText.Length));
            // Length is capped to the characters left after safeStart, so start 6 with length 100
            // on an 11-character text takes 5.
            var safeLength = Math.Max(0, Math.Min(length, cellText.Length - safeStart));
            var replacement = translated ?? string.Empty;
            var updatedText = cellText.Substring(0, safeStart) + replacement + cellText.Substring(safeStart + safeLength);

            TrySetCellValue(targetCell, updatedText);
        }

        /// <summary>
        /// The whole cell value is replaced; a null translation clears the cell.
        /// </summary>
        private static void ApplyWholeCellTranslation(Excel.Range targetCell, string translated)
        {
            if (targetCell == null)
            {
                return;
            }

            var replacement = translated ?? string.Empty;
            TrySetCellValue(targetCell, replacement);
        }

        /// <summary>
        /// The first write is tried as is; any failure is taken to mean the cell is blocked,
        /// usually by edit mode, and is answered with one recovery attempt.
        /// </summary>
        private static void TrySetCellValue(Excel.Range targetCell, string value)
        {
            var normalized = NormalizeExcelLineBreaks(value);
            try
            {
                targetCell.Value2 = normalized ?? string.Empty;
            }
            catch
            {
                var app = HostContext.Application;
                // Committing with Enter is tried first; Escape is sent only if the commit is not
                // confirmed, because Escape drops the text being edited.
                var editModeCommitted = TryCommitEditMode(app);
                if (editModeCommitted || TryExitEditMode(app))
                {
                    // A short pause gives Excel time to leave edit mode; without a commit or
                    // cancel the retry runs at once.
                    Thread.Sleep(50);
                }

                // This retry is not guarded, so a second failure propagates to the caller.
                targetCell.Value2 = normalized ?? string.Empty;
            }
        }

        /// <summary>
        /// The in-cell editor is preferred; the direct cell write is the fallback whenever the
        /// editor path returns false.
        /// </summary>
        private static void ApplyInlineSelectionText(Excel.Range targetCell, string value)
        {
            if (targetCell == null)
            {
                return;
            }

            var normalized = NormalizeExcelLineBreaks(value);
            if (TryApplyToEditControl(HostContext.Application, targetCell, normalized))
            {
                return;
            }

            // A false result can also come after the text was already put into the editor but the
            // commit was not confirmed, so the value is then written a second time.
            TrySetCellValue(targetCell, normalized);
        }

        private static bool TryApplyToEditControl(Excel.Application application, Excel.Range targetCell, string value)
        {
            var targetApp = application ?? HostContext.Application;
            if (targetApp == null)
            {
                return false;
            }

            // Without an open edit control the cell is not being edited and there is nothing to
            // type into.
            var editHandle = FindEditControlHandle(targetApp);
            if (editHandle == IntPtr.Zero)
            {
                return false;
            }

            try
            {
                var normalized = NormalizeExcelLineBreaks(value);
                // The first message, with bounds 0 and -1, sets the selection, and the second
                // replaces it with the normalized text so the editor holds the full new value.
                SendMessage(editHandle, EmSetSel, IntPtr.Zero, new IntPtr(-1));
                SendMessage(editHandle, EmReplaceSel, (IntPtr)1, normalized);
                Thread.Sleep(20);

                // The result of the commit is what the method reports, whatever happens in the
                // writes and selection below.
                var committed = TryCommitEditMode(targetApp);
                try
                {
                    // Once edit mode is off, the value is also written directly, so the cell holds
                    // the text even if Enter committed something else.
                    if (!IsEditModeActive(targetApp))
                    {
                        var worksheet = targetCell.Worksheet;
                        // The relative A1 address (for example "B3") resolves a fresh Range on the
                        // worksheet; the original reference is used only when that fails.
                        var address = targetCell.Address[false, false];
                        if (worksheet != null && !string.IsNullOrWhiteSpace(address))
                        {
                            worksheet.Range[address].Value2 = normalized;
                        }
                        else
                        {
                            targetCell.Value2 = normalized;
                        }
                    }
                }
                catch
                {
                }

                try
                {
                    // The target cell is reselected so the cursor stays on it after the commit;
                    // failures here are ignored.
                    var parentWorksheet = targetCell.Worksheet;
                    var parentAddress = targetCell.Address[false, false];
                    if (parentWorksheet != null && !string.IsNullOrWhiteSpace(parentAddress))
                    {
                        parentWorksheet.Range[parentAddress].Select();
                    }
                }
                catch
                {
                }

                return committed;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Cancels the current edit: focuses the edit control's window if there is one, sends
        /// Escape, and checks whether edit mode ended.
        /// </summary>
        private static bool TryExitEditMode(Excel.Application application)
        {
            try
            {
                var app = application ?? HostContext.Application;
                if (app == null)
                {
                    return false;
                }

                var windowHandle = FindEditControlHandle(app);
                if (windowHandle != IntPtr.Zero)
                {
                    try
                    {
                        ForceExcelFocus(windowHandle, app);
                    }
                    catch
                    {
                    }
                }

                SendEscapeToExcel(app);
                Thread.Sleep(30);
                // Success after the first Escape ends here; otherwise one more Escape is sent and
                // the final state is returned.
                if (!IsEditModeActive(app))
                {
                    return true;
                }

                // One bounded retry only; never poll in a loop.
                if (IsEditModeActive(app))
                {
                    SendEscapeToExcel(app);
                    Thread.Sleep(30);
                }

                return !IsEditModeActive(app);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any exception from the commit sequence counts as "not committed".
        /// </summary>
        private static bool TryCommitEditMode(Excel.Application application)
        {
            try
            {
                var app = application ?? HostContext.Application;
                if (app == null)
                {
                    return false;
                }

                return TryCommitEditStayAndReselectDeferred(app);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Сразу Enter (без ожидания после replace). Такт 1: вернуть фокус Excel и
        /// отправить Enter; такт 2: переселект активной ячейки. Таймеры 1 мс;
        /// ожидание не дольше 300 мс. Enter commits the active cell only; Ctrl+Enter would fill
        /// every selected cell with the edited text.
        /// </summary>
        private static bool TryCommitEditStayAndReselectDeferred(Excel.Application application)
        {
            // Runs two one-shot WinForms timers on the calling thread and pumps messages until
            // both ticks have run or 300 ms pass.
            var app = application ?? HostContext.Application;
            if (app == null)
            {
                return false;
            }

            var stage2Done = false;
            System.Windows.Forms.Timer stage1Timer = null;
            System.Windows.Forms.Timer stage2Timer = null;

            try
            {
                stage1Timer = new System.Windows.Forms.Timer();
                stage1Timer.Interval = 1;
                stage1Timer.Tick += (s, e) =>
                {
                    // Each timer stops and disposes itself on its first tick and clears its
                    // variable, so the finally block does not dispose it again.
                    stage1Timer.Stop();
                    stage1Timer.Dispose();
                    stage1Timer = null;

                    try
                    {
                        // Вернуть фокус Excel, затем отправить Enter через SendKeys.
                        ForceExcelFocus(IntPtr.Zero, app);
                        System.Windows.Forms.SendKeys.SendWait("{ENTER}");
                    }
                    catch
                    {
                    }

                    // Такт 2: переселект активной ячейки.
                    stage2Timer = new System.Windows.Forms.Timer();
                    stage2Timer.Interval = 1;
                    stage2Timer.Tick += (s2, e2) =>
                    {
                        stage2Timer.Stop();
                        stage2Timer.Dispose();
                        stage2Timer = null;

                        Excel.Range reselectRange = null;
                        try
                        {
                            // ActiveCell is read after the Enter has been handled, so whichever
                            // cell is active then is selected again.
                            reselectRange = app.ActiveCell;
                            reselectRange?.Select();
                        }
                        catch
                        {
                        }
                        finally
                        {
                            if (reselectRange != null && Marshal.IsComObject(reselectRange))
                            {
                                // The Range obtained here is a COM object and is released at once
                                // instead of waiting for the garbage collector.
                                Marshal.ReleaseComObject(reselectRange);
                            }

                            // Set in finally, so the wait loop ends even if the reselect throws.
                            stage2Done = true;
                        }
                    };
                    stage2Timer.Start();
                };

                stage1Timer.Start();

                // Ждём завершения не дольше 300 мс, обрабатывая очередь сообщений.
                var waitStart = Environment.TickCount;
                // Timer ticks arrive only through the message queue, so DoEvents must run here for
                // either stage to fire; the int subtraction stays correct across a TickCount wrap.
                while (!stage2Done && Environment.TickCount - waitStart < 300)
                {
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(1);
                }
            }
            finally
            {
                // After a timeout any timer that has not fired yet is stopped and disposed, so it
                // cannot tick later.
                if (stage1Timer != null)
                {
                    stage1Timer.Stop();
                    stage1Timer.Dispose();
                }

                if (stage2Timer != null)
                {
                    stage2Timer.Stop();
                    stage2Timer.Dispose();
                }
            }

            // Возвращаем успех если edit mode точно выключен.
            return !IsEditModeActive(app);
        }

        /// <summary>
        /// SendInput is given a key-down and key-up pair for Escape; every error is swallowed.
        /// </summary>
        private static void SendEscapeToExcel(Excel.Application application)
        {
            try
            {
                var app = application ?? HostContext.Application;
                if (app == null)
                {
                    return;
                }

                // Keep focus on the Excel window while sending Escape.
                ForceExcelFocus(IntPtr.Zero, app);
                var inputs = new[]
                {
                    new INPUT
                    {
                        type = INPUT_KEYBOARD,
                        ki = new KEYBDINPUT
                        {
                            wVk = VkEscape,
                            dwFlags = 0
                        }
                    },
                    new INPUT
                    {
                        type = INPUT_KEYBOARD,
                        ki = new KEYBDINPUT
                        {
                            wVk = VkEscape,
                            dwFlags = KEYEVENTF_KEYUP
                        }
                    }
                };

                SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same down/up pair as SendEscapeToExcel, with the Enter key instead.
        /// </summary>
        private static void SendEnterToExcel(Excel.Application application)
        {
            try
            {
                var app = application ?? HostContext.Application;
                if (app == null)
                {
                    return;
                }

                ForceExcelFocus(IntPtr.Zero, app);
                var inputs = new[]
                {
                    new INPUT
                    {
                        type = INPUT_KEYBOARD,
                        ki = new KEYBDINPUT
                        {
                            wVk = VK_RETURN,
                            dwFlags = 0
                        }
                    },
                    new INPUT
                    {
                        type = INPUT_KEYBOARD,
                        ki = new KEYBDINPUT
                        {
                            wVk = VK_RETURN,
                            dwFlags = KEYEVENTF_KEYUP
                        }
                    }
                };

                SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Control is pressed first and released last, so Enter goes down and up while Control is
        /// held.
        /// </summary>
        private static void SendCtrlEnterToExcel(Excel.Application application)
        {
            try
            {
                var app = application ?? HostContext.Application;
                if (app == null)
                {
                    return;
                }

                ForceExcelFocus(IntPtr.Zero, app);
                var inputs = new[]
                {
                    new INPUT
                    {
                        type = INPUT_KEYBOARD,
                        ki = new KEYBDINPUT
                        {
                            wVk = VkControl,
                            dwFlags = 0
                        }
                    },
                    new INPUT
                    {
                        type = INPUT_KEYBOARD,
                        ki = new KEYBDINPUT
                        {
                            wVk = VK_RETURN,
                            dwFlags = 0
                        }
                    },
                    new INPUT
                    {
                        type = INPUT_KEYBOARD,
                        ki = new KEYBDINPUT
                        {
                            wVk = VK_RETURN,
                            dwFlags = KEYEVENTF_KEYUP
                        }
                    },
                    new INPUT
                    {
                        type = INPUT_KEYBOARD,
                        ki = new KEYBDINPUT
                        {
                            wVk = VkControl,
                            dwFlags = KEYEVENTF_KEYUP
                        }
                    }
                };

                SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
            }
            catch
            {
            }
        }
    }
}
