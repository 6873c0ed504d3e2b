/*
 * Applies formatting ops, produced for text inserted into one Excel cell, back onto that cell.
 * Superscript and subscript ops are turned from offsets within the inserted text into character
 * ranges of the cell's current text and set through the range font. Hyperlink ops are handled in a
 * second pass after that. A link is written only when exactly one link spans the whole cell text;
 * otherwise the links are logged and dropped. A failing op is logged and the remaining ops still
 * run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace RentaZa
{
    public partial class Ribbon1
    {
        private void Translate2ApplyInlineSelectionSemanticOps(Excel.Range cell, List<Translate2SemanticOp> ops, int insertionStart, string insertedVisibleText)
        {
            if (cell == null || ops == null || ops.Count == 0)
            {
                return;
            }

            // The cell text and the inserted text go through the same line-break normalization, so
            // the offsets and length checks below compare like with like.
            string cellText = NormalizeExcelLineBreaks(Convert.ToString(cell.Value2) ?? string.Empty);
            var visibleNorm = NormalizeExcelLineBreaks(insertedVisibleText ?? string.Empty);
            // A negative insertion start is clamped to 0, so op offsets are counted from the
            // cell's first character.
            var insertStart = Math.Max(0, insertionStart);

            for (var i = 0; i < ops.Count; i++)
            {
                var op = ops[i];
                if (op == null || op.Length <= 0)
                {
                    continue;
                }

                if (op.Kind == Translate2SemanticOpKind.Hyperlink)
                {
                    continue;
                }

                // Op offsets are relative to the inserted text. For example, insertStart 4 and
                // StartIndex 2 give absStart 6.
                var absStart = insertStart + op.StartIndex;
                if (absStart < 0 || absStart >= cellText.Length)
                {
                    continue;
                }

                // Ranges running past the end are trimmed. For example, a cell length of 10,
                // absStart 8 and Length 5 give a length of 2.
                var length = Math.Min(op.Length, cellText.Length - absStart);
                if (length <= 0)
                {
                    continue;
                }

                try
                {
                    // Characters is 1-based, so absStart 6 selects Characters[7, length].
                    var font = cell.Characters[absStart + 1, length].Font;
                    if (font == null)
                    {
                        continue;
                    }

                    if (op.Kind == Translate2SemanticOpKind.Superscript)
                    {
                        // The opposite flag is cleared first so the range ends with only the
                        // requested position set.
                        font.Subscript = false;
                        font.Superscript = true;
                    }
                    else if (op.Kind == Translate2SemanticOpKind.Subscript)
                    {
                        font.Superscript = false;
                        font.Subscript = true;
                    }
                }
                catch (Exception ex)
                {
                    Translate2Log("InlineSel", "semantic-format-failed cell=" + Translate2DescribeCell(cell) + " msg=" + ex.Message);
                }
            }

            // Zero-length and null link ops are left out, matching the skip rule of the first
            // pass.
            var links = ops.Where(o => o != null && o.Kind == Translate2SemanticOpKind.Hyperlink && o.Length > 0).ToList();
            if (links.Count == 0)
            {
                return;
            }

            // Hyperlinks are applied only when one link covers the full inserted text.
            if (links.Count == 1 && cellText.Length == visibleNorm.Length && insertStart == 0 && links[0].StartIndex == 0 && links[0].Length == visibleNorm.Length)
            {
                var targetUrl = (links[0].Url ?? string.Empty).Trim();
                if (targetUrl.Length == 0)
                {
                    return;
                }

                try
                {
                    var existing = cell.Hyperlinks;
                    if (existing != null && existing.Count > 0)
                    {
                        // Existing links are removed so the cell ends with only the new one. A
                        // failure here is ignored, and adding the link is still tried.
                        existing.Delete();
                    }
                }
                catch
                {
                }

                try
                {
                    var address = targetUrl;
                    var subAddress = string.Empty;
                    // Examples: "#Sheet2!A1" gives an empty address and the subaddress
                    // "Sheet2!A1", and "doc.htm#part" splits into "doc.htm" and "part".
                    if (targetUrl.StartsWith("#", StringComparison.Ordinal))
                    {
                        address = string.Empty;
                        subAddress = targetUrl.Substring(1);
                    }
                    else
                    {
                        var split = targetUrl.IndexOf('#');
                        if (split >= 0)
                        {
                            address = targetUrl.Substring(0, split);
                            subAddress = targetUrl.Substring(split + 1);
                        }
                    }

                    // A blank subaddress is passed as Type.Missing so it is omitted. The screen
                    // tip is also omitted, and the cell text becomes the display text.
                    cell.Hyperlinks.Add(
                        cell,
                        string.IsNullOrWhiteSpace(address) ? string.Empty : address,
                        string.IsNullOrWhiteSpace(subAddress) ? Type.Missing : subAddress,
                        Type.Missing,
                        cellText);
                }
                catch (Exception ex)
                {
                    Translate2Log("InlineSel", "hyperlink-apply-failed cell=" + Translate2DescribeCell(cell) + " msg=" + ex.Message);
                }

                return;
            }

            // Reached when there are several links or when a link covers only part of the cell, so
            // no hyperlink is written.
            Translate2Log("InlineSel", "hyperlink-downgrade partial-or-multi-hyperlink-skip " + Translate2DescribeCell(cell));
        }
    }
}
