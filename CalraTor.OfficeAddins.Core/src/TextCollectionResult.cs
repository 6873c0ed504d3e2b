using System.Collections.Generic;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// What a collector gathered: Output holds the "Line-N: text" lines to send, or a message for
    /// the user when nothing was found, and Lines the matching write-back entries.
    /// </summary>
    public sealed class TextCollectionResult
    {
        public string Output { get; set; }

        public List<TextLine> Lines { get; set; }
    }
}
