/*
 * Holds redaction options: a flag for automatic email redaction and a list of
 * match-and-replacement rules that starts empty, not null.
 */
using System.Collections.Generic;

namespace CalraTor.OfficeAddins.Core {
    public sealed class RedactRule {
        public string Match { get; set; }
        public string Replacement { get; set; }
    }

    public sealed class RedactSettings {
        public RedactSettings() {
            Rules = new List<RedactRule>();
        }
        public bool AutoRedactEmail { get; set; }
        /// <summary>
        /// Callers can add or remove rules but cannot swap the list, since only the constructor
        /// assigns it.
        /// </summary>
        public List<RedactRule> Rules { get; private set; }
    }
}
