/*
 * Turns a Word range or selection into translation input in two forms, and decides whether a
 * paragraph's inline formatting varies. The first form is tokenized text carrying [[LINK:…]],
 * [[SUP:…]] and [[SUB:…]] markers. The second is HTML built from runs of equally styled text. Both
 * forms walk Word ranges piece by piece, in words or characters. They merge neighbouring pieces
 * that share attributes and find hyperlinks through precomputed offset spans read with a
 * forward-only index. Each COM read is wrapped on its own, so a piece that fails is skipped or
 * treated as unformatted instead of aborting the whole scan.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace MiraDor
{
    public partial class Ribbon1
    {
        /// <summary>
        /// These three placeholders replace carriage return, line feed and vertical tab in
        /// selection text, so those control characters appear as literal tokens in both visibleText
        /// and tokenizedText.
        /// </summary>
        private const string InlineTokenCr13 = "__PB_CR13__";
        private const string InlineTokenLf10 = "__PB_LF10__";
        private const string InlineTokenVt11 = "__PB_VT11__";
        /// <summary>
        /// This is the character count above which ExtractTranslate2StyledRuns stops scanning
        /// character by character and returns the whole range as one unstyled run.
        /// </summary>
        private const int Translate2CharScanFallbackThreshold = 256;

        /// <summary>
        /// Walks the selection one Word character at a time. It builds visibleText, with control
        /// characters replaced by placeholders, and tokenizedText, which is the same text plus
        /// link, superscript and subscript markers. It returns false for a null, unreadable or
        /// empty selection, or when no character could be read. Neighbours are not merged into
        /// runs, so each superscript character gets its own token: superscripted "23" becomes
        /// "[[SUP:2]][[SUP:3]]", with each payload passed through
        /// EscapeTranslate2SemanticTokenPayload.
        /// </summary>
        private static bool TryBuildTranslate2InlineSelectionTokenizedTextFromCharacters(
            Range selectionRange,
            out string visibleText,
            out string tokenizedText)
        {
            // Both outputs are set to empty first, so every false return leaves defined, empty
            // strings.
            visibleText = string.Empty;
            tokenizedText = string.Empty;

            if (selectionRange == null)
            {
                return false;
            }

            int rawSelectionCount;
            try
            {
                // If reading the count fails, the selection is treated as unusable instead of
                // throwing to the caller.
                rawSelectionCount = selectionRange.Characters.Count;
            }
            catch
            {
                return false;
            }

            if (rawSelectionCount <= 0)
            {
                return false;
            }

            var visibleBuilder = new StringBuilder();
            var tokenizedBuilder = new StringBuilder();
            // Characters that share one link URL collect here until the URL changes;
            // pendingLinkUrl is the URL of the buffered text, and null means unlinked.
            var pendingLinkBuffer = new StringBuilder();
            string pendingLinkUrl = null;
            // Spans hold selection-relative start and end offsets. activeHyperlinkSpanIndex only
            // moves forward, so the lookup relies on spans ordered by offset and on characters
            // arriving in document order.
            var hyperlinkSpans = GetTranslate2SelectionHyperlinkSpans(selectionRange);
            int superCount = 0;
            int subCount = 0;
            int activeHyperlinkSpanIndex = 0;
            int linkedCount = 0;

            // Word collections are 1-based, so the loop runs from 1 through the count inclusive.
            for (int charIndex = 1; charIndex <= rawSelectionCount; charIndex++)
            {
                Range charRange = null;
                try
                {
                    charRange = selectionRange.Characters[charIndex];
                }
                catch
                {
                    // A character that cannot be fetched is skipped entirely and adds nothing to
                    // either output.
                    charRange = null;
                }

                if (charRange == null)
                {
                    continue;
                }

                string rawText;
                try
                {
                    rawText = charRange.Text ?? string.Empty;
                }
                catch
                {
                    rawText = string.Empty;
                }

                // A character whose text cannot be read encodes to empty and is dropped, while a
                // paragraph mark becomes the CR placeholder and is kept.
                string encodedText = EncodeTranslate2InlineSelectionControlChars(rawText);
                if (encodedText.Length == 0)
                {
                    continue;
                }

                visibleBuilder.Append(encodedText);

                string charLinkUrl = null;
                int selectionRelativeCharStart;
                try
                {
                    // The offset is clamped at zero; if Start cannot be read, the character is
                    // looked up as if it sat at the selection's first position.
                    selectionRelativeCharStart = Math.Max(0, charRange.Start - selectionRange.Start);
                }
                catch
                {
                    selectionRelativeCharStart = 0;
                }

                // Skips spans that end at or before this character. Example: with spans [0,4) and
                // [6,9), a character at offset 6 moves past the first span (4 <= 6) and lands
                // inside the second. A character at offset 5 stops at the second span but lies
                // before its start, so it stays unlinked.
                while (activeHyperlinkSpanIndex < hyperlinkSpans.Count &&
                       hyperlinkSpans[activeHyperlinkSpanIndex].EndOffset <= selectionRelativeCharStart)
                {
                    activeHyperlinkSpanIndex++;
                }

                if (activeHyperlinkSpanIndex < hyperlinkSpans.Count)
                {
                    var span = hyperlinkSpans[activeHyperlinkSpanIndex];
                    if (selectionRelativeCharStart >= span.StartOffset &&
                        selectionRelativeCharStart < span.EndOffset)
                    {
                        // A blank URL counts as no link, and the URL is trimmed so that both the
                        // comparison and the emitted token use the bare value.
                        charLinkUrl = string.IsNullOrWhiteSpace(span.Url) ? null : span.Url.Trim();
                    }
                }

                if (!string.IsNullOrEmpty(charLinkUrl))
                {
                    // This count is used only for the log summary and is measured in encoded
                    // length, so a linked paragraph mark adds the placeholder's length rather than
                    // one.
                    linkedCount += encodedText.Length;
                }

                // A URL change flushes the previous group before this character is buffered. For
                // example, plain "a", linked "bc" and plain "d" give "a[[LINK:url]]bc[[/LINK]]d".
                if (!string.Equals(pendingLinkUrl, charLinkUrl, StringComparison.Ordinal))
                {
                    FlushTranslate2InlineLinkBuffer(pendingLinkUrl, pendingLinkBuffer, tokenizedBuilder);
                    pendingLinkUrl = charLinkUrl;
                }

                // If the font cannot be read, both flags stay false and the character is emitted
                // as plain text.
                bool isSuperscript = false;
                bool isSubscript = false;
                try
                {
                    var font = charRange.Font;
                    isSuperscript = IsWordTrue(font?.Superscript);
                    isSubscript = IsWordTrue(font?.Subscript);
                    // When both flags are set, superscript wins, so the character gets exactly one
                    // token.
                    if (isSuperscript && isSubscript)
                    {
                        isSuperscript = true;
                        isSubscript = false;
                        LogTranslate2("Inline selection character had both superscript and subscript; favoring superscript.");
                    }
                }
                catch
                {
                }

                string encodedTokenText;
                if (isSuperscript)
                {
                    superCount += encodedText.Length;
                    encodedTokenText = "[[SUP:" + EscapeTranslate2SemanticTokenPayload(encodedText) + "]]";
                }
                else if (isSubscript)
                {
                    subCount += encodedText.Length;
                    encodedTokenText = "[[SUB:" + EscapeTranslate2SemanticTokenPayload(encodedText) + "]]";
                }
                else
                {
                    encodedTokenText = encodedText;
                }

                // Tokens go to the link buffer rather than straight to the output, so one link
                // wrapper can enclose a whole group of characters.
                pendingLinkBuffer.Append(encodedTokenText);
            }

            // The last group is flushed after the loop; without this, the trailing characters
            // would be missing from tokenizedText.
            FlushTranslate2InlineLinkBuffer(pendingLinkUrl, pendingLinkBuffer, tokenizedBuilder);

            // The check is on visibleBuilder, so a selection whose characters all failed to read
            // returns false even though its count was positive.
            if (visibleBuilder.Length == 0)
            {
                return false;
            }

            visibleText = visibleBuilder.ToString();
            tokenizedText = tokenizedBuilder.ToString();
            // The summary is logged only on success and uses the counts gathered during the scan.
            LogTranslate2(
                "Inline selection tokenization: " +
                "Range=" + DescribeTranslate2RangeForLog(selectionRange) +
                ", CharCount=" + rawSelectionCount.ToString(CultureInfo.InvariantCulture) +
                ", HyperlinkSpans=" + hyperlinkSpans.Count.ToString(CultureInfo.InvariantCulture) +
                ", LinkedChars=" + linkedCount.ToString(CultureInfo.InvariantCulture) +
                ", SupChars=" + superCount.ToString(CultureInfo.InvariantCulture) +
                ", SubChars=" + subCount.ToString(CultureInfo.InvariantCulture) +
                ", Visible=" + DescribeTranslate2PayloadForLog(visibleText) +
                ", Tokenized=" + DescribeTranslate2PayloadForLog(tokenizedText));
            return true;
        }

        /// <summary>
        /// Replaces each CR, LF and vertical tab with its placeholder, in that order. For example,
        /// "a\r\nb" becomes "a", the CR placeholder, the LF placeholder, then "b". Null or empty
        /// input gives an empty string.
        /// </summary>
        private static string EncodeTranslate2InlineSelectionControlChars(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            return text
                .Replace("\r", InlineTokenCr13)
                .Replace("\n", InlineTokenLf10)
                .Replace("\u000B", InlineTokenVt11);
        }
        /// <summary>
        /// Writes the buffered characters to output, wrapped in a link token pair when linkUrl has
        /// non-whitespace content, then clears the buffer for the next group. An empty buffer
        /// writes nothing, so a call on every URL change never emits an empty link pair.
        /// </summary>
        private static void FlushTranslate2InlineLinkBuffer(string linkUrl, StringBuilder linkBuffer, StringBuilder output)
        {
            if (linkBuffer == null || linkBuffer.Length == 0)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(linkUrl))
            {
                output.Append("[[LINK:")
                    .Append(EscapeTranslate2SemanticTokenPayload(linkUrl.Trim()))
                    .Append("]]")
                    .Append(linkBuffer)
                    .Append("[[/LINK]]");
            }
            else
            {
                output.Append(linkBuffer);
            }

            linkBuffer.Clear();
        }

        /// <summary>
        /// Wraps already tokenized text in one link pair using the trimmed, escaped URL. Empty text
        /// or a blank URL returns the text unchanged, with null turned into empty.
        /// </summary>
        private static string WrapTranslate2LinkToken(string tokenizedText, string linkUrl)
        {
            if (string.IsNullOrEmpty(tokenizedText) || string.IsNullOrWhiteSpace(linkUrl))
            {
                return tokenizedText ?? string.Empty;
            }

            return "[[LINK:" + EscapeTranslate2SemanticTokenPayload(linkUrl.Trim()) + "]]" +
                   tokenizedText +
                   "[[/LINK]]";
        }

        /// <summary>
        /// Produces tokenized text from semantic runs without preserved inline break tokens. It
        /// returns empty when the range yields no runs or only whitespace.
        /// </summary>
        private static string BuildTranslate2LockedSourceTextWithSemanticTokens(Range contentRange, int lineNumber)
        {
            var semanticRuns = ExtractTranslate2SemanticRuns(contentRange, preserveInlineBreakTokens: false);
            if (semanticRuns.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            foreach (var run in semanticRuns)
            {
                sb.Append(run.Text);
            }

            // The whitespace test runs on the joined run text before any markers are added, so a
            // paragraph of spaces yields empty rather than spaces.
            if (string.IsNullOrWhiteSpace(sb.ToString()))
            {
                return string.Empty;
            }

            return BuildTranslate2SemanticTokenizedTextFromRuns(semanticRuns, lineNumber);
        }

        /// <summary>
        /// The runs arrive already merged by ExtractTranslate2SemanticRuns, so a link pair opens
        /// once per URL change and wraps every run with that URL, including SUP and SUB tokens.
        /// Example: unlinked runs "H" plain, "2" subscript and "O" plain give "H[[SUB:2]]O". An
        /// empty LinkUrl is treated like null.
        /// </summary>
        private static string BuildTranslate2SemanticTokenizedTextFromRuns(IList<Translate2SemanticSourceRun> semanticRuns, int lineNumber)
        {
            if (semanticRuns == null || semanticRuns.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            string activeLinkUrl = null;
            foreach (var run in semanticRuns)
            {
                var runLinkUrl = string.IsNullOrEmpty(run.LinkUrl) ? null : run.LinkUrl;
                // On a URL change, the open link is closed before the new one opens, so link pairs
                // never nest.
                if (!string.Equals(activeLinkUrl, runLinkUrl, StringComparison.Ordinal))
                {
                    if (activeLinkUrl != null)
                    {
                        sb.Append("[[/LINK]]");
                    }

                    if (runLinkUrl != null)
                    {
                        sb.Append("[[LINK:")
                            .Append(EscapeTranslate2SemanticTokenPayload(runLinkUrl))
                            .Append("]]");
                    }

                    activeLinkUrl = runLinkUrl;
                }

                if (run.Kind == Translate2SemanticKind.Superscript)
                {
                    sb.Append("[[SUP:")
                        .Append(EscapeTranslate2SemanticTokenPayload(run.Text ?? string.Empty))
                        .Append("]]");
                }
                else if (run.Kind == Translate2SemanticKind.Subscript)
                {
                    sb.Append("[[SUB:")
                        .Append(EscapeTranslate2SemanticTokenPayload(run.Text ?? string.Empty))
                        .Append("]]");
                }
                else
                {
                    sb.Append(run.Text);
                }
            }

            // Closes a link that is still open after the last run, so every opening token has a
            // matching close.
            if (activeLinkUrl != null)
            {
                sb.Append("[[/LINK]]");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds merged runs of text that share a semantic kind and a hyperlink URL. Without
        /// preserved break tokens, a single whole-range read is tried first. Otherwise, or when
        /// that read declines, each character is normalized and passed to
        /// AppendTranslate2SemanticRun, which merges it into the previous run where possible.
        /// </summary>
        private static List<Translate2SemanticSourceRun> ExtractTranslate2SemanticRuns(
            Range contentRange,
            bool preserveInlineBreakTokens)
        {
            var runs = new List<Translate2SemanticSourceRun>();
            if (contentRange == null)
            {
                return runs;
            }

            // The spans are offsets relative to contentRange; if any span exists, the fast path
            // declines.
            var hyperlinkSpans = GetTranslate2HyperlinkSpans(contentRange);
            // The fast path is tried only when break tokens are not preserved. When it returns
            // true, the list is final, even if it is empty.
            if (!preserveInlineBreakTokens && TryBuildTranslate2SemanticRunsFastPath(
                    contentRange,
                    hyperlinkSpans,
                    preserveInlineBreakTokens,
                    runs))
            {
                return runs;
            }

            int hyperlinkSpanIndex = 0;
            int rawCount;
            try
            {
                rawCount = contentRange.Characters.Count;
            }
            catch
            {
                // Every false return from the fast path happens before it adds a run, so this
                // returns an empty list.
                return runs;
            }

            for (int i = 1; i <= rawCount; i++)
            {
                Range charRange;
                try
                {
                    charRange = contentRange.Characters[i];
                }
                catch
                {
                    continue;
                }

                if (charRange == null)
                {
                    continue;
                }

                string rawText;
                try
                {
                    rawText = charRange.Text ?? string.Empty;
                }
                catch
                {
                    rawText = string.Empty;
                }

                if (rawText.Length == 0)
                {
                    continue;
                }

                // Normalization runs on each character with the caller's flag. A chunk reduced to
                // nothing is dropped, so the next character can still merge into the current run.
                string text = NormalizeTranslate2Chunk(rawText, preserveInlineBreakTokens);
                if (text.Length == 0)
                {
                    continue;
                }

                string hyperlinkUrl = null;
                int charStart;
                try
                {
                    charStart = Math.Max(0, charRange.Start - contentRange.Start);
                }
                catch
                {
                    charStart = 0;
                }

                // This is the same forward-only span lookup as the selection path, but the URL is
                // taken as stored, without trimming or a blank check.
                while (hyperlinkSpanIndex < hyperlinkSpans.Count &&
                       hyperlinkSpans[hyperlinkSpanIndex].EndOffset <= charStart)
                {
                    hyperlinkSpanIndex++;
                }

                if (hyperlinkSpanIndex < hyperlinkSpans.Count)
                {
                    var span = hyperlinkSpans[hyperlinkSpanIndex];
                    if (charStart >= span.StartOffset && charStart < span.EndOffset)
                    {
                        hyperlinkUrl = span.Url;
                    }
                }

                // The kind defaults to None, which also covers a font read that throws.
                var kind = Translate2SemanticKind.None;

                try
                {
                    var font = charRange.Font;
                    bool isSuperscript = IsWordTrue(font?.Superscript);
                    bool isSubscript = IsWordTrue(font?.Subscript);
                    if (isSuperscript && !isSubscript)
                    {
                        kind = Translate2SemanticKind.Superscript;
                    }
                    else if (isSubscript && !isSuperscript)
                    {
                        kind = Translate2SemanticKind.Subscript;
                    }
                    else if (isSubscript && isSuperscript)
                    {
                        kind = Translate2SemanticKind.Superscript;
                        LogTranslate2("Character had both superscript and subscript flags; favoring superscript.");
                    }
                }
                catch
                {
                }

                AppendTranslate2SemanticRun(runs, text, kind, hyperlinkUrl);
            }

            return runs;
        }

        /// <summary>
        /// Tries to produce the whole range as one run from a single Text read and one Font query.
        /// It returns false, so the caller scans per character, when hyperlinks exist, a read
        /// fails, or superscript or subscript is mixed across the range. It returns true with no
        /// run when the normalized text is empty. Bold and other styles play no part, since
        /// semantic runs track only super/subscript and links.
        /// </summary>
        private static bool TryBuildTranslate2SemanticRunsFastPath(
            Range contentRange,
            IList<Translate2HyperlinkSourceSpan> hyperlinkSpans,
            bool preserveInlineBreakTokens,
            IList<Translate2SemanticSourceRun> runs)
        {
            if (contentRange == null || runs == null)
            {
                return false;
            }

            if (hyperlinkSpans != null && hyperlinkSpans.Count > 0)
            {
                return false;
            }

            string rawText;
            try
            {
                rawText = contentRange.Text ?? string.Empty;
            }
            catch
            {
                return false;
            }

            string text = NormalizeTranslate2Chunk(rawText, preserveInlineBreakTokens);
            if (text.Length == 0)
            {
                return true;
            }

            object superRaw;
            object subRaw;
            try
            {
                var font = contentRange.Font;
                superRaw = font?.Superscript;
                subRaw = font?.Subscript;
            }
            catch
            {
                return false;
            }

            // A mixed value means the property varies within the range, which one run cannot
            // represent.
            bool superscriptMixed = IsWordMixed(superRaw);
            bool subscriptMixed = IsWordMixed(subRaw);
            if (superscriptMixed || subscriptMixed)
            {
                return false;
            }

            bool superscript = IsWordTrue(superRaw);
            bool subscript = IsWordTrue(subRaw);
            var kind = Translate2SemanticKind.None;
            if (superscript && !subscript)
            {
                kind = Translate2SemanticKind.Superscript;
            }
            else if (subscript && !superscript)
            {
                kind = Translate2SemanticKind.Subscript;
            }
            else if (subscript && superscript)
            {
                kind = Translate2SemanticKind.Superscript;
            }

            // LinkUrl is null because the check above guarantees there are no hyperlink spans.
            runs.Add(new Translate2SemanticSourceRun
            {
                Text = text,
                Kind = kind,
                LinkUrl = null
            });
            return true;
        }

        /// <summary>
        /// Extends the last run when its kind and URL match, treating null and empty URLs as equal;
        /// otherwise it adds a new run. For example, unlinked "x" then "y" of kind None become one
        /// run "xy", and a following superscript "2" starts a second run. Empty text is ignored.
        /// </summary>
        private static void AppendTranslate2SemanticRun(
            IList<Translate2SemanticSourceRun> runs,
            string text,
            Translate2SemanticKind kind,
            string hyperlinkUrl)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var last = runs.Count > 0 ? runs[runs.Count - 1] : null;
            if (last != null &&
                last.Kind == kind &&
                string.Equals(last.LinkUrl ?? string.Empty, hyperlinkUrl ?? string.Empty, StringComparison.Ordinal))
            {
                last.Text += text;
                return;
            }

            runs.Add(new Translate2SemanticSourceRun
            {
                Text = text,
                Kind = kind,
                LinkUrl = hyperlinkUrl
            });
        }

        /// <summary>
        /// A null unit yields empty; otherwise the content range resolved by
        /// TryGetTranslate2UnitContentRange is rendered.
        /// </summary>
        private static string BuildTranslate2SourceReferenceHtml(Translate2ParagraphUnit unit)
        {
            if (unit == null)
            {
                return string.Empty;
            }

            return BuildTranslate2SourceReferenceHtmlFromContentRange(TryGetTranslate2UnitContentRange(unit));
        }

        private static string BuildTranslate2SourceReferenceHtml(Range paragraphRange)
        {
            return BuildTranslate2SourceReferenceHtmlFromContentRange(TryGetParagraphContentRange(paragraphRange));
        }

        /// <summary>
        /// Each run's text is HTML-encoded. Only runs with some style get opening tags before and
        /// closing tags after, so unstyled text stays bare. Because equal-style neighbours are
        /// merged upstream, two adjacent bold words yield one tag pair.
        /// </summary>
        private static string BuildTranslate2SourceReferenceHtmlFromContentRange(Range contentRange)
        {
            if (contentRange == null)
            {
                return string.Empty;
            }

            var styledRuns = ExtractTranslate2StyledRuns(contentRange);
            if (styledRuns.Count == 0)
            {
                return string.Empty;
            }

            // The summary is logged before rendering, and only when at least one run exists.
            LogTranslate2SourceRunSummary(contentRange, styledRuns);

            var sb = new StringBuilder();
            foreach (var run in styledRuns)
            {
                if (string.IsNullOrEmpty(run.Text))
                {
                    continue;
                }

                string encodedText = EncodeTranslate2HtmlText(run.Text);
                if (!run.Style.HasAnyStyle)
                {
                    sb.Append(encodedText);
                    continue;
                }

                AppendTranslate2OpenStyleTags(sb, run.Style);
                sb.Append(encodedText);
                AppendTranslate2CloseStyleTags(sb, run.Style);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Collects runs of equally styled text in two passes. The word pass reads style per Word
        /// word and drops to single characters for any word whose formatting varies inside it. If
        /// that pass produced any run, those runs are returned. Otherwise, short ranges are scanned
        /// per character, and ranges over the threshold become one unstyled run.
        /// </summary>
        private static List<Translate2StyledTextRun> ExtractTranslate2StyledRuns(Range contentRange)
        {
            var runs = new List<Translate2StyledTextRun>();
            if (contentRange == null)
            {
                return runs;
            }

            // One counter is passed by ref through every sampling call in both passes, so the
            // logging helper sees a single running count for the whole range.
            int backgroundDebugLogCount = 0;

            // If reading the word count fails, it stays zero and the method goes straight to the
            // character fallback.
            int wordCount = 0;
            try
            {
                wordCount = contentRange.Words.Count;
            }
            catch
            {
            }

            if (wordCount > 0)
            {
                for (int i = 1; i <= wordCount; i++)
                {
                    Range wordRange;
                    try
                    {
                        wordRange = contentRange.Words[i];
                    }
                    catch
                    {
                        continue;
                    }

                    if (wordRange == null)
                    {
                        continue;
                    }

                    string rawText;
                    try
                    {
                        rawText = wordRange.Text ?? string.Empty;
                    }
                    catch
                    {
                        rawText = string.Empty;
                    }

                    string text = NormalizeTranslate2Chunk(rawText, preserveInlineBreakTokens: false);
                    if (text.Length == 0)
                    {
                        continue;
                    }

                    bool hasMixedFlags;
                    try
                    {
                        // A throw here is taken as uniform formatting, so the word is styled as a
                        // whole.
                        hasMixedFlags = HasWordMixedInlineFlags(wordRange);
                    }
                    catch
                    {
                        hasMixedFlags = false;
                    }

                    if (hasMixedFlags)
                    {
                        // Mixed words are split per character into the same list, where
                        // AppendTranslate2StyledRun merges each piece with a neighbouring run of
                        // equal style.
                        AppendTranslate2StyledRunsFromCharacters(runs, wordRange, "char-in-word", ref backgroundDebugLogCount);
                        continue;
                    }

                    var wordStyle = ReadTranslate2StyleStateFromCharRange(wordRange);
                    MaybeLogTranslate2SourceBackgroundSample("word", wordRange, text, wordStyle, ref backgroundDebugLogCount);
                    AppendTranslate2StyledRun(runs, text, wordStyle);
                }

                // The character fallback runs only when the word pass yielded nothing, for example
                // when the count was zero or every word failed to read or normalized to empty.
                if (runs.Count > 0)
                {
                    return runs;
                }
            }

            int rawCount;
            try
            {
                rawCount = contentRange.Characters.Count;
            }
            catch
            {
                return runs;
            }

            // Example: with a word count of zero and 300 characters, the range text is normalized
            // and added as one run with a default style instead of reading 300 fonts, and the
            // downgrade is logged. Text that normalizes to empty adds no run.
            if (rawCount > Translate2CharScanFallbackThreshold)
            {
                string plainFallbackText;
                try
                {
                    plainFallbackText = contentRange.Text ?? string.Empty;
                }
                catch
                {
                    plainFallbackText = string.Empty;
                }

                string normalizedFallbackText = NormalizeTranslate2Chunk(plainFallbackText, preserveInlineBreakTokens: false);
                if (normalizedFallbackText.Length > 0)
                {
                    runs.Add(new Translate2StyledTextRun
                    {
                        Text = normalizedFallbackText,
                        Style = new Translate2HtmlStyleState()
                    });
                }

                LogTranslate2(
                    string.Format(
                        "Pass2 source HTML style scan downgraded to plain text for long mixed paragraph ({0} chars).",
                        rawCount));
                return runs;
            }

            // At or under the threshold, each character's style is read and merged in the same way
            // as in the word pass.
            for (int i = 1; i <= rawCount; i++)
            {
                Range charRange;
                try
                {
                    charRange = contentRange.Characters[i];
                }
                catch
                {
                    continue;
                }

                if (charRange == null)
                {
                    continue;
                }

                string rawText;
                try
                {
                    rawText = charRange.Text ?? string.Empty;
                }
                catch
                {
                    rawText = string.Empty;
                }

                string text = NormalizeTranslate2Chunk(rawText, preserveInlineBreakTokens: false);
                if (text.Length == 0)
                {
                    continue;
                }

                var style = ReadTranslate2StyleStateFromCharRange(charRange);
                MaybeLogTranslate2SourceBackgroundSample("char-fallback", charRange, text, style, ref backgroundDebugLogCount);
                AppendTranslate2StyledRun(runs, text, style);
            }

            return runs;
        }

        /// <summary>
        /// Scans one range per character and appends to an existing list, so merging continues from
        /// the runs added earlier. sourceLabel tags the sample logs and falls back to "char" when
        /// null. If the count cannot be read, nothing is appended.
        /// </summary>
        private static void AppendTranslate2StyledRunsFromCharacters(
            IList<Translate2StyledTextRun> runs,
            Range scanRange,
            string sourceLabel,
            ref int backgroundDebugLogCount)
        {
            if (runs == null || scanRange == null)
            {
                return;
            }

            int rawCount;
            try
            {
                rawCount = scanRange.Characters.Count;
            }
            catch
            {
                return;
            }

            for (int i = 1; i <= rawCount; i++)
            {
                Range charRange;
                try
                {
                    charRange = scanRange.Characters[i];
                }
                catch
                {
                    continue;
                }

                if (charRange == null)
                {
                    continue;
                }

                string rawText;
                try
                {
                    rawText = charRange.Text ?? string.Empty;
                }
                catch
                {
                    rawText = string.Empty;
                }

                string text = NormalizeTranslate2Chunk(rawText, preserveInlineBreakTokens: false);
                if (text.Length == 0)
                {
                    continue;
                }

                var style = ReadTranslate2StyleStateFromCharRange(charRange);
                MaybeLogTranslate2SourceBackgroundSample(
                    sourceLabel ?? "char",
                    charRange,
                    text,
                    style,
                    ref backgroundDebugLogCount);
                AppendTranslate2StyledRun(runs, text, style);
            }
        }

        /// <summary>
        /// Appends the text to the last run when that run's style equals the given one; otherwise
        /// it adds a new run holding style.Clone() rather than the caller's instance. Empty text is
        /// ignored.
        /// </summary>
        private static void AppendTranslate2StyledRun(
            IList<Translate2StyledTextRun> runs,
            string text,
            Translate2HtmlStyleState style)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var last = runs.Count > 0 ? runs[runs.Count - 1] : null;
            if (last != null && last.Style.StyleEquals(style))
            {
                last.Text += text;
                return;
            }

            runs.Add(new Translate2StyledTextRun
            {
                Text = text,
                Style = style.Clone()
            });
        }

        /// <summary>
        /// Reads font properties into a fresh style. All reads sit in one try block, so a throw
        /// midway returns the fields set before it and leaves the rest at their defaults. A null
        /// range returns the default style.
        /// </summary>
        private static Translate2HtmlStyleState ReadTranslate2StyleStateFromCharRange(Range charRange)
        {
            var style = new Translate2HtmlStyleState();
            if (charRange == null)
            {
                return style;
            }

            try
            {
                var font = charRange.Font;
                style.Bold = IsWordTrue(font?.Bold);
                style.Italic = IsWordTrue(font?.Italic);
                style.Underline = IsUnderlineEnabled(font?.Underline);
                style.Strike = IsWordTrue(font?.StrikeThrough);
                style.DoubleStrike = IsWordTrue(font?.DoubleStrikeThrough);

                // The font size is kept only when it converts to a positive number.
                if (TryConvertDouble(font?.Size, out var sizePoints) && sizePoints > 0d)
                {
                    style.FontSizePt = sizePoints;
                }

                if (TryConvertInt32(font?.Color, out var fontColorOle) &&
                    fontColorOle != -16777216 && // wdColorAutomatic
                    fontColorOle != 9999999)     // wdColorMixed
                {
                    style.FontColorRgb = WordColorToRgb(fontColorOle);
                }

                // A highlight becomes the background colour only when its index converts, is
                // neither the no-highlight nor the mixed value, and TryMapWordHighlightToRgb can
                // map it.
                if (TryConvertInt32(charRange.HighlightColorIndex, out var highlightIndex) &&
                    highlightIndex != 0 &&       // wdNoHighlight
                    highlightIndex != 9999999) // mixed
                {
                    if (TryMapWordHighlightToRgb(highlightIndex, out var highlightRgb))
                    {
                        style.BackgroundColorRgb = highlightRgb;
                    }
                }

                // Shading is read only when no highlight colour was set, so a highlight takes
                // precedence over shading.
                if (!style.BackgroundColorRgb.HasValue &&
                    TryReadWordShadingRgb(charRange, out var shadingRgb))
                {
                    style.BackgroundColorRgb = shadingRgb;
                }
            }
            catch
            {
            }

            return style;
        }

        /// <summary>
        /// Decides whether inline formatting varies within a range. It first makes a cheap check
        /// for mixed values on the whole range, then runs a full styled-run scan. Any exception is
        /// logged and reported as varying.
        /// </summary>
        private static bool HasInlineFormattingVariationWord(Range contentRange)
        {
            if (contentRange == null)
            {
                return false;
            }

            try
            {
                if (HasWordMixedInlineFlags(contentRange))
                {
                    return true;
                }

                return HasInlineFormattingVariationByRunScan(contentRange);
            }
            catch (Exception ex)
            {
                LogTranslate2("Pass2 gating failed; treating paragraph as mixed. " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Returns true when any tracked font property, the highlight index, or a texture or colour
        /// of either shading object reports a mixed value across the range. It catches no
        /// exceptions; every caller shown here wraps it in a try block. A null range or font
        /// returns false.
        /// </summary>
        private static bool HasWordMixedInlineFlags(Range range)
        {
            if (range == null)
            {
                return false;
            }

            var font = range.Font;
            if (font == null)
            {
                return false;
            }

            if (IsWordMixed(font.Bold) ||
                IsWordMixed(font.Italic) ||
                IsWordMixed(font.Underline) ||
                IsWordMixed(font.StrikeThrough) ||
                IsWordMixed(font.DoubleStrikeThrough) ||
                IsWordMixed(font.Size) ||
                IsWordMixed(font.Color) ||
                IsWordMixed(range.HighlightColorIndex))
            {
                return true;
            }

            // Font-level and range-level shading are checked separately; a null shading object
            // passes null for all three of its properties.
            var fontShading = font.Shading;
            if (IsWordMixed(fontShading?.Texture) ||
                IsWordMixed(fontShading?.ForegroundPatternColor) ||
                IsWordMixed(fontShading?.BackgroundPatternColor))
            {
                return true;
            }

            var rangeShading = range.Shading;
            if (IsWordMixed(rangeShading?.Texture) ||
                IsWordMixed(rangeShading?.ForegroundPatternColor) ||
                IsWordMixed(rangeShading?.BackgroundPatternColor))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Compares each non-empty run's style with the first one's and returns true at the first
        /// difference; a missing style counts as the default style. Example: plain "The ", bold
        /// "key" and plain " word" return true at the second run, while a single run returns false.
        /// </summary>
        private static bool HasInlineFormattingVariationByRunScan(Range contentRange)
        {
            var runs = ExtractTranslate2StyledRuns(contentRange);
            if (runs == null || runs.Count == 0)
            {
                return false;
            }

            Translate2HtmlStyleState baselineStyle = null;
            foreach (var run in runs)
            {
                if (run == null || string.IsNullOrEmpty(run.Text))
                {
                    continue;
                }

                var style = run.Style ?? new Translate2HtmlStyleState();
                if (baselineStyle == null)
                {
                    baselineStyle = style.Clone();
                    continue;
                }

                if (!baselineStyle.StyleEquals(style))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
