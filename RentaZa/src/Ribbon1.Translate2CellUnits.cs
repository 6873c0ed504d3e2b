/*
 * Turns Excel cells that hold literal text into numbered Translate2CellUnit records for
 * translation. Translate2CollectRangeCells walks a range's Value2 array, skips entries that are
 * not strings, and passes each remaining cell to Translate2TryBuildCellUnit. That method rejects
 * formula cells and empty or non-string values, then wraps superscript runs, subscript runs and a
 * single whole-cell hyperlink in semantic tokens before encoding breaks. The line number is
 * threaded through the calls: each accepted cell takes the current number, and the caller gets
 * back the next free one. Most interop reads sit in try/catch, so a failing property skips the
 * cell, leaves text plain or flags mixed formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Adds one unit per text cell and returns the next free line number. For example,
        /// lineNumber 5 and three cells of which two hold strings gives units numbered 5 and 6 and
        /// returns 7.
        /// </summary>
        private int Translate2CollectRangeCells(
            Microsoft.Office.Interop.Excel.Range range,
            List<Translate2CellUnit> units,
            int lineNumber)
        {
            if (range == null)
            {
                return lineNumber;
            }

            object[,] valueArray = null;
            try
            {
                // A multi-cell range returns a 1-based object[,] from Value2, while a single cell
                // returns a scalar. For a single cell the cast yields null, and control takes the
                // single-cell path below.
                valueArray = range.Value2 as object[,];
            }
            catch
            {
                valueArray = null;
            }

            if (valueArray == null)
            {
                Translate2CellUnit singleUnit;
                if (Translate2TryBuildCellUnit(range, lineNumber, out singleUnit))
                {
                    units.Add(singleUnit);
                    lineNumber++;
                }

                return lineNumber;
            }

            int rowCount = valueArray.GetLength(0);
            int columnCount = valueArray.GetLength(1);

            // The bounds are 1-based to match both the Value2 array and the Range.Cells indexer,
            // which counts from the range's top-left cell.
            for (int rowIndex = 1; rowIndex <= rowCount; rowIndex++)
            {
                for (int columnIndex = 1; columnIndex <= columnCount; columnIndex++)
                {
                    // This filter uses the array already read in one call, so numbers, blanks and
                    // errors cost no per-cell COM call. Translate2TryBuildCellUnit still checks
                    // the string again on the cell itself.
                    if (!(valueArray[rowIndex, columnIndex] is string))
                    {
                        continue;
                    }

                    Microsoft.Office.Interop.Excel.Range cell = null;
                    try
                    {
                        cell = range.Cells[rowIndex, columnIndex] as Microsoft.Office.Interop.Excel.Range;
                    }
                    catch
                    {
                        cell = null;
                    }

                    Translate2CellUnit unit;
                    if (cell != null && Translate2TryBuildCellUnit(cell, lineNumber, out unit))
                    {
                        units.Add(unit);
                        lineNumber++;
                    }
                }
            }

            return lineNumber;
        }

        /// <summary>
        /// On success the unit takes lineNumber. On false, unit is null and the caller must not
        /// advance the number.
        /// </summary>
        private bool Translate2TryBuildCellUnit(
            Microsoft.Office.Interop.Excel.Range cell,
            int lineNumber,
            out Translate2CellUnit unit)
        {
            unit = null;
            if (cell == null)
            {
                return false;
            }

            try
            {
                // Formula cells are left out so that text Excel computes is never sent for
                // translation.
                if (Translate2CellHasFormula(cell))
                {
                    return false;
                }
            }
            catch
            {
                // Ignore inspection failures and continue with raw text.
            }

            string rawText;
            if (!Translate2TryGetRawCellText(cell, out rawText))
            {
                return false;
            }

            // Tokens come first and break encoding second, so the encoding runs over the sup, sub
            // and link markers as well as the text.
            string encodedSource = Translate2EncodeBreakTokens(
                Translate2BuildSemanticTokenText(cell, rawText));

            // SourceVisibleText keeps the untokenized string the cell shows. The tokenized form
            // travels separately in SourceTextWithSemanticTokens.
            unit = new Translate2CellUnit
            {
                LineNumber = lineNumber,
                Cell = cell,
                DebugTarget = Translate2DescribeCell(cell),
                SourceVisibleText = rawText,
                SourceTextWithSemanticTokens = encodedSource,
                HasInlineFormattingVariation =
                    Translate2HasInlineFormattingVariation(cell)
            };

            return true;
        }

        /// <summary>
        /// Only a non-empty string Value2 counts as text. Numbers, dates, booleans, blanks and
        /// errors return false, with rawText left empty.
        /// </summary>
        private static bool Translate2TryGetRawCellText(
            Microsoft.Office.Interop.Excel.Range cell,
            out string rawText)
        {
            rawText = string.Empty;
            if (cell == null)
            {
                return false;
            }

            try
            {
                object cellValue = cell.Value2;
                if (!(cellValue is string))
                {
                    return false;
                }

                rawText = cellValue as string ?? string.Empty;
                return rawText.Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when there is no application, when the selection is not a range (for
        /// example a chart or shape), or when the COM call throws.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range Translate2TryGetSelectionRange(
            Microsoft.Office.Interop.Excel.Application application)
        {
            try
            {
                return application?.Selection as Microsoft.Office.Interop.Excel.Range;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when the active sheet is not a Worksheet, such as a chart sheet, or when
        /// the call fails.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Worksheet Translate2TryGetActiveWorksheet(
            Microsoft.Office.Interop.Excel.Application application)
        {
            try
            {
                return application?.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null when there is no application or when reading ActiveCell throws.
        /// </summary>
        private static Microsoft.Office.Interop.Excel.Range Translate2TryGetActiveCell(
            Microsoft.Office.Interop.Excel.Application application)
        {
            try
            {
                return application?.ActiveCell;
            }
            catch
            {
                return null;
            }
        }

        private static bool Translate2CellHasFormula(Microsoft.Office.Interop.Excel.Range cell)
        {
            try
            {
                // Convert.ToBoolean turns a null variant into false, and any other conversion
                // failure also gives false.
                return Convert.ToBoolean(cell.HasFormula, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the font of each character through 1-based Characters[index, 1] and groups
        /// consecutive characters of the same kind into runs. For example, "H2O" with a subscript 2
        /// becomes "H", then the sub prefix, "2" and "]]", then "O".
        /// </summary>
        private static string Translate2BuildSemanticTokenText(
            Microsoft.Office.Interop.Excel.Range cell,
            string rawText)
        {
            if (string.IsNullOrEmpty(rawText))
            {
                return string.Empty;
            }

            // Every position starts as None, so a character whose font read fails stays plain
            // text.
            Translate2SemanticCharType[] charTypes =
                new Translate2SemanticCharType[rawText.Length];
            for (int i = 0; i < rawText.Length; i++)
            {
                charTypes[i] = Translate2SemanticCharType.None;
            }

            // Each character costs separate COM reads, so the time grows with the length of the
            // text.
            for (int index = 1; index <= rawText.Length; index++)
            {
                try
                {
                    Microsoft.Office.Interop.Excel.Characters characters =
                        cell.Characters[index, 1];
                    Microsoft.Office.Interop.Excel.Font font =
                        characters == null ? null : characters.Font;

                    var isSuperscript = Translate2GetBoolVariant(font == null ? null : font.Superscript);
                    var isSubscript = Translate2GetBoolVariant(font == null ? null : font.Subscript);

                    // When a font reports both superscript and subscript, superscript wins.
                    if (isSuperscript)
                    {
                        charTypes[index - 1] = Translate2SemanticCharType.Superscript;
                    }
                    else if (isSubscript)
                    {
                        charTypes[index - 1] = Translate2SemanticCharType.Subscript;
                    }
                }
                catch
                {
                    // Ignore per-character failures and keep plain text.
                }
            }

            StringBuilder builder =
                new StringBuilder(rawText.Length + 16);
            int runStart = 0;
            // Each run is emitted once. Adjacent superscript characters therefore share one prefix
            // and one "]]" closer, not one pair each.
            while (runStart < rawText.Length)
            {
                Translate2SemanticCharType runType = charTypes[runStart];
                int runEnd = runStart + 1;
                while (runEnd < rawText.Length && charTypes[runEnd] == runType)
                {
                    runEnd++;
                }

                string runText = rawText.Substring(runStart, runEnd - runStart);
                switch (runType)
                {
                    case Translate2SemanticCharType.Superscript:
                        builder.Append(Translate2SemanticSupPrefix).Append(runText).Append("]]");
                        break;
                    case Translate2SemanticCharType.Subscript:
                        builder.Append(Translate2SemanticSubPrefix).Append(runText).Append("]]");
                        break;
                    default:
                        builder.Append(runText);
                        break;
                }

                runStart = runEnd;
            }

            string decoratedText = builder.ToString();
            string hyperlinkUrl;
            string downgradeReason;
            // The link wraps the text that already carries its sup and sub tokens, in the form
            // link prefix, url, "]]", text, link suffix.
            if (Translate2TryGetWholeCellHyperlinkUrl(cell, out hyperlinkUrl, out downgradeReason))
            {
                decoratedText = Translate2SemanticLinkPrefix + hyperlinkUrl + "]]" +
                                decoratedText + Translate2SemanticLinkSuffix;
            }
            else if (!string.IsNullOrWhiteSpace(downgradeReason))
            {
                // A link that cannot be carried as one whole-cell link is not tokenized. It is
                // only logged, so the link is lost from the translated text.
                Translate2Log("Pass1",
                    "hyperlink-downgrade " + Translate2DescribeCell(cell) + " " + downgradeReason);
            }

            return decoratedText;
        }

        /// <summary>
        /// True when the cell carries exactly one hyperlink (Excel anchors a hyperlink to whole
        /// cells). The url is Address plus "#" and SubAddress, or "#" and SubAddress alone, the
        /// form Pass 3 splits again when it restores the link. Otherwise false, with the reason
        /// for the log in downgradeReason, which stays null when the cell has no link.
        /// </summary>
        private static bool Translate2TryGetWholeCellHyperlinkUrl(
            Microsoft.Office.Interop.Excel.Range cell,
            out string url,
            out string downgradeReason)
        {
            url = null;
            downgradeReason = null;
            try
            {
                Microsoft.Office.Interop.Excel.Hyperlinks hyperlinks = cell == null ? null : cell.Hyperlinks;
                int count = hyperlinks == null ? 0 : hyperlinks.Count;
                if (count != 1)
                {
                    // A cell with no hyperlink leaves downgradeReason null, so the caller logs
                    // nothing. Only counts above one are reported.
                    downgradeReason = count > 1 ? "hyperlinks=" + count.ToString(CultureInfo.InvariantCulture) : null;
                    return false;
                }

                // The Hyperlinks collection is indexed from 1.
                Microsoft.Office.Interop.Excel.Hyperlink hyperlink = hyperlinks[1];
                string address = hyperlink.Address ?? string.Empty;
                string subAddress = hyperlink.SubAddress ?? string.Empty;
                // For example, Address "a.html" with SubAddress "Top" gives "a.html#Top". An empty
                // Address with SubAddress "Top" gives "#Top".
                string target = subAddress.Length == 0 ? address : address + "#" + subAddress;
                if (target.Length == 0)
                {
                    downgradeReason = "hyperlink-without-target";
                    return false;
                }

                url = target;
                return true;
            }
            catch (Exception ex)
            {
                // The exception message goes into the reason, so the caller's log shows why the
                // link was dropped.
                downgradeReason = "hyperlink-read-failed " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns true when any character-level styling differs within the cell. A missing font
        /// and any read failure are also treated as variation.
        /// </summary>
        private static bool Translate2HasInlineFormattingVariation(
            Microsoft.Office.Interop.Excel.Range cell)
        {
            if (cell == null)
            {
                return false;
            }

            try
            {
                Microsoft.Office.Interop.Excel.Font font = cell.Font;
                if (font == null)
                {
                    return true;
                }

                // When styling differs across the characters of a cell, these properties come back
                // as null or xlMixed. Any one of the five attributes is enough to flag the cell.
                // Underline is mixed only when null: its single style has xlMixed's value, 2.
                return Translate2IsXlMixed(font.Bold) ||
                       Translate2IsXlMixed(font.Italic) ||
                       font.Underline == null || font.Underline is DBNull ||
                       Translate2IsXlMixed(font.Color) ||
                       Translate2IsXlMixed(font.Size);
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Null, DBNull and values that cannot be converted all count as mixed. Any other value is
        /// mixed only when it equals xlMixed.
        /// </summary>
        private static bool Translate2IsXlMixed(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return true;
            }

            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture) == (int)Microsoft.Office.Interop.Excel.XlConstants.xlMixed;
            }
            catch
            {
                return true;
            }
        }
    }
}
