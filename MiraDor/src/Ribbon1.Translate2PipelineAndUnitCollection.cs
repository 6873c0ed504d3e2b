/*
 * Gathers translatable units from the active Word document or selection and runs them through a
 * three-pass translation pipeline. Collection tries segmented selected text first, then selected
 * shapes, table cells or inline objects, and otherwise walks every story range, giving units
 * consecutive line numbers that start at 1. Pass1 sends the units in batches as line blocks under
 * one shared job id and stores each returned line as that unit's locked text. Each unit then goes
 * through an optional Pass2 formatting call, which only paragraphs with mixed inline formatting
 * receive and which is checked against the locked text, and then Pass3 writes it back. Diagnostics
 * counters and progress text are updated at every stage.
 */
#region Imports

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalraTor.OfficeAddins.Core;
using Word = Microsoft.Office.Interop.Word;

#endregion

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Pass1 finishes for every unit before the per-unit loop starts, so every unit has
        /// LockedTranslatedText when Pass2 and Pass3 run. ConfigureAwait(true) keeps each
        /// continuation on the captured synchronization context, so the Word object model calls
        /// after each await run there and not on a thread-pool thread.
        /// </summary>
        private static async Task RunTranslate2PipelineAsync(
            Word.Application application,
            OpenAIClient client,
            Translate2CollectionResult collection,
            Translate2RequestSettings settings,
            Translate2Diagnostics diagnostics,
            Translate2ProgressUpdater ui,
            CancellationToken cancellationToken)
        {
            // Counts every collected unit, object text units included, not only Word paragraphs.
            diagnostics.TotalParagraphs = collection.Units.Count;
            foreach (Translate2ParagraphUnit unit in collection.Units)
            {
                LogTranslate2DescribeCollectedUnit(unit, "PipelineInput");
            }

            ui.UpdateStatus("Preparing translation...");
            // Pass1 throws on an empty batch list or a malformed response, so a failure there ends
            // the run before any unit reaches Pass3.
            await ExecuteTranslate2Pass1Async(client, collection.Units, settings, diagnostics, ui, cancellationToken)
                .ConfigureAwait(true);

            ui.UpdateStatus("Formatting text... 0 of " + collection.Units.Count.ToString(CultureInfo.InvariantCulture) + " completed");

            // Both counters advance once per unit. formattingCompleted feeds the status text after
            // the Pass2 stage, and completedParagraphs feeds the progress bar after Pass3.
            int completedParagraphs = 0;
            int formattingCompleted = 0;
            foreach (Translate2ParagraphUnit unit in collection.Units)
            {
                // Cancellation is checked once per unit. Units that have already gone through
                // Pass3 keep their changes.
                cancellationToken.ThrowIfCancellationRequested();

                // The default is the Pass1 text. Whenever Pass2 is skipped, rejected or throws,
                // Pass3 receives the plain locked translation.
                unit.FinalTranslated = unit.LockedTranslatedText ?? string.Empty;
                // This range is used here only for logging and for the mixed-formatting check
                // below.
                Word.Range paragraphRange = TryGetTranslate2UnitContentRange(unit);

                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Pass2 gate Line-{0}: Kind={1}, SelectionSegment={2}, Range={3}, Formatting={4}",
                    unit.LineNumber,
                    unit.Kind,
                    unit.DebugSelectionSegment ?? "(n/a)",
                    DescribeTranslate2RangeForLog(paragraphRange),
                    DescribeTranslate2InlineFormattingForLog(paragraphRange)));

                // Only Paragraph and InlineSelection units can reach Pass2. The && short-circuit
                // means HasInlineFormattingVariationWord is never called for other kinds, such as
                // ObjectText.
                bool isParagraphUnit = unit.Kind == Translate2UnitKind.Paragraph
                                       || unit.Kind == Translate2UnitKind.InlineSelection;
                bool hasInlineFormattingVariation = isParagraphUnit && HasInlineFormattingVariationWord(paragraphRange);
                // The flag is set before the request, so it stays true even when the Pass2 call
                // later fails.
                unit.Pass2Eligible = hasInlineFormattingVariation;

                if (hasInlineFormattingVariation)
                {
                    diagnostics.Pass2Eligible++;
                    try
                    {
                        // The reference HTML is stored on the unit before the network call, so it
                        // is kept even when Pass2 fails.
                        string sourceReferenceHtml = BuildTranslate2SourceReferenceHtml(unit);
                        unit.SourceReferenceHtml = sourceReferenceHtml;

                        LogTranslate2(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pass2 paragraph Line-{0}: lockedTranslatedText {1}",
                            unit.LineNumber,
                            DescribeTranslate2PayloadForLog(unit.LockedTranslatedText)));
                        LogTranslate2(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pass2 paragraph Line-{0}: sourceReferenceHtml {1}",
                            unit.LineNumber,
                            DescribeTranslate2PayloadForLog(sourceReferenceHtml)));

                        // The counter increases before the request, so it also counts calls that
                        // throw.
                        diagnostics.Pass2Executed++;
                        // Latency is added only after the call, clamp and logging succeed. On an
                        // exception the elapsed time is dropped from Pass2LatencyTotalMs.
                        Stopwatch pass2Stopwatch = Stopwatch.StartNew();
                        LogTranslate2(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pass2 paragraph Line-{0}: calling /v2/format/pass2 (eligible=mixed formatting).",
                            unit.LineNumber));

                        // The locked Pass1 text is sent together with the source formatting
                        // reference, and the server returns HTML markup for that same text.
                        string rawPass2Html = await client.FormatPass2Async(
                            unit.LockedTranslatedText ?? string.Empty,
                            sourceReferenceHtml,
                            cancellationToken).ConfigureAwait(true);
                        // The server HTML is post-processed against the source reference and the
                        // locked text. The raw response may be null, which is why the comparison
                        // below treats it as an empty string.
                        string pass2Html = Translate2ClampOverAppliedBackgroundFromSource(
                            sourceReferenceHtml,
                            rawPass2Html,
                            unit.LockedTranslatedText ?? string.Empty);
                        // Any difference from the raw response means the clamp changed the markup,
                        // and only in that case is a before-and-after log written.
                        if (!string.Equals(pass2Html, rawPass2Html ?? string.Empty, StringComparison.Ordinal))
                        {
                            LogTranslate2(string.Format(
                                CultureInfo.InvariantCulture,
                                "Pass2 paragraph Line-{0}: client background clamp applied. Raw={1}, Clamped={2}",
                                unit.LineNumber,
                                DescribeTranslate2PayloadForLog(rawPass2Html),
                                DescribeTranslate2PayloadForLog(pass2Html)));
                        }
                        LogTranslate2(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pass2 paragraph Line-{0}: formattedTranslatedHtml {1}",
                            unit.LineNumber,
                            DescribeTranslate2PayloadForLog(pass2Html)));

                        // The timing covers the request, the clamp and the logging done above.
                        pass2Stopwatch.Stop();
                        diagnostics.Pass2LatencyTotalMs += pass2Stopwatch.ElapsedMilliseconds;

                        // Pass2 may add markup but must not change wording. Its HTML must parse,
                        // and its plain text with semantic tokens must match the locked text
                        // exactly under ordinal comparison. For example, if the locked text is
                        // "Bonjour le monde" and the parsed text comes back as "Bonjour monde",
                        // the check fails and the unit keeps the locked text.
                        if (TryParseHtmlSubset(pass2Html, out Translate2ParsedHtml parsedHtml, out string parseError)
                            && string.Equals(parsedHtml.PlainTextWithSemanticTokens, unit.LockedTranslatedText ?? string.Empty, StringComparison.Ordinal))
                        {
                            // Only accepted units give Pass3 HTML as input. Every other unit
                            // passes the plain locked text.
                            unit.FormattedTranslatedHtml = pass2Html;
                            unit.FinalTranslated = pass2Html;
                            unit.Pass2Accepted = true;
                            diagnostics.Pass2VerificationPass++;
                        }
                        else
                        {
                            // FinalTranslated is left as the locked text set at the top of the
                            // loop.
                            diagnostics.Pass2VerificationFail++;
                            unit.Pass2Accepted = false;
                            // The stripped text is used only for the log line. A decode failure is
                            // swallowed, so logging cannot turn a verification failure into an
                            // exception.
                            string strippedPass2 = string.Empty;
                            try
                            {
                                strippedPass2 = StripTranslate2HtmlTagsAndDecode(pass2Html);
                            }
                            catch
                            {
                                strippedPass2 = string.Empty;
                            }

                            LogTranslate2(string.Format(
                                CultureInfo.InvariantCulture,
                                "Pass2 paragraph Line-{0}: verification failed; fallback to locked text. ParseError={1}, Stripped={2}, Locked={3}",
                                unit.LineNumber,
                                parseError ?? "(none)",
                                DescribeTranslate2PayloadForLog(strippedPass2),
                                DescribeTranslate2PayloadForLog(unit.LockedTranslatedText)));
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation is rethrown before the general catch, so it stops the whole
                        // run instead of being treated as a per-unit fallback.
                        throw;
                    }
                    catch (Exception pass2UnitEx)
                    {
                        // Other failures, such as network, parsing or clamp errors, are contained
                        // to this unit. FinalTranslated is still the locked text, neither
                        // verification counter is incremented, and the loop goes on to Pass3.
                        unit.Pass2Accepted = false;
                        LogTranslate2(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pass2 paragraph Line-{0}: API/error fallback to locked text. {1}",
                            unit.LineNumber,
                            pass2UnitEx.Message));
                    }
                }
                else
                {
                    // Every unit that is not eligible is counted here, including paragraph units
                    // with uniform formatting and object text units.
                    diagnostics.Pass2Skipped++;
                    if (unit.Kind == Translate2UnitKind.ObjectText)
                    {
                        LogTranslate2(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pass2 Line-{0}: skipped (object text unit; Pass2 requires Word paragraph range).",
                            unit.LineNumber));
                    }
                    else if (isParagraphUnit)
                    {
                        LogTranslate2(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pass2 paragraph Line-{0}: skipped (uniform formatting detected).",
                            unit.LineNumber));
                    }
                    else
                    {
                        LogTranslate2(string.Format(
                            CultureInfo.InvariantCulture,
                            "Pass2 Line-{0}: skipped (unsupported unit kind for Pass2).",
                            unit.LineNumber));
                    }
                }

                // The status update comes after the Pass2 decision for this unit and before its
                // Pass3 edit.
                formattingCompleted++;
                ui.UpdateStatus("Formatting text... " + formattingCompleted.ToString(CultureInfo.InvariantCulture) + " of " + collection.Units.Count.ToString(CultureInfo.InvariantCulture) + " completed");

                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Pass3 Line-{0}: finalTranslated input {1}",
                    unit.LineNumber,
                    DescribeTranslate2PayloadForLog(unit.FinalTranslated ?? unit.LockedTranslatedText)));

                // Pass3 runs for every unit, whatever happened in Pass2. The application is passed
                // in so it can edit the document, and its counts are added to the diagnostics.
                Translate2Pass3Result pass3Result = ApplyTranslate2Pass3ToUnit(application, unit, diagnostics);
                diagnostics.Pass3Completed++;
                diagnostics.Pass3FormattingDowngradeCount += pass3Result.FormattingDowngradeCount;

                completedParagraphs++;
                // Progress moves forward only after this unit's Pass3 edit has been applied.
                ui.UpdateParagraphProgress(completedParagraphs, collection.Units.Count, "Applying final changes... Please wait...");

                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Pass3 paragraph Line-{0}: complete. StylesApplied={1}, Downgrades={2}, HtmlParseFallback={3}.",
                    unit.LineNumber,
                    pass3Result.AppliedStyleSpanCount,
                    pass3Result.FormattingDowngradeCount,
                    pass3Result.UsedHtmlParseFallback));
                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Pass3 Line-{0}: plainTextWithSemanticTokens {1}",
                    unit.LineNumber,
                    DescribeTranslate2PayloadForLog(pass3Result.PlainTextWithSemanticTokens)));
                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Pass3 Line-{0}: finalVisibleText {1}",
                    unit.LineNumber,
                    DescribeTranslate2PayloadForLog(pass3Result.SemanticVisibleText)));
            }
        }

        /// <summary>
        /// Splits the units into batches by settings.BatchSize and sends each batch's prebuilt line
        /// block in turn. Each unit's LockedTranslatedText is filled from the reply line with the
        /// same number. Any missing or extra line number throws and aborts the whole run. Units
        /// assigned in earlier batches keep their text.
        /// </summary>
        private static async Task ExecuteTranslate2Pass1Async(
            OpenAIClient client,
            IList<Translate2ParagraphUnit> units,
            Translate2RequestSettings settings,
            Translate2Diagnostics diagnostics,
            Translate2ProgressUpdater ui,
            CancellationToken cancellationToken)
        {
            List<Translate2Pass1Batch> batches = BuildTranslate2Pass1Batches(units, settings.BatchSize);
            // Every unit is recorded as sent before any batch has succeeded.
            diagnostics.Pass1ParagraphsSent = units.Count;
            if (batches.Count == 0)
            {
                // An empty batch list is an error, not a silent no-op, so the pipeline never goes
                // on to Pass2 with untranslated units.
                throw new InvalidOperationException("Translate Pass1 found no paragraph batches to send.");
            }

            int batchIndex = 0;
            // One id is created per Pass1 run and reused for every batch. The "N" format gives 32
            // hex digits without hyphens, which come after the "docx-" prefix.
            string translationJobId = "docx-" + Guid.NewGuid().ToString("N", CultureInfo.InvariantCulture);
            LogTranslate2("Pass1 job_id (shared across batches): " + translationJobId);
            foreach (Translate2Pass1Batch batch in batches)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // batchIndex is 1-based, so the status text reads "Batch 1 of N".
                batchIndex++;
                ui.UpdateStatus("Translating content... Batch " + batchIndex.ToString(CultureInfo.InvariantCulture) + " of " + batches.Count.ToString(CultureInfo.InvariantCulture));
                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Pass1 batch {0}/{1}: sending {2} paragraphs to /v2/translate/pass1.",
                    batchIndex,
                    batches.Count,
                    batch.Units.Count));
                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Pass1 batch {0}/{1}: lineBlock {2}",
                    batchIndex,
                    batches.Count,
                    DescribeTranslate2PayloadForLog(batch.LineBlock)));
                foreach (Translate2ParagraphUnit unit in batch.Units)
                {
                    LogTranslate2(string.Format(
                        CultureInfo.InvariantCulture,
                        "Pass1 batch {0}: Line-{1} send Kind={2}, SelectionSegment={3} {4}",
                        batchIndex,
                        unit.LineNumber,
                        unit.Kind,
                        unit.DebugSelectionSegment ?? "(n/a)",
                        DescribeTranslate2PayloadForLog(unit.SourceTextWithSemanticTokens)));
                }

                // The request carries the source and target languages, the domain, the tone and
                // the shared job id along with the line block.
                string lineBlockResponse = await client.TranslatePass1LineBlockAsync(
                    settings.SourceLang,
                    settings.TargetLang,
                    batch.LineBlock,
                    settings.Domain,
                    settings.Tone,
                    translationJobId,
                    cancellationToken).ConfigureAwait(true);

                // The parsed dictionary maps each line number in the response to its text.
                Dictionary<int, string> translatedByLine = ParseTranslate2BracketedLineBlock(lineBlockResponse);
                // The count is added before validation, so unexpected extra lines are included in
                // it.
                diagnostics.Pass1LinesReturned += translatedByLine.Count;
                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Pass1 batch {0}/{1}: received {2} lines.",
                    batchIndex,
                    batches.Count,
                    translatedByLine.Count));
                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Pass1 batch {0}/{1}: responseLineBlock {2}",
                    batchIndex,
                    batches.Count,
                    DescribeTranslate2PayloadForLog(lineBlockResponse)));

                // These are the line numbers this batch sent, used below to reject lines the
                // request did not contain.
                HashSet<int> expectedLines = new HashSet<int>(batch.Units.Select(u => u.LineNumber));
                foreach (Translate2ParagraphUnit unit in batch.Units)
                {
                    if (!translatedByLine.TryGetValue(unit.LineNumber, out string lineText))
                    {
                        throw new InvalidOperationException(
                            $"Translate Pass1 batch {batchIndex} missing [Line-{unit.LineNumber}] in response.");
                    }

                    unit.LockedTranslatedText = lineText ?? string.Empty;
                    LogTranslate2(string.Format(
                        CultureInfo.InvariantCulture,
                        "Pass1 batch {0}: Line-{1} recv {2}",
                        batchIndex,
                        unit.LineNumber,
                        DescribeTranslate2PayloadForLog(unit.LockedTranslatedText)));
                }

                // Extra lines are checked only after all assignments, so a reply with every
                // expected line plus an extra number still fails the run after writing this
                // batch's locked texts.
                List<int> unexpectedLines = translatedByLine.Keys.Where(k => !expectedLines.Contains(k)).ToList();
                if (unexpectedLines.Count > 0)
                {
                    throw new InvalidOperationException(
                        $"Translate Pass1 batch {batchIndex} returned unexpected line numbers ({string.Join(", ", unexpectedLines)}).");
                }
            }
        }

        /// <summary>
        /// Returns a result with Message set and no units when there is no application or document,
        /// or when reading the selection throws. Sources are tried in priority order: segmented
        /// selected text, then the object selection, then a walk of every story in the document.
        /// nextLineNumber and processedRanges are shared by all collecting helpers, so line numbers
        /// keep rising across sources.
        /// </summary>
        private static Translate2CollectionResult CollectTranslate2ParagraphUnits(Word.Application application)
        {
            if (application == null)
            {
                return new Translate2CollectionResult
                {
                    Message = "No active Word application was found."
                };
            }

            Word.Document document;
            // Reading ActiveDocument can throw through interop when no document is open, and that
            // case is handled like a null document.
            try
            {
                document = application.ActiveDocument;
            }
            catch
            {
                document = null;
            }

            if (document == null)
            {
                return new Translate2CollectionResult
                {
                    Message = "No active Word document is open."
                };
            }

            Translate2CollectionResult result = new Translate2CollectionResult();
            HashSet<string> processedRanges = new HashSet<string>(StringComparer.Ordinal);
            int nextLineNumber = 1;

            Word.Selection selection = application.Selection;
            bool hasSelectedShapes = HasSelectedShapesTranslate2(selection);
            // The table-cell path also needs a selection that is not empty.
            bool hasSelectedTableCells = HasSelectedTableCellsTranslate2(selection) && HasNonEmptySelectionTranslate2(selection);
            int inlineShapeCount = GetTranslate2SelectedInlineShapeCount(selection);
            bool hasInlineShapeSelection = HasSelectedInlineSupportedObjectsTranslate2(selection);
            bool isObjectSelection = IsTranslate2ObjectSelectionType(selection);

            LogTranslate2(DescribeTranslate2SelectionForLog(application, selection, hasSelectedShapes, hasSelectedTableCells, hasInlineShapeSelection, inlineShapeCount));

            // Segmented selection comes first. It returns false, without adding units, for
            // collapsed selections, whole-document selections, shape selections and selections
            // with cell markers, which lets the later branches run.
            if (TryCollectTranslate2SelectionSegmentUnits(application, selection, result.Units, ref nextLineNumber))
            {
                LogTranslate2("Selection mode: using segmented selected-text translation.");
                return result;
            }

            // Only one collector runs, in this order: selected shapes, then table cells, then
            // inline shapes. A selection that is only flagged as an object type falls through to
            // the inline-shape collector.
            if (hasSelectedShapes || hasSelectedTableCells || hasInlineShapeSelection || isObjectSelection)
            {
                try
                {
                    if (hasSelectedShapes)
                    {
                        nextLineNumber = CollectTranslate2ParagraphsFromSelectedShapes(selection, result.Units, processedRanges, nextLineNumber);
                    }
                    else if (hasSelectedTableCells)
                    {
                        nextLineNumber = CollectTranslate2ParagraphsFromSelectedTableCells(selection, result.Units, processedRanges, nextLineNumber);
                    }
                    else
                    {
                        nextLineNumber = CollectTranslate2ObjectUnitsFromSelectedInlineShapes(selection, result.Units, nextLineNumber);
                    }
                }
                catch (Exception ex)
                {
                    // A new result is returned here, so any units added before the exception are
                    // discarded.
                    return new Translate2CollectionResult
                    {
                        Message = "Translate could not read the selection: " + ex.Message
                    };
                }

                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Object selection collection result: Units={0}, HasSelectedShapes={1}, HasSelectedTableCells={2}, InlineShapeCount={3}, HasSelectedInlineSupportedObjects={4}, IsObjectSelectionType={5}",
                    result.Units.Count,
                    hasSelectedShapes,
                    hasSelectedTableCells,
                    inlineShapeCount,
                    hasInlineShapeSelection,
                    isObjectSelection));

                // An empty result counts as an error only when the selection type is an object.
                // Otherwise, for example for table cells without text, an empty result with no
                // message is returned.
                if (result.Units.Count == 0 && isObjectSelection)
                {
                    return new Translate2CollectionResult
                    {
                        Message = "Translate could not read text from the selected object. Select a supported chart/textbox/SmartArt object, or select text inside the object."
                    };
                }

                return result;
            }

            // Each StoryRanges entry is followed along its NextStoryRange chain. The range key
            // stops the chain as soon as a story has already been visited, whether from an earlier
            // entry or earlier in the same chain, which also ensures the loop ends.
            HashSet<string> visitedStories = new HashSet<string>(StringComparer.Ordinal);
            foreach (Word.Range story in document.StoryRanges)
            {
                Word.Range storyRange = story;
                while (storyRange != null)
                {
                    string storyKey = BuildTranslate2RangeKey(storyRange);
                    if (!visitedStories.Add(storyKey))
                    {
                        break;
                    }

                    bool isTextFrameStory = false;
                    try
                    {
                        // Reading StoryType can throw through interop. The range is then treated
                        // as a normal story and its paragraphs are collected directly.
                        isTextFrameStory = storyRange.StoryType == Word.WdStoryType.wdTextFrameStory;
                    }
                    catch
                    {
                        isTextFrameStory = false;
                    }

                    // Paragraphs in text frame stories are not collected directly. The shape
                    // traversal below runs for every story, text frame stories included.
                    if (!isTextFrameStory)
                    {
                        nextLineNumber = CollectTranslate2ParagraphsFromRange(storyRange, result.Units, processedRanges, nextLineNumber, null);
                    }
                    else
                    {
                        LogTranslate2("Whole-document collection: skipping direct paragraph traversal for wdTextFrameStory; object shape traversal will collect textbox/SmartArt text.");
                    }

                    // The source label holds the numeric story type and appears on the units for
                    // diagnostics.
                    nextLineNumber = CollectTranslate2ObjectUnitsFromInlineShapesInRange(
                        storyRange,
                        result.Units,
                        nextLineNumber,
                        "Story[" + GetTranslate2StoryTypeLabel(storyRange) + "].InlineShape");
                    nextLineNumber = CollectTranslate2ParagraphsAndObjectUnitsFromShapesInRange(
                        storyRange,
                        result.Units,
                        processedRanges,
                        nextLineNumber,
                        "Story[" + GetTranslate2StoryTypeLabel(storyRange) + "].Shape");

                    try
                    {
                        // A failure while following the chain ends it for this story, and the
                        // outer loop moves on to the next StoryRanges entry.
                        storyRange = storyRange.NextStoryRange;
                    }
                    catch
                    {
                        storyRange = null;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Gives the numeric value of the story type as a string for log and source labels. A null
        /// range yields "null", and a failed read yields "unknown".
        /// </summary>
        private static string GetTranslate2StoryTypeLabel(Word.Range range)
        {
            if (range == null)
            {
                return "null";
            }

            try
            {
                return ((int)range.StoryType).ToString(CultureInfo.InvariantCulture);
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Splits a partial text selection into one unit per paragraph it touches. A paragraph
        /// whose content is fully covered becomes a Paragraph unit that trims its trailing mark. A
        /// paragraph covered only in part becomes an InlineSelection unit over just the overlap.
        /// Units are added only at the end, and nextLineNumber only moves forward for units that
        /// are built, so a false return leaves both untouched.
        /// </summary>
        private static bool TryCollectTranslate2SelectionSegmentUnits(
            Word.Application application,
            Word.Selection selection,
            IList<Translate2ParagraphUnit> units,
            ref int nextLineNumber)
        {
            if (!HasTranslate2NonWholeSelection(application, selection) || units == null)
            {
                return false;
            }

            try
            {
                // If reading the selection type throws, the exception is swallowed and
                // segmentation goes on.
                if (selection != null
                    && (selection.Type == Word.WdSelectionType.wdSelectionShape
                        || selection.Type == Word.WdSelectionType.wdSelectionInlineShape))
                {
                    LogTranslate2("Selection segmentation skipped: selection type is object (shape/inline shape).");
                    return false;
                }
            }
            catch
            {
            }

            Word.Range selectionRange = null;
            try
            {
                // Duplicate gives a separate Range, so later changes to the selection do not move
                // the range used here.
                selectionRange = selection.Range?.Duplicate;
            }
            catch
            {
                selectionRange = null;
            }

            if (selectionRange == null)
            {
                return false;
            }

            string selectionText;
            try
            {
                selectionText = selectionRange.Text ?? string.Empty;
            }
            catch
            {
                selectionText = string.Empty;
            }

            // Word puts character 7 at the end of each table cell, so such a selection is left to
            // the table-cell path.
            if (selectionText.IndexOf("\u0007", StringComparison.Ordinal) >= 0)
            {
                LogTranslate2("Selection segmentation skipped: selection contains end-of-cell marker (treating as object/cell selection).");
                return false;
            }

            LogTranslate2("Selection segmentation input: " + DescribeTranslate2RangeForLog(selectionRange) + ", Raw=" + SummarizeTranslate2TextForLog(selectionText, 240));

            int selectionStart;
            int selectionEnd;
            Word.WdStoryType selectionStoryType;
            try
            {
                // The selection bounds and story are read once. If any read fails, segmentation is
                // abandoned.
                selectionStart = selectionRange.Start;
                selectionEnd = selectionRange.End;
                selectionStoryType = selectionRange.StoryType;
            }
            catch
            {
                return false;
            }

            List<Translate2ParagraphUnit> segmentUnits = new List<Translate2ParagraphUnit>();
            int paragraphIndex = 0;
            foreach (Word.Paragraph paragraph in selectionRange.Paragraphs)
            {
                // The index counts every paragraph, including skipped ones, and is used only in
                // the logs.
                paragraphIndex++;
                Word.Range paragraphRange = null;
                Word.Range contentRange = null;
                try
                {
                    paragraphRange = paragraph != null ? paragraph.Range?.Duplicate : null;
                    if (paragraphRange == null)
                    {
                        continue;
                    }

                    // Overlap is measured against the paragraph's content range from this helper,
                    // not against the full paragraph range.
                    contentRange = TryGetParagraphContentRange(paragraphRange);
                    if (contentRange == null)
                    {
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    LogTranslate2("Selection segmentation paragraph read failed: " + ex.Message);
                    continue;
                }

                Word.WdStoryType paragraphStoryType;
                int paragraphStart;
                int paragraphEnd;
                try
                {
                    paragraphStoryType = contentRange.StoryType;
                    paragraphStart = contentRange.Start;
                    paragraphEnd = contentRange.End;
                }
                catch
                {
                    continue;
                }

                // Positions are only comparable within one story, so paragraphs from another story
                // are skipped.
                if (paragraphStoryType != selectionStoryType)
                {
                    continue;
                }

                // For example, with a selection of 10–50: content 40–80 gives overlap 40–50, which
                // is partial and becomes InlineSelection. Content 20–30 is fully covered and
                // becomes Paragraph. Content 60–80 has no overlap and is skipped.
                int overlapStart = Math.Max(selectionStart, paragraphStart);
                int overlapEnd = Math.Min(selectionEnd, paragraphEnd);
                if (overlapEnd <= overlapStart)
                {
                    continue;
                }

                bool wholeParagraph = overlapStart == paragraphStart && overlapEnd == paragraphEnd;
                Word.Range unitRange;
                try
                {
                    if (wholeParagraph)
                    {
                        // A whole paragraph unit keeps the full paragraph range, trailing mark
                        // included, which is why TrimTrailingParagraphMark is set for it.
                        unitRange = paragraphRange;
                    }
                    else
                    {
                        // SetRange is applied to a duplicate, so paragraphRange itself keeps its
                        // original bounds.
                        unitRange = paragraphRange.Duplicate;
                        unitRange.SetRange(overlapStart, overlapEnd);
                    }
                }
                catch (Exception ex)
                {
                    LogTranslate2("Selection segmentation could not create unit range: " + ex.Message);
                    continue;
                }

                // Whole paragraphs are tokenized from the content range, and partial ones from the
                // overlap only. Both receive the line number this unit will use.
                string sourceText = wholeParagraph
                    ? BuildTranslate2LockedSourceTextWithSemanticTokens(contentRange, nextLineNumber)
                    : BuildTranslate2InlineSelectionTextWithSemanticTokens(unitRange, nextLineNumber);
                // A skipped segment does not use up a line number.
                if (string.IsNullOrWhiteSpace(sourceText))
                {
                    LogTranslate2(string.Format(
                        CultureInfo.InvariantCulture,
                        "Selection segmentation paragraph #{0}: skipped empty overlap.",
                        paragraphIndex));
                    continue;
                }

                Translate2ParagraphUnit unit = new Translate2ParagraphUnit
                {
                    LineNumber = nextLineNumber,
                    ParagraphRange = unitRange,
                    SourceTextWithSemanticTokens = sourceText,
                    Kind = wholeParagraph ? Translate2UnitKind.Paragraph : Translate2UnitKind.InlineSelection,
                    TrimTrailingParagraphMark = wholeParagraph,
                    IsSelectionDerived = true,
                    DebugCollectionSource = "selection-text"
                };
                segmentUnits.Add(unit);
                LogTranslate2(string.Format(
                    CultureInfo.InvariantCulture,
                    "Selection segmentation paragraph #{0}: created Line-{1} Kind={2} WholeParagraph={3} Overlap={4}",
                    paragraphIndex,
                    unit.LineNumber,
                    unit.Kind,
                    wholeParagraph,
                    DescribeTranslate2RangeForLog(unitRange)));
                nextLineNumber++;
            }

            if (segmentUnits.Count == 0)
            {
                return false;
            }

            // Labels are assigned after the loop because each label depends on the segment's
            // position and on the total number of segments.
            for (int i = 0; i < segmentUnits.Count; i++)
            {
                segmentUnits[i].DebugSelectionSegment = GetTranslate2SelectionSegmentLabel(i, segmentUnits.Count, segmentUnits[i].Kind);
                LogTranslate2DescribeCollectedUnit(segmentUnits[i], "Selection");
                units.Add(segmentUnits[i]);
            }

            return true;
        }

        /// <summary>
        /// True only for a selection that is not collapsed and does not cover the whole document.
        /// Any interop exception counts as false.
        /// </summary>
        private static bool HasTranslate2NonWholeSelection(Word.Application application, Word.Selection selection)
        {
            try
            {
                return selection != null
                       && selection.Range != null
                       && selection.Range.Start != selection.Range.End
                       && !IsWholeDocumentSelectionTranslate2(application, selection);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a single InlineSelection unit covering the whole selection, ignoring paragraph
        /// boundaries. It returns false, adding nothing, for whole or collapsed selections,
        /// unreadable ranges, selections with cell markers and selections that give only whitespace
        /// text. Unlike the segmented collector, it neither checks for shape selection types nor
        /// sets IsSelectionDerived or DebugCollectionSource.
        /// </summary>
        private static bool TryBuildTranslate2InlineSelectionUnit(
            Word.Application application,
            Word.Selection selection,
            IList<Translate2ParagraphUnit> units,
            ref int nextLineNumber)
        {
            if (!HasTranslate2NonWholeSelection(application, selection))
            {
                return false;
            }

            Word.Range selectionRange = null;
            try
            {
                selectionRange = selection.Range.Duplicate;
            }
            catch
            {
                return false;
            }

            if (selectionRange == null)
            {
                return false;
            }

            string selectionText;
            try
            {
                selectionText = selectionRange.Text ?? string.Empty;
            }
            catch
            {
                return false;
            }

            if (selectionText.IndexOf("\u0007", StringComparison.Ordinal) >= 0)
            {
                return false;
            }

            string sourceText = BuildTranslate2InlineSelectionTextWithSemanticTokens(selectionRange, nextLineNumber);
            if (string.IsNullOrWhiteSpace(sourceText))
            {
                return false;
            }

            units.Add(new Translate2ParagraphUnit
            {
                LineNumber = nextLineNumber,
                ParagraphRange = selectionRange,
                SourceTextWithSemanticTokens = sourceText,
                Kind = Translate2UnitKind.InlineSelection,
                TrimTrailingParagraphMark = false
            });
            // The line number is only used up once the unit has been added.
            nextLineNumber++;
            return true;
        }
    }
}
