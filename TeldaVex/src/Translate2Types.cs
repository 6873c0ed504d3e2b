using System;
using System.Collections.Generic;
using Microsoft.Office.Core;

namespace TeldaVex
{
    /// <summary>
    /// One line of a Power Translate run. A unit on slide text has a Range that pass 3 rewrites with
    /// styles; a chart text has only ApplyPlainTextAction. A selection unit also keeps the selected
    /// range, and its text carries the __PB_*__ break tokens.
    /// </summary>
    internal sealed class Translate2Unit
    {
        internal int LineNumber { get; set; }
        internal TextRange2 Range { get; set; }
        internal TextRange2 SelectionTextRange { get; set; }
        internal Action<string> ApplyPlainTextAction { get; set; }
        internal string DebugPath { get; set; }
        internal string SourceVisibleText { get; set; }
        internal string SourceTokenizedText { get; set; }
        internal string SourceReferenceHtml { get; set; }
        internal int RunCount { get; set; }
        internal bool HasInlineFormattingVariation { get; set; }
        internal bool UsesInlineSelectionBreakTokens { get; set; }
    }

    internal sealed class Translate2Diagnostics
    {
        internal int Pass1UnitsSent { get; set; }
        internal int Pass1LinesReturned { get; set; }
        internal int UnitsWithRunsGt1 { get; set; }
        internal int UnitsWithRunsGt1ButUniform { get; set; }
        internal int Pass2Eligible { get; set; }
        internal int Pass2Skipped { get; set; }
        internal int Pass2Executed { get; set; }
        internal int Pass2VerificationPasses { get; set; }
        internal int Pass2VerificationFails { get; set; }
        internal int Pass2Failures { get; set; }
        internal int Pass2LatencySamples { get; set; }
        internal long Pass2TotalLatencyMs { get; set; }
        internal int Pass3Completed { get; set; }
        internal int Pass3HtmlParseFallbacks { get; set; }
        internal int SemanticPlanParseFallbacks { get; set; }
        internal int Pass3PostCleanupCount { get; set; }
        internal int Pass3ResidualMarkupCount { get; set; }
        internal int DowngradedDoubleStrikeCount { get; set; }
        internal int SkippedBackgroundFormattingCount { get; set; }
        internal int StyleSpanApplyFailures { get; set; }
        internal int StylePropertySetFailures { get; set; }
        internal int SemanticApplyFailures { get; set; }
    }

    internal sealed class Translate2Progress
    {
        internal int CompletedSteps { get; set; }
        internal int TotalSteps { get; set; }
        internal string Message { get; set; }
    }

    internal sealed class Pass1Batch
    {
        internal string LineBlock { get; set; }
        internal List<int> LineNumbers { get; set; }
    }

    /// <summary>
    /// The style in force at a point of a pass 2 HTML fragment; colours are OLE (0x00BBGGRR).
    /// </summary>
    internal sealed class StyleState
    {
        internal bool Bold { get; set; }
        internal bool Italic { get; set; }
        internal bool Underline { get; set; }
        internal bool Strike { get; set; }
        internal bool DoubleStrike { get; set; }
        internal double? FontSizePt { get; set; }
        internal int? FontColorOle { get; set; }
        internal int? BackgroundColorOle { get; set; }

        internal bool HasAnyStyle =>
            Bold || Italic || Underline || Strike || DoubleStrike ||
            FontSizePt.HasValue || FontColorOle.HasValue || BackgroundColorOle.HasValue;

        internal StyleState Clone()
        {
            return (StyleState)MemberwiseClone();
        }
    }

    /// <summary>
    /// A styled stretch of text: StartIndex is 0-based, in the text the span was measured on.
    /// </summary>
    internal sealed class StyleSpan
    {
        internal int StartIndex { get; set; }
        internal int Length { get; set; }
        internal bool Bold { get; set; }
        internal bool Italic { get; set; }
        internal bool Underline { get; set; }
        internal bool Strike { get; set; }
        internal bool DoubleStrike { get; set; }
        internal double? FontSizePt { get; set; }
        internal int? FontColorOle { get; set; }
        internal int? BackgroundColorOle { get; set; }

        /// <summary>
        /// Compares the style only, not the position; sizes agree to three decimals.
        /// </summary>
        internal bool StyleEquals(StyleSpan other)
        {
            return other != null &&
                   Bold == other.Bold &&
                   Italic == other.Italic &&
                   Underline == other.Underline &&
                   Strike == other.Strike &&
                   DoubleStrike == other.DoubleStrike &&
                   FontColorOle == other.FontColorOle &&
                   BackgroundColorOle == other.BackgroundColorOle &&
                   RoundSize(FontSizePt) == RoundSize(other.FontSizePt);
        }

        private static double? RoundSize(double? value)
        {
            return value.HasValue ? Math.Round(value.Value, 3) : (double?)null;
        }
    }

    internal sealed class HtmlParseResult
    {
        internal List<StyleSpan> StyleSpans { get; set; } = new List<StyleSpan>();
    }

    /// <summary>
    /// Font flags of one run, and its colour, highlight and size as a CSS style ("" when none).
    /// </summary>
    internal sealed class RunFormattingInfo
    {
        internal bool Bold { get; set; }
        internal bool Italic { get; set; }
        internal bool Underline { get; set; }
        internal bool Strike { get; set; }
        internal bool DoubleStrike { get; set; }
        internal string SpanStyle { get; set; }
    }

    internal sealed class SourceArtifacts
    {
        internal string SourceVisibleText { get; set; }
        internal string SourceTokenizedText { get; set; }
        internal string SourceReferenceHtml { get; set; }
        internal int RunCount { get; set; }
        internal bool HasInlineFormattingVariation { get; set; }
    }

    internal enum SemanticSpanKind
    {
        Superscript,
        Subscript,
        Hyperlink
    }

    /// <summary>
    /// Superscript, subscript or a link over visible text (StartIndex 0-based); Url only for links.
    /// </summary>
    internal sealed class SemanticSpan
    {
        internal SemanticSpanKind Kind { get; set; }
        internal int StartIndex { get; set; }
        internal int Length { get; set; }
        internal string Url { get; set; }
    }

    /// <summary>
    /// Characters of the tokenized text (0-based) that are token syntax, not visible text.
    /// </summary>
    internal sealed class TextDeletionRange
    {
        internal int StartIndex { get; set; }
        internal int Length { get; set; }
    }

    /// <summary>
    /// What the semantic tokens of a tokenized text say: the spans in visible-text positions, and
    /// the token characters to delete (tokenized positions) that turn it into the visible text.
    /// </summary>
    internal sealed class SemanticPlan
    {
        internal List<SemanticSpan> SemanticSpans { get; set; } = new List<SemanticSpan>();
        internal List<TextDeletionRange> DeletionRanges { get; set; } = new List<TextDeletionRange>();
    }
}
