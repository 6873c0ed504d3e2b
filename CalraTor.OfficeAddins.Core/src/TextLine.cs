using System;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// One numbered source text sent as "Line-N: text", with the action that writes its
    /// translation back into the document.
    /// </summary>
    public sealed class TextLine
    {
        private readonly Action<string> _apply;

        public TextLine(int lineNumber, string sourceText, Action<string> apply)
        {
            LineNumber = lineNumber;
            SourceText = sourceText;
            _apply = apply;
        }

        public int LineNumber { get; }

        public string SourceText { get; }

        public void Apply(string translated)
        {
            _apply(translated);
        }
    }
}
