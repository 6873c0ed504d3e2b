/*
 * Translates the collected text units of a workbook in three passes and gathers those units from a
 * selection, a sheet or every worksheet. Pass 1 sends numbered line blocks in batches under one
 * shared job id, and each returned line becomes a unit's locked plain-text translation. Pass 2
 * sends only units with mixed inline formatting, several at a time, to get formatted HTML, and
 * keeps the HTML only if its stripped text equals the locked text exactly. Pass 3 then writes each
 * unit back one at a time. Line numbers tie the passes together, so collection must number units
 * uniquely and the passes must run in this order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalraTor.OfficeAddins.Core;
using ExcelPrimaryInterop = Microsoft.Office.Interop.Excel;

namespace RentaZa
{
    public partial class Ribbon1
    {
        private async Task ExecuteTranslate2PipelineAsync(
            CalraTorV2Client client,
            List<Translate2CellUnit> units,
            string sourceLanguage,
            string targetLanguage,
            string domain,
            string tone,
            int batchSize,
            IProgress<Translate2ProgressUpdate> progress,
            CancellationToken cancellationToken)
        {
            // Counters for all three passes, logged at the end of each pass and passed into pass
            // 3.
            Translate2Diagnostics diagnostics = new Translate2Diagnostics();
            diagnostics.TotalUnits = units.Count;
            // The run id has a UTC timestamp plus the first 8 hex digits of a new GUID, so two
            // runs in the same millisecond still get distinct ids in the log.
            string runId = "xlsx-t2-" + DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Translate2Log("Run", "pipeline-start runId=" + runId +
                ", totalUnits=" + diagnostics.TotalUnits.ToString(CultureInfo.InvariantCulture) +
                ", sourceLanguage=" + (sourceLanguage ?? string.Empty) +
                ", targetLanguage=" + (targetLanguage ?? string.Empty) +
                ", domain=" + (domain ?? string.Empty) +
                ", tone=" + (tone ?? string.Empty) +
                ", batchSize=" + batchSize.ToString(CultureInfo.InvariantCulture));
            // ToDictionary throws on a repeated LineNumber, which is one reason collection must
            // number units without repeats. This map is used only to find a unit when logging pass
            // 1 lines.
            Dictionary<int, Translate2CellUnit> unitByLine = units.ToDictionary(u => u.LineNumber, u => u);

            List<Translate2LineBatch> batches = Translate2BuildPass1Batches(units, batchSize);
            // One step per pass 1 batch, one per unit in pass 2 and one per unit in pass 3. For
            // example, 3 batches and 10 units give 23 steps. Math.Max keeps the total at least 1
            // even with no batches and no units.
            int totalSteps = Math.Max(1, batches.Count + units.Count + units.Count);
            int completedSteps = 0;
            progress.Report(new Translate2ProgressUpdate("Preparing translation...", completedSteps, totalSteps));

            diagnostics.Pass1CellsSent = units.Count;
            Dictionary<int, string> translatedByLine = new Dictionary<int, string>();
            // One job id is shared by every pass 1 batch, unlike the per-run log id.
            string translationJobId = "xlsx-" + Guid.NewGuid().ToString("N");
            Translate2Log("Pass1", "job_id_shared=" + translationJobId);
            for (int batchIndex = 0; batchIndex < batches.Count; batchIndex++)
            {
                // Cancellation is checked only between batches; a request already sent is
                // cancelled only through the token given to the client.
                cancellationToken.ThrowIfCancellationRequested();
                Translate2LineBatch batch = batches[batchIndex];
                progress.Report(new Translate2ProgressUpdate("Translating content... Batch " + (batchIndex + 1).ToString(CultureInfo.InvariantCulture) + " of " + batches.Count.ToString(CultureInfo.InvariantCulture), completedSteps, totalSteps));
                Translate2LogVerbose("Pass1.Request", "runId=" + runId + ", batchIndex=" + (batchIndex + 1).ToString(CultureInfo.InvariantCulture) + ", lineNumbers=" + string.Join(",", batch.LineNumbers.Select(n => n.ToString(CultureInfo.InvariantCulture))) + ", lineBlock=" + Translate2TruncateForPayload(batch.LineBlock));
                // ConfigureAwait(true) resumes on the captured context, so the rest of the
                // pipeline keeps running where it started, including the writes in pass 3.
                string rawResult = await client.TranslatePass1Async(sourceLanguage, targetLanguage, batch.LineBlock, domain, tone, translationJobId, cancellationToken).ConfigureAwait(true);
                Translate2LogVerbose("Pass1.Response", "runId=" + runId + ", batchIndex=" + (batchIndex + 1).ToString(CultureInfo.InvariantCulture) + ", rawLineBlock=" + Translate2TruncateForPayload(rawResult));
                // The parsed map is keyed by the number inside each bracketed line tag. Lines the
                // batch did not ask for are counted in Pass1ReturnedLines but never copied.
                Dictionary<int, string> parsed = Translate2ParseBracketedLineBlock(rawResult);
                diagnostics.Pass1ReturnedLines += parsed.Count;
                for (int i = 0; i < batch.LineNumbers.Count; i++)
                {
                    int lineNumber = batch.LineNumbers[i];
                    string translated;
                    // A batch line missing from the response fails the whole run rather than
                    // leaving a cell untranslated.
                    if (!parsed.TryGetValue(lineNumber, out translated))
                    {
                        throw new InvalidOperationException("Pass 1 response is missing [Line-" + lineNumber.ToString(CultureInfo.InvariantCulture) + "].");
                    }

                    // A null translation is stored as empty, so later passes never see null for a
                    // returned line.
                    translatedByLine[lineNumber] = translated ?? String.Empty;
                    Translate2CellUnit unitForLog;
                    if (unitByLine.TryGetValue(lineNumber, out unitForLog))
                    {
                        Translate2LogVerbose("Pass1.Line", "runId=" + runId + ", line=" + lineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unitForLog) + ", sourceTokens=" + Translate2TruncateForPayload(unitForLog.SourceTextWithSemanticTokens) + ", translatedRaw=" + Translate2TruncateForPayload(translated));
                    }
                }

                // A batch counts as a step only after all its lines have been stored.
                completedSteps++;
                progress.Report(new Translate2ProgressUpdate("Translating content... Batch " + (batchIndex + 1).ToString(CultureInfo.InvariantCulture) + " of " + batches.Count.ToString(CultureInfo.InvariantCulture), completedSteps, totalSteps));
            }

            // This checks every unit, not only those placed in batches, so a unit left out of
            // batching also stops the run here.
            for (int i = 0; i < units.Count; i++)
            {
                string translated;
                if (!translatedByLine.TryGetValue(units[i].LineNumber, out translated))
                {
                    throw new InvalidOperationException("Pass 1 did not return a translation for line " + units[i].LineNumber.ToString(CultureInfo.InvariantCulture) + ".");
                }

                // Break tokens are decoded only here, after pass 1. The locked text is the plain
                // reference that pass 2 output is verified against and the fallback when that
                // check fails.
                units[i].LockedTranslatedText = Translate2DecodeBreakTokens(translated ?? String.Empty);
                Translate2LogVerbose("Pass1.Locked", "runId=" + runId + ", line=" + units[i].LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(units[i]) + ", lockedText=" + Translate2TruncateForPayload(units[i].LockedTranslatedText));
            }
            Translate2Log("Pass1", "cellsSent=" + diagnostics.Pass1CellsSent.ToString(CultureInfo.InvariantCulture) + ", linesReturned=" + diagnostics.Pass1ReturnedLines.ToString(CultureInfo.InvariantCulture) + ", batches=" + batches.Count.ToString(CultureInfo.InvariantCulture));

            Queue<Translate2Pass2WorkItem> pass2Queue = new Queue<Translate2Pass2WorkItem>();
            int pass2CompletedCells = 0;
            for (int i = 0; i < units.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Translate2CellUnit unit = units[i];
                // Units with uniform formatting skip pass 2. Their final text is the locked text,
                // and each one still adds a pass 2 step so the progress total stays exact.
                if (!unit.HasInlineFormattingVariation)
                {
                    diagnostics.Pass2SkippedUniform++;
                    unit.FinalTranslated = unit.LockedTranslatedText;
                    Translate2LogVerbose("Pass2.Skip", "runId=" + runId + ", line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", reason=uniform-formatting, lockedText=" + Translate2TruncateForPayload(unit.LockedTranslatedText));
                    pass2CompletedCells++;
                    completedSteps++;
                    progress.Report(new Translate2ProgressUpdate("Formatting text... " + pass2CompletedCells.ToString(CultureInfo.InvariantCulture) + " of " + units.Count.ToString(CultureInfo.InvariantCulture) + " completed", completedSteps, totalSteps));
                    continue;
                }

                diagnostics.Pass2EligibleMixed++;
                diagnostics.Pass2Executed++;
                // Reports progress without advancing it; an eligible unit counts as done only when
                // its pass 2 response has been handled.
                progress.Report(new Translate2ProgressUpdate("Formatting text... " + pass2CompletedCells.ToString(CultureInfo.InvariantCulture) + " of " + units.Count.ToString(CultureInfo.InvariantCulture) + " completed", completedSteps, totalSteps));
                // The reference HTML is built only when absent, so a value already set on the unit
                // is kept.
                if (unit.SourceReferenceHtml == null)
                {
                    unit.SourceReferenceHtml = Translate2BuildSourceReferenceHtml(unit);
                }

                Translate2LogVerbose("Pass2.Request", "runId=" + runId + ", line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", lockedText=" + Translate2TruncateForPayload(unit.LockedTranslatedText) + ", sourceReferenceHtml=" + Translate2TruncateForPayload(unit.SourceReferenceHtml));
                // UnitIndex records the unit's position, because responses are handled in
                // completion order, not list order.
                pass2Queue.Enqueue(new Translate2Pass2WorkItem
                {
                    Unit = unit,
                    UnitIndex = i
                });
            }

            if (pass2Queue.Count > 0)
            {
                // At least one request runs, and never more than the queued items or the constant.
                // For example, 3 queued items and a larger constant give a limit of 3.
                int concurrencyLimit = Math.Max(1, Math.Min(Translate2MaxConcurrentPass2Requests, pass2Queue.Count));
                List<Task<Translate2Pass2CallResult>> inFlight = new List<Task<Translate2Pass2CallResult>>(concurrencyLimit);

                // Fills the window up to the limit; the rest stays queued and starts one at a time
                // as earlier calls finish.
                while (pass2Queue.Count > 0 && inFlight.Count < concurrencyLimit)
                {
                    Translate2Pass2WorkItem workItem = pass2Queue.Dequeue();
                    inFlight.Add(Translate2ExecutePass2CallAsync(client, workItem, cancellationToken));
                }

                while (inFlight.Count > 0)
                {
                    // Cancellation is checked before each wait for a finished call; calls already
                    // in flight see only the token passed to them.
                    cancellationToken.ThrowIfCancellationRequested();
                    Task<Translate2Pass2CallResult> completedTask = await Task.WhenAny(inFlight).ConfigureAwait(true);
                    inFlight.Remove(completedTask);

                    // Awaiting the finished task gives its result or rethrows its exception, so a
                    // failed pass 2 call ends the pipeline here.
                    Translate2Pass2CallResult result = await completedTask.ConfigureAwait(true);
                    diagnostics.Pass2LatencyTotalMs += result.LatencyMs;
                    Translate2CellUnit unit = result.WorkItem.Unit;
                    Translate2LogVerbose("Pass2.Response", "runId=" + runId + ", line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", latencyMs=" + result.LatencyMs.ToString(CultureInfo.InvariantCulture) + ", formattedHtml=" + Translate2TruncateForPayload(result.FormattedTranslatedHtml));

                    // The HTML is reduced to plain text with tags removed and entities decoded. An
                    // ordinal comparison then checks that pass 2 changed only markup. For example,
                    // "<b>Hello</b> world" strips to "Hello world" and passes when the locked text
                    // is "Hello world".
                    string stripped = Translate2StripHtmlTagsAndDecode(result.FormattedTranslatedHtml ?? String.Empty);
                    if (String.Equals(stripped, unit.LockedTranslatedText ?? String.Empty, StringComparison.Ordinal))
                    {
                        diagnostics.Pass2VerifyPassed++;
                        unit.FinalTranslated = result.FormattedTranslatedHtml ?? String.Empty;
                        Translate2LogVerbose("Pass2.Verify", "runId=" + runId + ", line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", status=pass, stripped=" + Translate2TruncateForPayload(stripped));
                    }
                    else
                    {
                        // On failure the formatted HTML is dropped and the plain locked text is
                        // used, so the translated words stay exactly as pass 1 gave them.
                        diagnostics.Pass2VerifyFailed++;
                        unit.FinalTranslated = unit.LockedTranslatedText ?? String.Empty;
                        string locked = unit.LockedTranslatedText ?? String.Empty;
                        // The index of the first differing character is logged with both lengths,
                        // to show where the formatted text drifted.
                        int firstDiff = Translate2FindFirstDifferenceIndex(stripped, locked);
                        Translate2Log("Pass2", "verification-fail line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
                            " cell=" + Translate2DescribeCell(unit.Cell) +
                            " lockedLen=" + locked.Length.ToString(CultureInfo.InvariantCulture) +
                            " strippedLen=" + (stripped ?? String.Empty).Length.ToString(CultureInfo.InvariantCulture) +
                            " firstDiff=" + firstDiff.ToString(CultureInfo.InvariantCulture));
                        Translate2LogVerbose("Pass2.Verify", "runId=" + runId + ", line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", status=fail, lockedText=" + Translate2TruncateForPayload(locked) + ", strippedText=" + Translate2TruncateForPayload(stripped));
                    }

                    pass2CompletedCells++;
                    completedSteps++;
                    progress.Report(new Translate2ProgressUpdate("Formatting text... " + pass2CompletedCells.ToString(CultureInfo.InvariantCulture) + " of " + units.Count.ToString(CultureInfo.InvariantCulture) + " completed", completedSteps, totalSteps));

                    // Each finished call frees one slot, which is refilled from the queue, so at
                    // most the limit of calls run until the queue is empty.
                    if (pass2Queue.Count > 0)
                    {
                        Translate2Pass2WorkItem nextWorkItem = pass2Queue.Dequeue();
                        inFlight.Add(Translate2ExecutePass2CallAsync(client, nextWorkItem, cancellationToken));
                    }
                }
            }

            Translate2Log("Pass2", "eligibleMixed=" + diagnostics.Pass2EligibleMixed.ToString(CultureInfo.InvariantCulture) +
                ", skippedUniform=" + diagnostics.Pass2SkippedUniform.ToString(CultureInfo.InvariantCulture) +
                ", executed=" + diagnostics.Pass2Executed.ToString(CultureInfo.InvariantCulture) +
                ", verifyPass=" + diagnostics.Pass2VerifyPassed.ToString(CultureInfo.InvariantCulture) +
                ", verifyFail=" + diagnostics.Pass2VerifyFailed.ToString(CultureInfo.InvariantCulture) +
                ", avgLatencyMs=" + diagnostics.GetAveragePass2LatencyMs().ToString("0.0", CultureInfo.InvariantCulture));

            // Pass 3 runs only after every pass 2 call has finished, one unit at a time in list
            // order.
            for (int i = 0; i < units.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Translate2CellUnit unit = units[i];
                progress.Report(new Translate2ProgressUpdate("Applying final changes... Please wait...", completedSteps, totalSteps));
                Translate2LogVerbose("Pass3.Begin", "runId=" + runId + ", line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) + ", target=" + Translate2DescribeUnitTarget(unit) + ", finalTranslated=" + Translate2TruncateForPayload(unit.FinalTranslated) + ", lockedTranslated=" + Translate2TruncateForPayload(unit.LockedTranslatedText));
                // Diagnostics are passed in, and their Pass3FormattingDowngrades count is logged
                // after this loop.
                Translate2ApplyPass3(unit, diagnostics);
                diagnostics.Pass3CompletedCells++;
                completedSteps++;
                progress.Report(new Translate2ProgressUpdate("Applying final changes... Please wait...", completedSteps, totalSteps));
            }

            Translate2Log("Pass3", "completedCells=" + diagnostics.Pass3CompletedCells.ToString(CultureInfo.InvariantCulture) + ", formattingDowngrades=" + diagnostics.Pass3FormattingDowngrades.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Runs one pass 2 request and pairs its response with the work item and the elapsed time.
        /// It reads only the unit's locked text and reference HTML, with null sent as empty.
        /// </summary>
        private static async Task<Translate2Pass2CallResult> Translate2ExecutePass2CallAsync(
            CalraTorV2Client client,
            Translate2Pass2WorkItem workItem,
            CancellationToken cancellationToken)
        {
            if (client == null) throw new ArgumentNullException("client");
            if (workItem == null || workItem.Unit == null) throw new ArgumentNullException("workItem");

            // The stopwatch covers only the client call, so LatencyMs is the time to get one
            // formatted response.
            System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                // ConfigureAwait(false) is used here because the code after the await only builds
                // the result object.
                string result = await client.FormatPass2Async(
                    workItem.Unit.LockedTranslatedText ?? String.Empty,
                    workItem.Unit.SourceReferenceHtml ?? String.Empty,
                    cancellationToken).ConfigureAwait(false);

                // LatencyMs is read before the finally block stops the watch. If the call throws,
                // no result is built and the exception goes to the caller.
                return new Translate2Pass2CallResult
                {
                    WorkItem = workItem,
                    FormattedTranslatedHtml = result ?? String.Empty,
                    LatencyMs = sw.ElapsedMilliseconds
                };
            }
            finally
            {
                sw.Stop();
            }
        }

        /// <summary>
        /// Collects the units of one scope, numbered from 1 without gaps or repeats because the
        /// pipeline keys units by line number. Selection takes the selected objects when objects
        /// are selected, else the selected cells or the active cell; Sheet takes the active
        /// sheet's cells and objects; Document those of every worksheet.
        /// </summary>
        private List<Translate2CellUnit> Translate2CollectUnits(ExcelPrimaryInterop.Application application, TranslateScope scope)
        {
            // Units are numbered from 1, and the counter runs on across all sheets, cells and
            // objects in one scope.
            List<Translate2CellUnit> units = new List<Translate2CellUnit>();
            int lineNumber = 1;
            if (scope == TranslateScope.Selection)
            {
                bool objectSelectionDetected;
                // Objects are tried first. Cells are read only when the selection holds no objects
                // at all. An object selection that gives no text returns an empty list instead of
                // using the cells.
                if (!Translate2TryCollectSelectionObjectUnits(application, units, ref lineNumber, out objectSelectionDetected) && !objectSelectionDetected)
                {
                    // Selected cells are used when available, else the active cell. The numbering
                    // continues from any line numbers the object step has already used.
                    Translate2CollectRangeCells(Translate2TryGetSelectionRange(application) ?? Translate2TryGetActiveCell(application), units, lineNumber);
                }

                return units;
            }

            // Sheet scope wraps the active sheet in a one-item array, which may hold null. Cell
            // collection returns early for a null sheet.
            IEnumerable<ExcelPrimaryInterop.Worksheet> worksheets = scope == TranslateScope.Sheet
                ? new[] { Translate2TryGetActiveWorksheet(application) }
                : application.ActiveWorkbook.Worksheets.OfType<ExcelPrimaryInterop.Worksheet>();
            foreach (ExcelPrimaryInterop.Worksheet worksheet in worksheets)
            {
                // Within each sheet, cells are numbered before objects, and the returned counter
                // carries the numbering into the next step and the next sheet.
                lineNumber = Translate2CollectWorksheetCells(worksheet, units, lineNumber);
                lineNumber = Translate2CollectWorksheetObjects(worksheet, units, lineNumber);
            }

            return units;
        }

        private int Translate2CollectWorksheetCells(
            ExcelPrimaryInterop.Worksheet worksheet,
            List<Translate2CellUnit> units,
            int lineNumber)
        {
            // Returning the counter unchanged lets callers chain calls whether or not anything was
            // collected.
            if (worksheet == null) return lineNumber;
            ExcelPrimaryInterop.Range used = null;
            // A failed UsedRange read counts the same as an empty sheet and adds no units.
            try
            {
                used = worksheet.UsedRange;
            }
            catch
            {
                used = null;
            }

            if (used == null) return lineNumber;
            return Translate2CollectRangeCells(used, units, lineNumber);
        }

        private bool Translate2TryCollectSelectionObjectUnits(
            ExcelPrimaryInterop.Application application,
            List<Translate2CellUnit> units,
            ref int lineNumber,
            out bool objectSelectionDetected)
        {
            // The out flag is set before any return, so it is defined on every path and false for
            // null arguments.
            objectSelectionDetected = false;
            if (application == null || units == null) return false;

            object selectionValue = null;
            try
            {
                selectionValue = application.Selection;
            }
            catch
            {
                selectionValue = null;
            }

            // A null selection or a cell range means no object is selected. The flag stays false,
            // so the caller falls back to cells.
            if (selectionValue == null || selectionValue is ExcelPrimaryInterop.Range)
            {
                return false;
            }

            // From here on the selection is an object, so the caller will not fall back to cells
            // even if nothing is collected.
            objectSelectionDetected = true;
            int before = units.Count;

            // Each later source is tried only while nothing has been added since "before", in this
            // order: shape range, single shape, chart object, chart, active chart. The first
            // source that gives any units wins.
            ExcelPrimaryInterop.ShapeRange selectionShapeRange = Translate2TryGetSelectedShapeRange(application, selectionValue);
            if (selectionShapeRange != null)
            {
                lineNumber = Translate2CollectSelectedShapeRange(selectionShapeRange, units, lineNumber, "Selection.ShapeRange");
            }

            if (units.Count == before)
            {
                ExcelPrimaryInterop.Shape shapeObject = selectionValue as ExcelPrimaryInterop.Shape;
                if (shapeObject != null)
                {
                    lineNumber = Translate2CollectShapeObject(shapeObject, units, lineNumber, "Selection.Shape");
                }
            }

            if (units.Count == before)
            {
                ExcelPrimaryInterop.ChartObject chartObject = selectionValue as ExcelPrimaryInterop.ChartObject;
                if (chartObject != null)
                {
                    lineNumber = Translate2AppendObjectChartUnits(chartObject.Chart, units, lineNumber, "Selection.ChartObject");
                }
            }

            if (units.Count == before)
            {
                ExcelPrimaryInterop.Chart chartObject = selectionValue as ExcelPrimaryInterop.Chart;
                if (chartObject != null)
                {
                    lineNumber = Translate2AppendObjectChartUnits(chartObject, units, lineNumber, "Selection.Chart");
                }
            }

            // As a last resort the application's active chart is used, with a failed read treated
            // as no chart.
            if (units.Count == before)
            {
                ExcelPrimaryInterop.Chart activeChartFromSelection = null;
                try
                {
                    activeChartFromSelection = application.ActiveChart;
                }
                catch
                {
                    activeChartFromSelection = null;
                }
                if (activeChartFromSelection != null)
                {
                    lineNumber = Translate2AppendObjectChartUnits(activeChartFromSelection, units, lineNumber, "Selection.ActiveChart");
                }
            }

            // True only when this call added at least one unit; the count added is logged.
            if (units.Count > before)
            {
                Translate2Log("Collect", "selection-object units=" + (units.Count - before).ToString(CultureInfo.InvariantCulture));
                return true;
            }

            Translate2Log("Collect", "selection-object detected but no supported object text units found.");
            return false;
        }
    }
}
