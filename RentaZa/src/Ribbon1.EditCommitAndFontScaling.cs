/*
 * Supports an Excel add-in that ends in-cell editing and scales fonts across sheets. The edit-mode
 * helpers find the focused window through its GUI thread and match it by class name. They can also
 * read the state of the CancelEdit control, locate the edit control among Excel's child windows,
 * and pull focus back to Excel. Two commit routines resolve the same neighbor cell through
 * TryGetCommitNeighborCell: one clicks inside that cell with the mouse, the other selects it and
 * then reselects the original cell. ApplyUpdatesWithReport applies updates keyed by line number
 * and counts the successes and failures. The font-scale ribbon buttons pass +1 or -1 to
 * ApplyGlobalFontScale, which asks for a scope and then walks each chosen worksheet's used-range
 * cells, shapes, SmartArt, charts and groups.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using CalraTor.OfficeAddins.Core;
using Microsoft.Office.Tools.Ribbon;

namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Commits an edit by sending a real left click inside a neighbor cell, then reselecting
        /// the original cell and putting the cursor back. The application and cell fall back to the
        /// host application and its active cell when null. It returns true once the click has been
        /// sent, not once the edit is confirmed as committed. A missing window or neighbor returns
        /// false, and so does any exception.
        /// </summary>
        private static bool TryCommitEditModeByMouseClick(Microsoft.Office.Interop.Excel.Application application, Microsoft.Office.Interop.Excel.Range activeCell)
        {
            try
            {
                var app = application ?? HostContext.Application;
                if (app == null)
                {
                    return false;
                }

                var cell = activeCell ?? TryGetActiveCell(app);
                if (cell == null)
                {
                    return false;
                }

                Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                var row = 0;
                var column = 0;

                // COM reads of Worksheet, Row and Column can throw. A failure here returns false
                // before any mouse input is sent.
                try
                {
                    worksheet = cell.Worksheet as Microsoft.Office.Interop.Excel.Worksheet;
                    row = cell.Row;
                    column = cell.Column;
                }
                catch
                {
                    return false;
                }

                if (worksheet == null || row <= 0 || column <= 0)
                {
                    return false;
                }

                // Uses the same neighbor rule as TryCommitEditModeBySelectionShift, so both commit
                // paths move to the same cell.
                var targetCell = TryGetCommitNeighborCell(worksheet, row, column);
                if (targetCell == null)
                {
                    return false;
                }

                var window = app.ActiveWindow;
                if (window == null)
                {
                    return false;
                }

                // Width and Height are in points. The floor of 1 keeps a zero-size cell from
                // giving a zero or negative offset below.
                var cellWidthPoints = Math.Max(1d, (double)targetCell.Width);
                var cellHeightPoints = Math.Max(1d, (double)targetCell.Height);

                // Picks a point 60% across and halfway down, kept at least 2 points inside the
                // right and bottom edges. Cells 4 points or smaller use the centre. Width 48 gives
                // 28.8, height 15 gives 7.5, width 3 gives 1.5, and width 5 gives min(3, max(2,
                // 3)) = 3.
                var xPoints = cellWidthPoints <= 4d
                    ? cellWidthPoints / 2d
                    : Math.Min(cellWidthPoints - 2d, Math.Max(2d, cellWidthPoints * 0.6d));
                var yPoints = cellHeightPoints <= 4d
                    ? cellHeightPoints / 2d
                    : Math.Min(cellHeightPoints - 2d, Math.Max(2d, cellHeightPoints * 0.5d));

                // Left and Top are sheet positions in points. The offset is added and rounded to
                // an integer before the window converts it to screen pixels, so Left 96 plus 28.8
                // gives 124.8, which becomes 125.
                var xScreen = window.PointsToScreenPixelsX((int)Math.Round(targetCell.Left + xPoints));
                var yScreen = window.PointsToScreenPixelsY((int)Math.Round(targetCell.Top + yPoints));
                // The cursor position is saved before moving it so it can be restored after the
                // click.
                POINT original;
                GetCursorPos(out original);

                SetCursorPos(xScreen, yScreen);
                // Passes the down and up flags in one call to give a single click at the position
                // set just above.
                mouse_event(MouseEventLeftDown | MouseEventLeftUp, 0u, 0u, 0u, UIntPtr.Zero);
                // The short pause lets the click be handled before the selection is changed back.
                Thread.Sleep(20);

                try
                {
                    // Moves the selection back to the original cell. A failure is ignored so the
                    // cursor is still restored on the next step.
                    cell.Select();
                }
                catch
                {
                    // Keep existing cursor restoration path.
                }

                SetCursorPos(original.X, original.Y);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Commits an edit using COM selection only, with no mouse input. It uses the same
        /// application, cell and neighbor resolution as the mouse version. It returns true only
        /// when both Select calls succeed and false on any earlier null or exception.
        /// </summary>
        private static bool TryCommitEditModeBySelectionShift(Microsoft.Office.Interop.Excel.Application application, Microsoft.Office.Interop.Excel.Range activeCell)
        {
            try
            {
                var app = application ?? HostContext.Application;
                if (app == null)
                {
                    return false;
                }

                var cell = activeCell ?? TryGetActiveCell(app);
                if (cell == null)
                {
                    return false;
                }

                Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
                var row = 0;
                var column = 0;

                try
                {
                    worksheet = cell.Worksheet as Microsoft.Office.Interop.Excel.Worksheet;
                    row = cell.Row;
                    column = cell.Column;
                }
                catch
                {
                    return false;
                }

                if (worksheet == null || row <= 0 || column <= 0)
                {
                    return false;
                }

                var targetCell = TryGetCommitNeighborCell(worksheet, row, column);
                if (targetCell == null)
                {
                    return false;
                }

                // The order matters: the neighbor is selected first to move off the edited cell,
                // then the original cell is selected so the selection ends where it began.
                try
                {
                    targetCell.Select();
                    cell.Select();
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Picks the cell used to move off the edited cell. It prefers below, then right, then
        /// above, then left, bounded by the sheet's full row and column counts. For row 5, column 3
        /// it returns row 6, column 3. On the last row it returns the cell to the right. On the
        /// last row and last column it returns the cell above. Non-positive input returns null.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range TryGetCommitNeighborCell(
            Microsoft.Office.Interop.Excel.Worksheet worksheet,
            int row,
            int col)
        {
            if (worksheet == null || row <= 0 || col <= 0)
            {
                return null;
            }

            try
            {
                // The bounds are the whole sheet's row and column counts, not the used range, so
                // "below" is available on every row but the last.
                var maxRows = Convert.ToInt32(worksheet.Rows.Count);
                var maxColumns = Convert.ToInt32(worksheet.Columns.Count);

                if (row < maxRows)
                {
                    return worksheet.Cells[row + 1, col] as Microsoft.Office.Interop.Excel.Range;
                }

                if (col < maxColumns)
                {
                    return worksheet.Cells[row, col + 1] as Microsoft.Office.Interop.Excel.Range;
                }

                if (row > 1)
                {
                    return worksheet.Cells[row - 1, col] as Microsoft.Office.Interop.Excel.Range;
                }

                if (col > 1)
                {
                    return worksheet.Cells[row, col - 1] as Microsoft.Office.Interop.Excel.Range;
                }
            }
            catch
            {
            }

            // Reached when no direction fits, as on a one-cell sheet, or when a COM call threw.
            return null;
        }

        /// <summary>
        /// Brings Excel's main window to the foreground and gives keyboard focus to the edit
        /// control, or to the main window when no edit handle is given. With no application or no
        /// readable Hwnd it returns without doing anything.
        /// </summary>
        private static void ForceExcelFocus(IntPtr editHwnd, Microsoft.Office.Interop.Excel.Application application)
        {
            var app = application ?? HostContext.Application;
            if (app == null)
            {
                return;
            }

            var excelWindowHandle = IntPtr.Zero;
            try
            {
                // Hwnd is converted through Int32. Any failure leaves the handle at zero, which
                // ends the method below.
                excelWindowHandle = new IntPtr(Convert.ToInt32(app.Hwnd));
            }
            catch
            {
                excelWindowHandle = IntPtr.Zero;
            }

            if (excelWindowHandle == IntPtr.Zero)
            {
                return;
            }

            uint excelProcessId;
            var excelThreadId = GetWindowThreadProcessId(excelWindowHandle, out excelProcessId);
            var callerThreadId = GetCurrentThreadId();
            var attached = false;

            try
            {
                // Input queues are attached only when both thread ids are known and differ. Win32
                // SetFocus only works for windows whose thread input is attached to the caller's,
                // so no attach is needed on the same thread.
                if (excelThreadId != 0 && callerThreadId != 0 && excelThreadId != callerThreadId)
                {
                    attached = AttachThreadInput(callerThreadId, excelThreadId, true);
                }

                SetForegroundWindow(excelWindowHandle);
                if (editHwnd != IntPtr.Zero)
                {
                    SetFocus(editHwnd);
                }
                else
                {
                    SetFocus(excelWindowHandle);
                }
            }
            finally
            {
                // The detach runs in finally and only when the attach succeeded, so the caller's
                // thread is never left attached to Excel's input.
                if (attached)
                {
                    AttachThreadInput(callerThreadId, excelThreadId, false);
                }
            }
        }

        /// <summary>
        /// Converts all line breaks to a single LF. Null or empty input returns an empty string.
        /// </summary>
        private static string NormalizeExcelLineBreaks(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // CRLF is replaced before lone CR. Reversing the order would turn each CRLF into two
            // LFs; as written, "a\r\nb\rc" becomes "a\nb\nc".
            return text
                .Replace("\r\n", "\n")
                .Replace("\r", "\n");
        }

        /// <summary>
        /// Returns the edit control handle, or zero. The focused window is tried first, then the
        /// child windows of Excel's main window are searched for the first whose class passes
        /// IsExcelEditControl. Unlike the other helpers, a null application does not fall back to
        /// the host application; it ends at zero once the focused-window check fails.
        /// </summary>
        private static IntPtr FindEditControlHandle(Microsoft.Office.Interop.Excel.Application application)
        {
            var focusedWindow = GetExcelFocusedHandle(application);
            if (focusedWindow != IntPtr.Zero && IsExcelEditControl(focusedWindow))
            {
                return focusedWindow;
            }

            var excelHandle = IntPtr.Zero;
            try
            {
                excelHandle = application != null
                    ? new IntPtr(Convert.ToInt32(application.Hwnd))
                    : IntPtr.Zero;
            }
            catch
            {
                excelHandle = IntPtr.Zero;
            }

            if (excelHandle == IntPtr.Zero)
            {
                return IntPtr.Zero;
            }

            var found = IntPtr.Zero;
            // The callback stores the match in the captured local and returns false to stop
            // enumeration at the first hit. It returns true to keep searching.
            EnumChildWindows(
                excelHandle,
                (handle, _) =>
                {
                    if (IsExcelEditControl(handle))
                    {
                        found = handle;
                        return false;
                    }

                    return true;
                },
                IntPtr.Zero);

            return found;
        }

        /// <summary>
        /// Reports edit mode from two signals: the focused window has the edit-control class, or
        /// the built-in CancelEdit control is enabled in CommandBars. Any exception or missing
        /// object gives false.
        /// </summary>
        private static bool IsEditModeActive(Microsoft.Office.Interop.Excel.Application application)
        {
            try
            {
                var app = application ?? HostContext.Application;
                if (app == null)
                {
                    return false;
                }

                var focusedWindow = GetExcelFocusedHandle(app);
                if (focusedWindow != IntPtr.Zero && IsExcelEditControl(focusedWindow))
                {
                    return true;
                }

                var commandBars = app.CommandBars;
                if (commandBars == null)
                {
                    return false;
                }

                return commandBars.GetEnabledMso("CancelEdit");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the window class name into a 64-character buffer and compares it to the fixed
        /// class name, ignoring case. A zero handle or a failed class-name read returns false.
        /// </summary>
        private static bool IsExcelEditControl(IntPtr hwnd)
        {
            if (hwnd == IntPtr.Zero)
            {
                return false;
            }

            var className = new StringBuilder(64);
            if (GetClassName(hwnd, className, className.Capacity) == 0)
            {
                return false;
            }

            return string.Equals(className.ToString(), "EXCEL6", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Finds the focused window on Excel's GUI thread. The root is Excel's main window, or the
        /// foreground window when the application is null or its Hwnd cannot be read. The thread of
        /// that root is then queried with GetGUIThreadInfo. Every failure returns zero.
        /// </summary>
        private static IntPtr GetExcelFocusedHandle(Microsoft.Office.Interop.Excel.Application application)
        {
            try
            {
                var excelHandle = IntPtr.Zero;
                try
                {
                    excelHandle = application != null ? new IntPtr(Convert.ToInt32(application.Hwnd)) : IntPtr.Zero;
                }
                catch
                {
                    excelHandle = IntPtr.Zero;
                }

                var root = excelHandle != IntPtr.Zero ? excelHandle : GetForegroundWindow();
                if (root == IntPtr.Zero)
                {
                    return IntPtr.Zero;
                }

                uint pid;
                var threadId = GetWindowThreadProcessId(root, out pid);
                if (threadId == 0)
                {
                    return IntPtr.Zero;
                }

                // Win32 requires cbSize to hold the structure's size before GetGUIThreadInfo is
                // called; without it the call fails.
                var guiThreadInfo = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
                if (!GetGUIThreadInfo(threadId, ref guiThreadInfo))
                {
                    return IntPtr.Zero;
                }

                if (guiThreadInfo.hwndFocus != IntPtr.Zero)
                {
                    return guiThreadInfo.hwndFocus;
                }

                // Falls back to the active window when nothing has focus, so the result is not
                // always an edit control. Callers check it with IsExcelEditControl.
                if (guiThreadInfo.hwndActive != IntPtr.Zero)
                {
                    return guiThreadInfo.hwndActive;
                }

                return IntPtr.Zero;
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        private static ApplyReport ApplyUpdatesWithReport(
            IReadOnlyCollection<TextLine> lines,
            IDictionary<int, string> updates)
        {
            var report = new ApplyReport();
            if (lines == null || updates == null)
            {
                return report;
            }

            // ToDictionary throws when two lines share a LineNumber. That exception is not caught
            // here and leaves the method.
            var lineLookup = lines.ToDictionary(l => l.LineNumber, l => l);

            foreach (var update in updates.OrderBy(u => u.Key))
            {
                TextLine line;
                if (!lineLookup.TryGetValue(update.Key, out line))
                {
                    report.FailedCount++;
                    report.FailedMessages.Add($"Line {update.Key}: not found.");
                    continue;
                }

                try
                {
                    // A null update value is applied as an empty string, not skipped.
                    line.Apply(update.Value ?? string.Empty);
                    report.AppliedCount++;
                }
                catch (Exception ex)
                {
                    report.FailedCount++;
                    report.FailedMessages.Add($"Line {update.Key}: {ex.Message}");
                }
            }

            return report;
        }

        /// <summary>
        /// Step +1 goes to the shared scaling routine.
        /// </summary>
        private void GlobalFontScaleUpButton_Click(object sender, RibbonControlEventArgs e)
        {
            ApplyGlobalFontScale(+1);
        }

        /// <summary>
        /// Step -1 goes to the shared scaling routine.
        /// </summary>
        private void GlobalFontScaleDownButton_Click(object sender, RibbonControlEventArgs e)
        {
            ApplyGlobalFontScale(-1);
        }

        /// <summary>
        /// Needs an active workbook, then asks for a scope. Cancelling the dialog returns without
        /// logging. Sheet scope scales only the active worksheet; Document scope scales every
        /// worksheet. Any exception is logged and shown in a message box. Sheets already scaled
        /// before the failure keep their new sizes.
        /// </summary>
        private void ApplyGlobalFontScale(int step)
        {
            try
            {
                var application = HostContext.Application;
                var workbook = application?.ActiveWorkbook;
                if (workbook == null)
                {
                    MessageBox.Show("No active workbook is available for font scaling.", "PowerBun", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var scope = PromptGlobalFontScaleScope();
                if (scope == null)
                {
                    return;
                }

                Translate2UiLogger.Info($"Global font scaling started. Scope={scope.Value}, Step={step.ToString(CultureInfo.InvariantCulture)}");

                switch (scope.Value)
                {
                    case GlobalFontScaleScope.Sheet:
                        var sheet = application.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                        if (sheet == null)
                        {
                            MessageBox.Show("No active worksheet is available for font scaling.", "PowerBun", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }

                        ScaleWorksheetFonts(sheet, step);
                        break;
                    // Any scope other than Sheet, including Document, takes the whole-workbook
                    // path.
                    default:
                        // OfType keeps only Worksheet objects, so chart sheets and other sheet
                        // kinds in Worksheets are skipped.
                        foreach (var worksheet in workbook.Worksheets.OfType<Microsoft.Office.Interop.Excel.Worksheet>())
                        {
                            ScaleWorksheetFonts(worksheet, step);
                        }

                        break;
                }

                Translate2UiLogger.Info($"Global font scaling completed. Scope={scope.Value}, Step={step.ToString(CultureInfo.InvariantCulture)}");
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Error("Global font scaling failed.", ex);
                MessageBox.Show(ex.Message, "PowerBun Font Scaling Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds a modal scope dialog in code. Sheet and Document store their scope in form.Tag
        /// and close with OK. Cancel, or closing through the control box, leads to null.
        /// </summary>
        private GlobalFontScaleScope? PromptGlobalFontScaleScope()
        {
            using (var form = new Form())
            using (var prompt = new Label())
            using (var buttons = new FlowLayoutPanel())
            using (var sheetButton = new Button())
            using (var documentButton = new Button())
            using (var cancelButton = new Button())
            {
                form.Text = "PowerBun Font Scaler";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new System.Drawing.Size(360, 105);
                form.ControlBox = true;
                UiAssets.ApplyTo(form);

                prompt.Dock = DockStyle.Top;
                prompt.Height = 42;
                prompt.Padding = new Padding(12, 12, 12, 0);
                prompt.Text = "Choose scope for font scaling:";
                prompt.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

                buttons.Dock = DockStyle.Fill;
                buttons.FlowDirection = FlowDirection.LeftToRight;
                buttons.WrapContents = false;
                buttons.Padding = new Padding(12, 6, 12, 12);

                // One handler serves both scope buttons; the clicked button's Tag carries the
                // scope onto the form.
                EventHandler setScope = (s, _) =>
                {
                    var button = s as Button;
                    if (button == null)
                    {
                        return;
                    }

                    form.Tag = button.Tag;
                    form.DialogResult = DialogResult.OK;
                    form.Close();
                };

                sheetButton.Text = "Sheet";
                sheetButton.AutoSize = true;
                sheetButton.Tag = GlobalFontScaleScope.Sheet;
                sheetButton.Click += setScope;

                documentButton.Text = "Document";
                documentButton.AutoSize = true;
                documentButton.Tag = GlobalFontScaleScope.Document;
                documentButton.Click += setScope;

                cancelButton.Text = "Cancel";
                cancelButton.AutoSize = true;
                cancelButton.Click += (s, _) =>
                {
                    form.DialogResult = DialogResult.Cancel;
                    form.Close();
                };

                buttons.Controls.Add(sheetButton);
                buttons.Controls.Add(documentButton);
                buttons.Controls.Add(cancelButton);
                // The Fill panel is added before the Top label. Docking gives the label the top
                // strip first and the panel the remaining area.
                form.Controls.Add(buttons);
                form.Controls.Add(prompt);

                // Widens the form to fit its contents: the sum of each visible button's preferred
                // width plus margins, or the prompt text plus padding plus 20, whichever is
                // larger, plus 72, and never below 340. Three 75-pixel buttons with 3-pixel
                // margins give 243, and 243 + 72 = 315, so the width becomes 340. The height stays
                // at 105.
                var buttonsWidth = 0;
                foreach (var control in buttons.Controls)
                {
                    if (control is Control c && c.Visible)
                    {
                        var preferredSize = c.GetPreferredSize(System.Drawing.Size.Empty);
                        buttonsWidth += preferredSize.Width + c.Margin.Left + c.Margin.Right;
                    }
                }

                var promptTextSize = TextRenderer.MeasureText(prompt.Text ?? string.Empty, prompt.Font);
                var promptWidth = promptTextSize.Width + prompt.Padding.Left + prompt.Padding.Right + 20;
                var minimumWidth = Math.Max(340, Math.Max(buttonsWidth, promptWidth) + 72);
                form.ClientSize = new System.Drawing.Size(minimumWidth, form.ClientSize.Height);

                // Checking the Tag's type as well as the result means an OK close without a stored
                // scope still returns null.
                if (form.ShowDialog() != DialogResult.OK || !(form.Tag is GlobalFontScaleScope))
                {
                    return null;
                }

                return (GlobalFontScaleScope)form.Tag;
            }
        }

        /// <summary>
        /// Scales the used-range cells, then the sheet's shapes. Shapes are still processed when
        /// UsedRange cannot be read.
        /// </summary>
        private void ScaleWorksheetFonts(Microsoft.Office.Interop.Excel.Worksheet worksheet, int step)
        {
            if (worksheet == null)
            {
                return;
            }

            Microsoft.Office.Interop.Excel.Range range = null;
            try
            {
                range = worksheet.UsedRange;
            }
            catch
            {
                range = null;
            }

            if (range != null)
            {
                ScaleRangeCellFonts(range, step);
            }

            ScaleWorksheetObjectFonts(worksheet, step);
        }

        /// <summary>
        /// Reads the range's row and column counts once, then visits every cell row by row. It uses
        /// 1-based Cells indices relative to the range's top-left corner. An unreadable count ends
        /// the method; an unreadable cell is skipped. Exceptions from ScaleCellFonts are not caught
        /// here.
        /// </summary>
        private void ScaleRangeCellFonts(Microsoft.Office.Interop.Excel.Range range, int step)
        {
            if (range == null)
            {
                return;
            }

            int rowCount;
            int columnCount;
            try
            {
                rowCount = SafeToInt(range.Rows != null ? range.Rows.Count : 0);
                columnCount = SafeToInt(range.Columns != null ? range.Columns.Count : 0);
            }
            catch
            {
                return;
            }

            for (var row = 1; row <= rowCount; row++)
            {
                for (var column = 1; column <= columnCount; column++)
                {
                    Microsoft.Office.Interop.Excel.Range cell = null;
                    try
                    {
                        cell = range.Cells[row, column] as Microsoft.Office.Interop.Excel.Range;
                    }
                    catch
                    {
                        cell = null;
                    }

                    if (cell == null)
                    {
                        continue;
                    }

                    ScaleCellFonts(cell, step);
                }
            }
        }

        /// <summary>
        /// Scales the cell's font in one go. When its characters differ in size the font as a
        /// whole has no size, so each character of the cell's text is scaled on its own.
        /// </summary>
        private void ScaleCellFonts(Microsoft.Office.Interop.Excel.Range cell, int step)
        {
            // The per-character path below runs only when scaling the whole-cell font reports
            // failure.
            if (TryScaleDynamicFont(GetDynamicFont(cell), step))
            {
                return;
            }

            // The character count comes from Value2 as invariant text. A null value gives an empty
            // string and no characters to scale.
            string text = Convert.ToString(cell.Value2, CultureInfo.InvariantCulture) ?? string.Empty;
            for (int characterIndex = 1; characterIndex <= text.Length; characterIndex++)
            {
                try
                {
                    // Characters is 1-based with length 1, so each character is scaled on its own.
                    // A failure on one character is ignored and the loop continues.
                    TryScaleDynamicFont(cell.Characters[characterIndex, 1].Font, step);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Scales the text of every shape on the sheet: text boxes, SmartArt, charts and the
        /// shapes inside groups. A sheet whose Shapes cannot be read has nothing to scale.
        /// </summary>
        private void ScaleWorksheetObjectFonts(Microsoft.Office.Interop.Excel.Worksheet worksheet, int step)
        {
            Microsoft.Office.Interop.Excel.Shapes shapes;
            try
            {
                shapes = worksheet.Shapes;
            }
            catch
            {
                return;
            }

            // Shapes.Count is read again on each pass. The path label, such as
            // "Sheet.Data.Shape[2]", is used only in warning messages.
            for (int i = 1; i <= SafeToInt(shapes.Count); i++)
            {
                ScaleShapeFonts(shapes.Item(i), step, "Sheet." + worksheet.Name + ".Shape[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }
        }

        /// <summary>
        /// Each kind of content has its own try, so a shape without a text frame still has its
        /// SmartArt, chart or group items scaled.
        /// </summary>
        private void ScaleShapeFonts(Microsoft.Office.Interop.Excel.Shape shape, int step, string path)
        {
            if (shape == null)
            {
                return;
            }

            // Text-frame failures are ignored silently, while the SmartArt, chart and group
            // failures below are logged as warnings.
            try
            {
                if (shape.TextFrame2 != null && shape.TextFrame2.TextRange != null)
                {
                    ScaleTextRange2Fonts(shape.TextFrame2.TextRange, step);
                }
            }
            catch
            {
            }

            try
            {
                if (shape.HasSmartArt == MsoTriState.msoTrue && shape.SmartArt != null)
                {
                    foreach (SmartArtNode node in shape.SmartArt.AllNodes)
                    {
                        if (node != null && node.TextFrame2 != null && node.TextFrame2.TextRange != null)
                        {
                            ScaleTextRange2Fonts(node.TextFrame2.TextRange, step);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Warning("SmartArt scaling skipped (" + (path ?? "Shape") + "): " + ex.Message);
            }

            try
            {
                if (shape.HasChart == MsoTriState.msoTrue && shape.Chart != null)
                {
                    ScaleDynamicChartFonts(shape.Chart, step);
                }
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Warning("Chart scaling skipped (" + (path ?? "Shape") + "): " + ex.Message);
            }

            try
            {
                if (shape.Type == MsoShapeType.msoGroup && shape.GroupItems != null)
                {
                    for (int i = 1; i <= SafeToInt(shape.GroupItems.Count); i++)
                    {
                        // Groups are handled by recursion, extending the path label, so the first
                        // item of that shape is logged as "Sheet.Data.Shape[2].Group[1]".
                        ScaleShapeFonts(shape.GroupItems.Item(i), step, (path ?? "Shape") + ".Group[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Warning("Grouped shape scaling skipped (" + (path ?? "Shape") + "): " + ex.Message);
            }
        }
    }
}
