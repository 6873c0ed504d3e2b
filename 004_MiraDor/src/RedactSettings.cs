using System.Collections.Generic;

namespace MiraDor {
    internal sealed class RedactRule {
        internal string Match { get; set; }
        internal string Replacement { get; set; }
    }

    internal sealed class RedactSettings {
        internal RedactSettings() {
            Rules = new List<RedactRule>();
        }
        internal bool AutoRedactEmail { get; set; }
        /// <summary>
        /// Never null: set once in the constructor; callers edit the contents, not the list.
        /// </summary>
        internal List<RedactRule> Rules { get; private set; }
    }
}
