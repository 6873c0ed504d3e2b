/*
 * Translates a list of text batches through the given client, at most five at a time, and shows
 * progress on the progress form. It then merges the line-indexed updates from successful batches
 * and applies them to the collected lines. Once a task holds a slot, its finally block releases
 * the slot and bumps a shared counter, even when translation throws. The outcome reaches the
 * caller only through the form's DialogResult: OK when updates were applied, Cancel on
 * cancellation, Abort otherwise.
 */
using CalraTor.OfficeAddins.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Being async void, the method catches every exception itself, so nothing propagates to
        /// the caller.
        /// </summary>
        private static async void RunBatchTranslation(
            Form progress,
            ProgressBar bar,
            Label status,
            List<string> batches,
            OpenAIClient client,
            string runtimePromptSuffix,
            string directionHeader,
            RedactSettings redactSettings,
            TextCollectionResult result,
            CancellationTokenSource cts)
        {
            try
            {
                int completed = 0;

                // Progress<T> posts callbacks to the context captured at construction, so the
                // handler can touch bar and status from pool-thread reports when that context is
                // the UI.
                IProgress<int> progressReporter = new Progress<int>(done =>
                {
                    // Math.Max avoids dividing by zero on an empty list; with 3 of 8 done, 37.5
                    // rounds to 38 percent.
                    int total = Math.Max(1, batches.Count);
                    int percent = (int)Math.Round(done * 100d / total);
                    // Clamps into the bar's own range, since its Maximum is not set here.
                    bar.Value = Math.Min(bar.Maximum, Math.Max(bar.Minimum, done));
                    status.Text = string.Format("Translating batches... ({0}/{1})   {2}%", done, batches.Count, percent);
                });

                SemaphoreSlim semaphore = new SemaphoreSlim(5);
                List<Task<IndexedBatchResult>> tasks = new List<Task<IndexedBatchResult>>();
                // One job id is shared by every batch of this run.
                string translationJobId = "docx-" + Guid.NewGuid().ToString("N");

                for (int i = 0; i < batches.Count; i++)
                {
                    // Copies the loop variable so each lambda keeps its own index, not the final
                    // one.
                    int index = i;
                    string batchText = batches[i];

                    tasks.Add(Task.Run(async () =>
                    {
                        await semaphore.WaitAsync(cts.Token).ConfigureAwait(false);
                        try
                        {
                            BatchResult batchResult = await BatchTranslation.TranslateBatchWithRetryAsync(
                                client,
                                batchText,
                                runtimePromptSuffix,
                                directionHeader,
                                translationJobId,
                                redactSettings,
                                cts.Token).ConfigureAwait(false);
                            return new IndexedBatchResult(index, batchResult);
                        }
                        finally
                        {
                            semaphore.Release();
                            // Interlocked keeps the count exact while tasks finish concurrently on
                            // pool threads.
                            int done = Interlocked.Increment(ref completed);
                            progressReporter.Report(done);
                        }
                    }, cts.Token));
                }

                // Resumes on the captured context so the dialogs and form calls below run there; a
                // cancelled task makes this await throw OperationCanceledException.
                IndexedBatchResult[] allResults = await Task.WhenAll(tasks).ConfigureAwait(true);
                // Sorting by index lets a later batch overwrite an earlier one when both return
                // the same line key.
                List<IndexedBatchResult> ordered = allResults.OrderBy(x => x.Index).ToList();

                Dictionary<int, string> updates = new Dictionary<int, string>();
                List<string> errors = new List<string>();

                foreach (IndexedBatchResult item in ordered)
                {
                    BatchResult batch = item.Result;
                    if (batch.Success)
                    {
                        foreach (KeyValuePair<int, string> pair in batch.Updates)
                        {
                            updates[pair.Key] = pair.Value;
                        }
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(batch.ErrorMessage))
                    {
                        errors.Add(batch.ErrorMessage);
                    }
                }

                // Errors from failed batches are shown only when nothing succeeded; partial
                // success applies silently.
                if (updates.Count == 0)
                {
                    MessageBox.Show(
                        errors.Count == 0 ? "No translated lines were returned from the API." : string.Join("\r\n", errors.Distinct()),
                        "CalraTor Translation Failed",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Hand);
                    progress.DialogResult = DialogResult.Abort;
                    progress.Close();
                    return;
                }

                UpdateTextForm.ApplyUpdatesForAutomation(result.Lines, updates);
                progress.DialogResult = DialogResult.OK;
                progress.Close();
            }
            catch (OperationCanceledException)
            {
                progress.DialogResult = DialogResult.Cancel;
                progress.Close();
            }
            catch (Exception ex)
            {
                progress.DialogResult = DialogResult.Abort;
                progress.Close();
                MessageBox.Show(ex.Message, "CalraTor Translation Failed", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }
}
