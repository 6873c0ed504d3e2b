/*
 * Groups translation units into batches of numbered lines, parses such a block back into a map
 * from line number to text, and renders a worksheet cell's text as HTML runs that carry
 * per-character formatting. Batching and parsing share the "[Line-N]: text" layout: the builder
 * writes it and the parser reads it back, keyed by N. Source HTML reads each character's font
 * through Excel interop and merges neighbouring characters with equal style into runs before
 * writing them out. Units without a cell take the object-text path instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Each batch holds at most batchSize lines, so 60 units with batchSize 25 give batches of
        /// 25, 25 and 10. Null or empty input yields an empty list.
        /// </summary>
        private static List<Translate2LineBatch> Translate2BuildPass1Batches(List<Translate2CellUnit> units, int batchSize)
        {
            List<Translate2LineBatch> batches = new List<Translate2LineBatch>();
            if (units == null || units.Count == 0)
            {
                return batches;
            }

            // A zero or negative size falls back to 25.
            if (batchSize < 1)
            {
                batchSize = 25;
            }

            Translate2LineBatch current = new Translate2LineBatch();
            for (int i = 0; i < units.Count; i++)
            {
                // A full batch is closed only when another unit arrives, so the last batch,
                // partial or full, is flushed after the loop.
                if (current.LineNumbers.Count >= batchSize)
                {
                    // Drops the trailing line break so the block ends on the last line's text.
                    current.LineBlock = current.LineBlockBuilder.ToString().TrimEnd('\r', '\n');
                    batches.Add(current);
                    current = new Translate2LineBatch();
                }

                Translate2CellUnit unit = units[i];
                current.LineNumbers.Add(unit.LineNumber);
                // Writes a line such as "[Line-7]: text" followed by CRLF; the invariant culture
                // keeps the number in plain digits, and null source text leaves nothing after the
                // marker.
                current.LineBlockBuilder.Append("[Line-").Append(unit.LineNumber.ToString(CultureInfo.InvariantCulture)).Append("]: ")
                    .Append(unit.SourceTextWithSemanticTokens ?? string.Empty).Append("\r\n");
            }

            if (current.LineNumbers.Count > 0)
            {
                current.LineBlock = current.LineBlockBuilder.ToString().TrimEnd('\r', '\n');
                batches.Add(current);
            }

            return batches;
        }

        private static Dictionary<int, string> Translate2ParseBracketedLineBlock(string lineBlock)
        {
            Dictionary<int, string> result = new Dictionary<int, string>();
            if (string.IsNullOrWhiteSpace(lineBlock))
            {
                return result;
            }

            // Matches the marker layout written by the batch builder, ignoring case, allowing
            // spaces around the brackets and colon, and dropping at most one space after the
            // colon; lines without a marker are skipped.
            Regex regex = new Regex(@"^\s*\[Line-(?<num>\d+)\]\s*:\s?(?<text>.*)$", RegexOptions.IgnoreCase);
            // Accepts both CRLF and bare LF line endings.
            string[] lines = lineBlock.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i] ?? string.Empty;
                Match match = regex.Match(line);
                if (!match.Success)
                {
                    continue;
                }

                int number;
                // A repeated line number keeps its last text, and a number too large for int fails
                // to parse and is skipped.
                if (int.TryParse(match.Groups["num"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                {
                    result[number] = match.Groups["text"].Value ?? string.Empty;
                }
            }

            return result;
        }

        /// <summary>
        /// Returns empty for a null unit or for a cell whose visible text is empty.
        /// </summary>
        private string Translate2BuildSourceReferenceHtml(Translate2CellUnit unit)
        {
            if (unit == null)
            {
                return string.Empty;
            }

            if (unit.Cell == null)
            {
                return Translate2BuildSourceReferenceHtmlForObjectText(unit.ObjectTextRange, unit.SourceVisibleText);
            }

            string cellText = unit.SourceVisibleText ?? string.Empty;
            if (cellText.Length == 0)
            {
                return string.Empty;
            }

            List<Translate2SourceRun> runs = new List<Translate2SourceRun>();
            string cellBackgroundHex = Translate2TryReadCellBackgroundHex(unit.Cell);

            // Excel character positions start at 1, hence i runs from 1 while the string is read
            // at i - 1; this makes one interop call per character.
            for (int i = 1; i <= cellText.Length; i++)
            {
                Translate2CharacterStyle style = Translate2ReadCharacterStyle(unit.Cell, i, cellBackgroundHex);
                string character = cellText[i - 1].ToString();

                if (runs.Count == 0)
                {
                    runs.Add(new Translate2SourceRun { Style = style, Text = character });
                    continue;
                }

                Translate2SourceRun previous = runs[runs.Count - 1];
                // For example, bold "ab" followed by plain "c" produces two runs, "ab" and "c".
                if (Translate2CharacterStyleEquals(previous.Style, style))
                {
                    previous.Text = (previous.Text ?? string.Empty) + character;
                }
                else
                {
                    runs.Add(new Translate2SourceRun { Style = style, Text = character });
                }
            }

            StringBuilder sb = new StringBuilder(cellText.Length * 2);
            for (int i = 0; i < runs.Count; i++)
            {
                Translate2AppendRunAsStrictHtml(sb, runs[i]);
            }

            string sourceReferenceHtml = sb.ToString();
            Translate2LogVerbose("Pass2.SourceHtml", "line=" + unit.LineNumber.ToString(CultureInfo.InvariantCulture) +
                ", target=" + Translate2DescribeUnitTarget(unit) +
                ", runCount=" + runs.Count.ToString(CultureInfo.InvariantCulture) +
                ", sourceReferenceHtml=" + Translate2TruncateForPayload(sourceReferenceHtml));

            return sourceReferenceHtml;
        }

        /// <summary>
        /// Any exception while reading the font is swallowed, so fields not yet set keep their
        /// defaults and the cell background is still applied.
        /// </summary>
        private static Translate2CharacterStyle Translate2ReadCharacterStyle(Microsoft.Office.Interop.Excel.Range cell, int oneBasedCharIndex, string cellBackgroundHex)
        {
            Translate2CharacterStyle style = new Translate2CharacterStyle();
            try
            {
                Microsoft.Office.Interop.Excel.Characters ch = cell.Characters[oneBasedCharIndex, 1];
                Microsoft.Office.Interop.Excel.Font font = (ch != null) ? ch.Font : null;
                if (font != null)
                {
                    style.Bold = Translate2GetBoolVariant(font.Bold);
                    style.Italic = Translate2GetBoolVariant(font.Italic);
                    style.Underline = Translate2IsUnderlined(font.Underline);
                    style.Strike = Translate2GetBoolVariant(font.Strikethrough);
                    style.DoubleStrike = false; // Excel Font model does not expose a direct doublestrike property.
                    style.FontColorHex = Translate2TryFormatOleColorHex(font.Color);
                    style.FontSizePt = Translate2TryGetDouble(font.Size);
                }
            }
            catch
            {
            }

            // The background comes from the cell-level value read once by the caller, so every
            // character of a cell gets the same background.
            if (!string.IsNullOrWhiteSpace(cellBackgroundHex))
            {
                style.BackgroundColorHex = cellBackgroundHex;
            }

            return style;
        }
    }
}
