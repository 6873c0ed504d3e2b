/*
 * Turns an inline-edit text selection in an Excel cell into a tagged string that marks superscript
 * and subscript runs and, for a whole-cell selection, wraps the result in the cell's hyperlink.
 * The first method finds where the selection sits inside the cell from the placeholder's offset.
 * It checks that the cell value at that offset equals the selected text, and otherwise falls back
 * to the plain selected text. The second method reads each character's font through the cell's
 * Characters collection, groups neighbouring characters of equal kind into runs, and emits tagged
 * chunks.
 */
using System;
using System.Text;

namespace RentaZa
{
    public partial class Ribbon1
    {
        private string Translate2BuildInlineSelectionSemanticTokenTextBestEffort(Microsoft.Office.Interop.Excel.Range cell, InlineEditSelection editSelection)
        {
            // With a null cell but a selection present, the raw selected text is returned; with no
            // selection, an empty string.
            if (cell == null || editSelection == null) return editSelection == null ? String.Empty : (editSelection.SelectedText ?? String.Empty);

            try
            {
                string fullCellText = NormalizeExcelLineBreaks(Convert.ToString(cell.Value2) ?? String.Empty);
                string selectedText = NormalizeExcelLineBreaks(editSelection.SelectedText ?? String.Empty);
                string placeholder = editSelection.Placeholder ?? String.Empty;
                string textWithPlaceholder = NormalizeExcelLineBreaks(editSelection.TextWithPlaceholder ?? String.Empty);
                // The placeholder stands in for the selection, so its index in the
                // placeholder-bearing text is taken as the selection's start in the full cell
                // text; for example "H[P]O" with placeholder "[P]" gives start 1.
                int selectionStart = placeholder.Length == 0 ? -1 : textWithPlaceholder.IndexOf(placeholder, StringComparison.Ordinal);
                if (selectionStart < 0 || selectedText.Length == 0) return editSelection.SelectedText ?? String.Empty;
                // Keeps Substring from throwing when the derived offset plus the selection length
                // runs past the cell text.
                if (selectionStart + selectedText.Length > fullCellText.Length)
                {
                    Translate2Log("InlineSel", "semantic-source-fallback reason=length-mismatch cell=" + Translate2DescribeCell(cell));
                    return editSelection.SelectedText ?? String.Empty;
                }

                string sourceText = fullCellText.Substring(selectionStart, selectedText.Length);
                // Ordinal equality confirms that the offset really points at the selection, so
                // fonts are not read from the wrong characters.
                if (!String.Equals(sourceText, selectedText, StringComparison.Ordinal))
                {
                    Translate2Log("InlineSel", "semantic-source-fallback reason=text-mismatch cell=" + Translate2DescribeCell(cell));
                    return editSelection.SelectedText ?? String.Empty;
                }

                return Translate2BuildSemanticTokenTextForCellSlice(cell, fullCellText, selectionStart, selectedText.Length);
            }
            catch
            {
                // Any failure, including from Excel calls, degrades to the unformatted selection.
                return editSelection.SelectedText ?? String.Empty;
            }
        }

        private static string Translate2BuildSemanticTokenTextForCellSlice(Microsoft.Office.Interop.Excel.Range cell, string fullCellText, int startIndex, int length)
        {
            if (cell == null || String.IsNullOrEmpty(fullCellText) || length <= 0 || startIndex < 0 || startIndex >= fullCellText.Length) return String.Empty;
            // Clamps the run to the end of the text; for example start 3 and length 10 on a
            // 5-character text give length 2.
            if (startIndex + length > fullCellText.Length) length = Math.Min(length, fullCellText.Length - startIndex);
            if (length <= 0) return String.Empty;

            string slice = fullCellText.Substring(startIndex, length);
            Translate2SemanticCharType[] kinds = new Translate2SemanticCharType[length];
            for (int i = 0; i < length; i++) kinds[i] = Translate2SemanticCharType.None;

            for (int i = 0; i < length; i++)
            {
                // A failure while reading one character's font leaves that character as None, and
                // the loop moves on to the next.
                try
                {
                    // Characters takes a 1-based position, hence the +1 on the 0-based index.
                    Microsoft.Office.Interop.Excel.Characters characters = cell.Characters[startIndex + i + 1, 1];
                    Microsoft.Office.Interop.Excel.Font font = (characters != null) ? characters.Font : null;
                    var isSuperscript = Translate2GetBoolVariant(font != null ? font.Superscript : null);
                    var isSubscript = Translate2GetBoolVariant(font != null ? font.Subscript : null);
                    // Superscript takes precedence when both flags read true.
                    if (isSuperscript) kinds[i] = Translate2SemanticCharType.Superscript;
                    else if (isSubscript) kinds[i] = Translate2SemanticCharType.Subscript;
                }
                catch
                {
                }
            }

            StringBuilder sb = new StringBuilder(slice.Length + 16);
            int j = 0;
            // Each pass extends j while the kind stays the same, so kinds None, Super, Super, None
            // over "x23y" produce "x", then the superscript prefix, "23" and "]]", then "y".
            while (j < slice.Length)
            {
                Translate2SemanticCharType kind = kinds[j];
                int start = j;
                j++;
                while (j < slice.Length && kinds[j] == kind) j++;
                string chunk = slice.Substring(start, j - start);
                if (kind == Translate2SemanticCharType.Superscript)
                {
                    sb.Append(Translate2SemanticSupPrefix).Append(chunk).Append("]]");
                }
                else if (kind == Translate2SemanticCharType.Subscript)
                {
                    sb.Append(Translate2SemanticSubPrefix).Append(chunk).Append("]]");
                }
                else
                {
                    sb.Append(chunk);
                }
            }

            string result = sb.ToString();
            string hyperlinkUrl = null;
            string hyperlinkDowngradeReason = null;
            // Only a whole-cell selection gets the link wrapper, with the URL placed between the
            // link prefix and "]]", ahead of the tagged text.
            if (startIndex == 0 && length == fullCellText.Length && Translate2TryGetWholeCellHyperlinkUrl(cell, out hyperlinkUrl, out hyperlinkDowngradeReason))
            {
                result = Translate2SemanticLinkPrefix + hyperlinkUrl + "]]" + result + Translate2SemanticLinkSuffix;
            }
            else if (startIndex != 0 || length != fullCellText.Length)
            {
                // A partial selection never carries the cell's hyperlink; its presence is only
                // logged.
                try
                {
                    if (cell != null && cell.Hyperlinks != null && cell.Hyperlinks.Count > 0)
                        Translate2Log("InlineSel", "hyperlink-downgrade partial-selection " + Translate2DescribeCell(cell));
                }
                catch
                {
                }
            }
            else if (!String.IsNullOrWhiteSpace(hyperlinkDowngradeReason))
            {
                // A whole-cell selection whose hyperlink lookup failed logs the reason it
                // returned.
                Translate2Log("InlineSel", "hyperlink-downgrade " + Translate2DescribeCell(cell) + " " + hyperlinkDowngradeReason);
            }
            return result;
        }
    }
}
