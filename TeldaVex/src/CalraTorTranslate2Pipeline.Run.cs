using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CalraTor.OfficeAddins.Core;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace TeldaVex
{
    internal enum Translate2Scope
    {
        Selection,
        Slide,
        Presentation
    }

    internal sealed partial class CalraTorTranslate2Pipeline
    {
        private const int Pass2ConcurrencyLimit = 5;

        /// <summary>
        /// The units of the scope, numbered from 1 in slide and shape order. The Slide scope is
        /// the slide the selection is on; the Selection scope is the selected text as one unit, or
        /// the selected shapes, or the selected slides.
        /// </summary>
        internal List<Translate2Unit> CollectUnits(Translate2Scope scope)
        {
            List<Translate2Unit> units = new List<Translate2Unit>();
            int lineNumber = 1;
            Presentation presentation = _application.ActivePresentation;
            if (scope == Translate2Scope.Presentation)
            {
                for (int i = 1; i <= presentation.Slides.Count; i++)
                {
                    CollectSlideUnits(presentation.Slides[i], units, ref lineNumber);
                }

                return units;
            }

            Selection selection = _application.ActiveWindow.Selection;
            if (scope == Translate2Scope.Slide)
            {
                CollectSlideUnits(selection.SlideRange[1], units, ref lineNumber);
                return units;
            }

            switch (selection.Type)
            {
                case PpSelectionType.ppSelectionText:
                    Translate2Unit unit = CreateSelectionUnit(lineNumber, selection.TextRange2, "Selection.Text");
                    if (unit != null)
                    {
                        units.Add(unit);
                    }

                    break;
                case PpSelectionType.ppSelectionShapes:
                    for (int i = 1; i <= selection.ShapeRange.Count; i++)
                    {
                        CollectShapeUnits(selection.ShapeRange[i], units, ref lineNumber, "Selection.Shape[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                    }

                    break;
                case PpSelectionType.ppSelectionSlides:
                    for (int i = 1; i <= selection.SlideRange.Count; i++)
                    {
                        CollectSlideUnits(selection.SlideRange[i], units, ref lineNumber);
                    }

                    break;
            }

            return units;
        }

        /// <summary>
        /// Pass 1, pass 2, pass 3 over the collected units, then the diagnostics. Every line sent in pass 1 must
        /// come back, or the run throws before anything is written. Cancellation is honoured
        /// between steps, also in pass 3, which writes unit by unit.
        /// </summary>
        internal async Task RunAsync(IList<Translate2Unit> units, IProgress<Translate2Progress> progress, CancellationToken cancellationToken)
        {
            Translate2Diagnostics diagnostics = new Translate2Diagnostics();
            List<Pass1Batch> batches = BuildPass1Batches(units, OpenAISettingsStorage.GetBatchSize());
            // One step per pass 1 batch, and one per unit in pass 2 and in pass 3.
            int totalSteps = Math.Max(1, batches.Count + units.Count + units.Count);
            int completedSteps = 0;
            Report(progress, completedSteps, totalSteps, "Preparing translation...");

            string targetLanguage = ResolveTargetLanguageForPass1();
            // One job id for every batch of the run, so the service can relate them.
            string jobId = "pptx-" + Guid.NewGuid().ToString("N");
            Dictionary<int, string> lockedByLine = new Dictionary<int, string>();
            for (int batchIndex = 0; batchIndex < batches.Count; batchIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Pass1Batch batch = batches[batchIndex];
                string message = "Translating content... Batch " + (batchIndex + 1).ToString(CultureInfo.InvariantCulture) + " of " + batches.Count.ToString(CultureInfo.InvariantCulture);
                Report(progress, completedSteps, totalSteps, message);
                diagnostics.Pass1UnitsSent += batch.LineNumbers.Count;
                string reply = await _client.TranslatePass1Async("auto", targetLanguage, batch.LineBlock, string.Empty, string.Empty, jobId, cancellationToken);
                Dictionary<int, string> parsed = ParsePass1LineBlock(reply);
                diagnostics.Pass1LinesReturned += parsed.Count;
                foreach (int lineNumber in batch.LineNumbers)
                {
                    string translated;
                    if (!parsed.TryGetValue(lineNumber, out translated))
                    {
                        throw new InvalidOperationException("Pass 1 response is missing [Line-" + lineNumber.ToString(CultureInfo.InvariantCulture) + "].");
                    }

                    lockedByLine[lineNumber] = translated ?? string.Empty;
                }

                completedSteps++;
                Report(progress, completedSteps, totalSteps, message);
            }

            // Break tokens of a selection are decoded once pass 1 is done, so pass 2 formats, and
            // is verified against, the text as it will be written.
            foreach (Translate2Unit unit in units.Where(u => u.UsesInlineSelectionBreakTokens))
            {
                lockedByLine[unit.LineNumber] = DecodeInlineSelectionText(lockedByLine[unit.LineNumber]);
            }

            Dictionary<int, string> finalByLine = new Dictionary<int, string>(lockedByLine);
            List<Translate2Unit> pass2Units = new List<Translate2Unit>();
            foreach (Translate2Unit unit in units)
            {
                if (unit.RunCount > 1)
                {
                    diagnostics.UnitsWithRunsGt1++;
                    if (!unit.HasInlineFormattingVariation)
                    {
                        diagnostics.UnitsWithRunsGt1ButUniform++;
                    }
                }

                if (unit.HasInlineFormattingVariation)
                {
                    diagnostics.Pass2Eligible++;
                    pass2Units.Add(unit);
                }
                else
                {
                    // Uniform units keep the locked text; each still counts as its pass 2 step.
                    diagnostics.Pass2Skipped++;
                    completedSteps++;
                }
            }

            Report(progress, completedSteps, totalSteps, "Formatting text...");
            // Not disposed: calls still running when a cancellation ends the run release it later.
            SemaphoreSlim gate = new SemaphoreSlim(Pass2ConcurrencyLimit);
            List<Task<Pass2Call>> pending = pass2Units.Select(unit => CallPass2Async(unit, lockedByLine[unit.LineNumber], gate, cancellationToken)).ToList();
            while (pending.Count > 0)
            {
                Task<Pass2Call> done = await Task.WhenAny(pending);
                pending.Remove(done);
                // A canceled call throws here and ends the run; a failed one keeps the plain text.
                Pass2Call call = await done;
                diagnostics.Pass2Executed++;
                if (call.Error != null)
                {
                    diagnostics.Pass2Failures++;
                    LogDebug("Pass 2 line " + call.Unit.LineNumber + ": request failed, plain text kept - " + call.Error.Message);
                }
                else
                {
                    diagnostics.Pass2LatencySamples++;
                    diagnostics.Pass2TotalLatencyMs += call.LatencyMs;
                    if (Pass2VerificationMatchesLockedText(call.Html, lockedByLine[call.Unit.LineNumber]))
                    {
                        diagnostics.Pass2VerificationPasses++;
                        finalByLine[call.Unit.LineNumber] = call.Html;
                    }
                    else
                    {
                        diagnostics.Pass2VerificationFails++;
                        LogDebug("Pass 2 line " + call.Unit.LineNumber + ": verification failed, plain text kept.");
                    }
                }

                completedSteps++;
                Report(progress, completedSteps, totalSteps, "Formatting text...");
            }

            // Last unit first: PowerPoint text ranges are character positions, so rewriting a unit
            // moves the text after it, and the units still to come all lie before it.
            foreach (Translate2Unit unit in units.Reverse())
            {
                cancellationToken.ThrowIfCancellationRequested();
                Report(progress, completedSteps, totalSteps, "Applying final changes... Please wait...");
                ApplyPass3(unit, finalByLine[unit.LineNumber], diagnostics);
                diagnostics.Pass3Completed++;
                completedSteps++;
            }

            LogDiagnostics(diagnostics);
        }

        private sealed class Pass2Call
        {
            internal Translate2Unit Unit { get; set; }
            internal string Html { get; set; }
            internal long LatencyMs { get; set; }
            internal Exception Error { get; set; }
        }

        /// <summary>
        /// At most Pass2ConcurrencyLimit calls run at once. Cancellation is thrown; any other
        /// failure is returned in Error.
        /// </summary>
        private async Task<Pass2Call> CallPass2Async(Translate2Unit unit, string lockedText, SemaphoreSlim gate, CancellationToken cancellationToken)
        {
            await gate.WaitAsync(cancellationToken);
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                string html = await _client.FormatPass2Async(lockedText, unit.SourceReferenceHtml ?? string.Empty, cancellationToken);
                return new Pass2Call { Unit = unit, Html = html ?? string.Empty, LatencyMs = stopwatch.ElapsedMilliseconds };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                return new Pass2Call { Unit = unit, Error = ex };
            }
            finally
            {
                gate.Release();
            }
        }

        private void CollectSlideUnits(Slide slide, IList<Translate2Unit> units, ref int lineNumber)
        {
            string path = "Slide " + slide.SlideIndex.ToString(CultureInfo.InvariantCulture);
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    CollectShapeUnits(slide.Shapes[i], units, ref lineNumber, path + ".Shape[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                }
            }
            catch (Exception ex)
            {
                LogDebug("Slide shapes skipped (" + path + "): " + ex.Message);
            }

            try
            {
                SlideRange notesPage = slide.NotesPage;
                for (int i = 1; notesPage != null && i <= notesPage.Shapes.Count; i++)
                {
                    CollectShapeUnits(notesPage.Shapes[i], units, ref lineNumber, path + ".Notes[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                }
            }
            catch (Exception ex)
            {
                LogDebug("Slide notes skipped (" + path + "): " + ex.Message);
            }
        }

        /// <summary>
        /// The shape's text frame, table cells, SmartArt nodes, chart texts and grouped shapes, as
        /// the font scaler walks them; a part that fails is logged and the others still count.
        /// </summary>
        private void CollectShapeUnits(Shape shape, IList<Translate2Unit> units, ref int lineNumber, string path)
        {
            try
            {
                if (shape.HasTextFrame == MsoTriState.msoTrue)
                {
                    AppendTextRangeUnits(shape.TextFrame2.TextRange, units, ref lineNumber, path);
                }

                if (shape.HasTable == MsoTriState.msoTrue)
                {
                    for (int r = 1; r <= shape.Table.Rows.Count; r++)
                    {
                        for (int c = 1; c <= shape.Table.Columns.Count; c++)
                        {
                            AppendTextRangeUnits(shape.Table.Cell(r, c).Shape.TextFrame2.TextRange, units, ref lineNumber, path + ".Cell[" + r.ToString(CultureInfo.InvariantCulture) + "," + c.ToString(CultureInfo.InvariantCulture) + "]");
                        }
                    }
                }

                if (shape.HasSmartArt == MsoTriState.msoTrue)
                {
                    int nodeIndex = 0;
                    foreach (SmartArtNode node in shape.SmartArt.AllNodes)
                    {
                        nodeIndex++;
                        AppendTextRangeUnits(node.TextFrame2.TextRange, units, ref lineNumber, path + ".SmartArt[" + nodeIndex.ToString(CultureInfo.InvariantCulture) + "]");
                    }
                }

                CollectChartFromShape(shape, units, ref lineNumber, path);

                if (shape.Type == MsoShapeType.msoGroup)
                {
                    for (int i = 1; i <= shape.GroupItems.Count; i++)
                    {
                        CollectShapeUnits(shape.GroupItems[i], units, ref lineNumber, path + ".Group[" + i.ToString(CultureInfo.InvariantCulture) + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                LogDebug("Shape extraction skipped (" + path + "): " + ex.Message);
            }
        }

        /// <summary>
        /// The selected text as one unit over the selected range: its runs tokenized as slide text
        /// is, with each CR, LF and vertical tab carried as a __PB_*__ token so the line stays one
        /// line; pass 3 decodes them again.
        /// </summary>
        private Translate2Unit CreateSelectionUnit(int lineNumber, TextRange2 range, string debugPath)
        {
            StringBuilder visible = new StringBuilder();
            StringBuilder tokenized = new StringBuilder();
            StringBuilder html = new StringBuilder();
            RunFormattingInfo firstFormatting = null;
            bool hasVariation = false;
            List<TextRange2> runs = GetRuns(range);
            foreach (TextRange2 run in runs)
            {
                string chunk = ReadRangeTextSafe(run);
                if (chunk.Length == 0)
                {
                    continue;
                }

                RunFormattingInfo current = GetRunFormatting(run);
                if (firstFormatting == null)
                {
                    firstFormatting = current;
                }
                else if (!RunFormattingEquals(firstFormatting, current))
                {
                    hasVariation = true;
                }

                visible.Append(chunk);
                tokenized.Append(BuildSemanticTokenizedRunText(run, chunk.Replace("\r", InlineTokenCr13).Replace("\n", InlineTokenLf10).Replace("\v", InlineTokenVt11)));
                html.Append(BuildSourceHtmlRunFragment(current, chunk));
            }

            if (string.IsNullOrWhiteSpace(visible.ToString()))
            {
                return null;
            }

            Translate2Unit unit = new Translate2Unit
            {
                LineNumber = lineNumber,
                Range = range,
                SelectionTextRange = range,
                DebugPath = debugPath,
                SourceVisibleText = visible.ToString(),
                SourceTokenizedText = tokenized.ToString(),
                SourceReferenceHtml = html.ToString(),
                RunCount = runs.Count,
                HasInlineFormattingVariation = hasVariation,
                UsesInlineSelectionBreakTokens = true
            };
            LogSelectionTraceUnit(unit, "Collect", "SourceTokenizedText=" + unit.SourceTokenizedText);
            return unit;
        }
    }
}
