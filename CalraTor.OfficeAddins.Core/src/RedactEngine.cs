using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// Keeps sensitive text out of a translation request: each rule's match text, and each e-mail
    /// address while AutoRedactEmail is set, is swapped for a placeholder before sending, and the
    /// originals are put back into the parsed reply.
    /// </summary>
    public static class RedactEngine
    {
        /// <summary>
        /// The "Line-N:" label is kept out of redaction, so the reply can still be matched to its
        /// lines even when a rule's match text is part of a label.
        /// </summary>
        private static readonly Regex LabelledLineRegex = new Regex(@"^(?<label>[ \t]*Line-\d+[ \t]*:)?(?<text>[^\r\n]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        private static readonly Regex EmailRegex = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}");
        private const string RulePlaceholderFormat = "__PB_REDACT_{0}__";
        private const string EmailPlaceholderFormat = "__PB_EMAIL_{0}__";

        public sealed class PreparedRequest
        {
            /// <summary>
            /// True when anything was replaced; otherwise the callers send their own text.
            /// </summary>
            public bool Active { get; internal set; }

            public string RedactedText { get; internal set; }

            public string RedactedPromptSuffix { get; internal set; }

            /// <summary>
            /// Placeholder and original pairs, in the order they were made.
            /// </summary>
            public IReadOnlyList<KeyValuePair<string, string>> RestoreEntries { get; internal set; }
        }

        /// <summary>
        /// A rule's replacement text is what the service sees; a rule without one gets a numbered
        /// placeholder. Rules apply in their listed order, then e-mail addresses, and the same
        /// original always gets the same placeholder across the batch and the prompt suffix.
        /// </summary>
        public static PreparedRequest PrepareLineBatchRequest(string batchText, string promptSuffix, RedactSettings settings)
        {
            List<KeyValuePair<string, string>> entries = new List<KeyValuePair<string, string>>();
            Dictionary<string, string> placeholders = new Dictionary<string, string>(StringComparer.Ordinal);
            Func<string, string> redact = text => Redact(text, settings, entries, placeholders);

            string redactedText = LabelledLineRegex.Replace(batchText ?? string.Empty, m => m.Groups["label"].Value + redact(m.Groups["text"].Value));
            string redactedPromptSuffix = redact(promptSuffix ?? string.Empty);

            return new PreparedRequest
            {
                Active = entries.Count > 0,
                RedactedText = redactedText,
                RedactedPromptSuffix = redactedPromptSuffix,
                RestoreEntries = entries
            };
        }

        /// <summary>
        /// Entries are undone newest first, so a placeholder that a later rule rewrote again is
        /// unwound step by step.
        /// </summary>
        public static void RestoreMapInPlace(Dictionary<int, string> updates, IReadOnlyList<KeyValuePair<string, string>> restoreEntries)
        {
            foreach (int lineNumber in new List<int>(updates.Keys))
            {
                string text = updates[lineNumber] ?? string.Empty;
                for (int i = restoreEntries.Count - 1; i >= 0; i--)
                {
                    text = text.Replace(restoreEntries[i].Key, restoreEntries[i].Value);
                }

                updates[lineNumber] = text;
            }
        }

        private static string Redact(string text, RedactSettings settings, List<KeyValuePair<string, string>> entries, Dictionary<string, string> placeholders)
        {
            foreach (RedactRule rule in settings.Rules)
            {
                if (rule == null || string.IsNullOrEmpty(rule.Match) || text.IndexOf(rule.Match, StringComparison.Ordinal) < 0)
                {
                    continue;
                }

                string placeholder = string.IsNullOrEmpty(rule.Replacement)
                    ? GetPlaceholder(rule.Match, RulePlaceholderFormat, entries, placeholders)
                    : Remember(rule.Replacement, rule.Match, entries, placeholders);
                text = text.Replace(rule.Match, placeholder);
            }

            if (settings.AutoRedactEmail)
            {
                text = EmailRegex.Replace(text, m => GetPlaceholder(m.Value, EmailPlaceholderFormat, entries, placeholders));
            }

            return text;
        }

        private static string GetPlaceholder(string original, string format, List<KeyValuePair<string, string>> entries, Dictionary<string, string> placeholders)
        {
            string placeholder;
            if (placeholders.TryGetValue(original, out placeholder))
            {
                return placeholder;
            }

            return Remember(string.Format(CultureInfo.InvariantCulture, format, entries.Count + 1), original, entries, placeholders);
        }

        private static string Remember(string placeholder, string original, List<KeyValuePair<string, string>> entries, Dictionary<string, string> placeholders)
        {
            if (!placeholders.ContainsKey(original))
            {
                placeholders.Add(original, placeholder);
                entries.Add(new KeyValuePair<string, string>(placeholder, original));
            }

            return placeholder;
        }
    }
}
