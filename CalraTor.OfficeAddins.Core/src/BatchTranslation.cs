/*
 * Translates one batch of "Line-N:" lines through the legacy prompt call, trying up to three
 * times. It first collects the line numbers that the batch text contains. Each attempt builds a
 * prompt from the header, the suffix and the batch text, using the redacted forms when redaction
 * is active. It then parses the reply into line-number and text pairs, keeps only the expected
 * numbers, and remembers the fullest reply so far. A reply that covers every expected line returns
 * at once; otherwise the fullest non-empty reply comes back flagged best-effort, or a failure
 * carrying the last error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// The legacy prompt translation of one "Line-N:" batch, shared by the add-ins' line-batch paths.
    /// </summary>
    public static class BatchTranslation
    {
        /// <summary>
        /// Counts the first try too, so a batch makes at most three TranslateAsync calls.
        /// </summary>
        private const int MaxTranslateAttemptsPerBatch = 3;

        public static async Task<BatchResult> TranslateBatchWithRetryAsync(
            OpenAIClient client,
            string batchText,
            string promptSuffix,
            string directionHeader,
            string jobId,
            RedactSettings redactSettings,
            CancellationToken cancellationToken)
        {
            // Example: "Line-1: a\r\nLine-3: b" gives {1, 3}; a repeated label counts once, and a
            // batch with no label returns Skipped without calling the service.
            var expectedLines = ParseExpectedLineNumbers(batchText);
            if (expectedLines.Count == 0)
            {
                return BatchResult.SkippedResult();
            }

            var prepared = RedactEngine.PrepareLineBatchRequest(batchText, promptSuffix, redactSettings);
            // When redaction is active, the model sees only the redacted suffix and text;
            // otherwise it sees the originals.
            var promptSuffixForModel = prepared.Active ? prepared.RedactedPromptSuffix : promptSuffix;
            var batchTextForModel = prepared.Active ? prepared.RedactedText : batchText;

            // Stays null until an attempt gets as far as parsing a reply.
            Dictionary<int, string> bestEffort = null;
            string lastError = null;

            for (var attempt = 1; attempt <= MaxTranslateAttemptsPerBatch; attempt++)
            {
                // Checked before every attempt, so a cancelled job makes no further call.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var prompt = BuildBatchPrompt(directionHeader, promptSuffixForModel, batchTextForModel);
                    var response = await client.TranslateAsync(prompt, jobId, cancellationToken).ConfigureAwait(false);
                    // Filtering to expected keys means a reply with invented line numbers can
                    // neither touch other lines nor push the count past expectedLines.Count.
                    var updates = UpdateTextForm.ParseUpdatesForAutomation(response)
                        .Where(kvp => expectedLines.Contains(kvp.Key))
                        .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

                    if (prepared.Active)
                    {
                        // Runs before the maps are compared and kept, so any map this method
                        // returns has been through RestoreMapInPlace.
                        RedactEngine.RestoreMapInPlace(updates, prepared.RestoreEntries);
                    }

                    // Strictly greater keeps the earlier map on a tie: attempts yielding 4, 6 and
                    // 6 of 8 lines keep the second.
                    if (bestEffort == null || updates.Count > bestEffort.Count)
                    {
                        bestEffort = updates;
                    }

                    // Since the keys are already filtered, equal counts mean every expected line
                    // is present.
                    if (updates.Count == expectedLines.Count)
                    {
                        return BatchResult.SuccessResult(updates, false);
                    }

                    lastError = $"Batch missing translated lines (attempt {attempt}/{MaxTranslateAttemptsPerBatch}).";
                }
                catch (OperationCanceledException)
                {
                    // Rethrown so that cancellation ends the job instead of using up an attempt in
                    // the general catch below.
                    throw;
                }
                catch (TimeoutException ex)
                {
                    lastError = ex.Message;
                }
                catch (Exception ex)
                {
                    // Refusals, unreachable service and missing reply fields each use up one
                    // attempt, and the message becomes lastError.
                    lastError = ex.Message;
                }
            }

            // An empty map from a parsed reply is not a best effort; it falls through to failure.
            if (bestEffort != null && bestEffort.Count > 0)
            {
                return BatchResult.SuccessResult(bestEffort, true);
            }

            return BatchResult.FailureResult(lastError ?? "Batch translation failed.");
        }

        /// <summary>
        /// Order is trimmed header, suffix, then batch text, each blank or whitespace part left
        /// out. Example: header " EN&gt;DE ", null suffix gives "EN&gt;DE\r\n\r\n" followed by the
        /// batch.
        /// </summary>
        private static string BuildBatchPrompt(string directionHeader, string promptSuffix, string batchText)
        {
            var builder = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(directionHeader))
            {
                builder.Append(directionHeader.Trim()).Append("\r\n\r\n");
            }

            if (!string.IsNullOrWhiteSpace(promptSuffix))
            {
                builder.Append(promptSuffix).Append("\r\n\r\n");
            }
            builder.Append(batchText);
            return builder.ToString();
        }

        private static HashSet<int> ParseExpectedLineNumbers(string batchText)
        {
            var result = new HashSet<int>();
            if (string.IsNullOrWhiteSpace(batchText))
            {
                return result;
            }

            // Matches anywhere in the text, ignoring case, with whitespace allowed before the
            // colon, so "line-12 :" counts. Digits too long for int fail TryParse and are skipped.
            var regex = new Regex(@"Line-(?<num>\d+)\s*:", RegexOptions.IgnoreCase);
            foreach (Match match in regex.Matches(batchText))
            {
                if (int.TryParse(match.Groups["num"].Value, out var lineNumber))
                {
                    result.Add(lineNumber);
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Built only through the three factories; Updates is never null, because the constructor sets
    /// an empty map and SuccessResult replaces null.
    /// </summary>
    public sealed class BatchResult
    {
        private BatchResult()
        {
            Updates = new Dictionary<int, string>();
        }

        public bool Success { get; private set; }
        public bool BestEffort { get; private set; }
        public bool Skipped { get; private set; }
        public string ErrorMessage { get; private set; }
        public Dictionary<int, string> Updates { get; private set; }

        public static BatchResult SuccessResult(Dictionary<int, string> updates, bool bestEffort)
        {
            return new BatchResult
            {
                Success = true,
                BestEffort = bestEffort,
                Updates = updates ?? new Dictionary<int, string>()
            };
        }

        public static BatchResult SkippedResult()
        {
            return new BatchResult
            {
                Skipped = true
            };
        }

        /// <summary>
        /// Leaves Success and Skipped false and Updates empty.
        /// </summary>
        public static BatchResult FailureResult(string error)
        {
            return new BatchResult
            {
                ErrorMessage = error
            };
        }
    }
}
