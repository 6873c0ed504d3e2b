using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// Reads a "Line-N: text" reply and writes it back through the collected lines, without user
    /// interaction.
    /// </summary>
    public static class UpdateTextForm
    {
        /// <summary>
        /// The label is matched like the one the batches are counted by: "Line-N" with optional
        /// spaces before the colon, in any case, at the start of a line.
        /// </summary>
        private static readonly Regex UpdateLineRegex = new Regex(@"^\s*Line-(?<num>\d+)\s*:(?<text>.*)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Lines without a well-formed label (explanations, blank lines, numbers too large for
        /// int) are skipped. A number given twice keeps its first text, so the callers can turn
        /// the pairs into a dictionary.
        /// </summary>
        public static IEnumerable<KeyValuePair<int, string>> ParseUpdatesForAutomation(string response)
        {
            Dictionary<int, string> updates = new Dictionary<int, string>();
            foreach (string line in (response ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                Match match = UpdateLineRegex.Match(line);
                int lineNumber;
                if (!match.Success || !int.TryParse(match.Groups["num"].Value, out lineNumber) || updates.ContainsKey(lineNumber))
                {
                    continue;
                }

                updates.Add(lineNumber, match.Groups["text"].Value.Trim());
            }

            return updates;
        }

        /// <summary>
        /// Each update goes through the apply action of the line with its number, in line order;
        /// updates with no such line are skipped. A null text is written as empty.
        /// </summary>
        public static void ApplyUpdatesForAutomation(IEnumerable<TextLine> lines, IDictionary<int, string> updates)
        {
            Dictionary<int, TextLine> lineLookup = lines.ToDictionary(l => l.LineNumber, l => l);
            foreach (KeyValuePair<int, string> update in updates.OrderBy(u => u.Key))
            {
                TextLine line;
                if (lineLookup.TryGetValue(update.Key, out line))
                {
                    line.Apply(update.Value ?? string.Empty);
                }
            }
        }
    }
}
