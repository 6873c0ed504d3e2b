/*
 * Turns Excel cell backgrounds and styled text runs into small HTML fragments.
 * Translate2TryReadCellBackgroundHex reads a cell's interior colour through COM and hands it to
 * Translate2TryFormatOleColorHex. Translate2AppendRunAsStrictHtml wraps one run's escaped text in
 * formatting tags and an optional span. Translate2BuildStrictSpanStyle supplies that span's CSS.
 */
using System;
using System.Globalization;
using System.Text;

namespace RentaZa
{
    public partial class Ribbon1
    {
        /// <summary>
        /// Returns null for a null cell, a null Interior, a ColorIndex of -4142, or any exception.
        /// Otherwise it returns whatever the formatter gives for Interior.Color.
        /// </summary>
        private static string Translate2TryReadCellBackgroundHex(Microsoft.Office.Interop.Excel.Range cell)
        {
            if (cell == null)
            {
                return null;
            }

            try
            {
                Microsoft.Office.Interop.Excel.Interior interior = cell.Interior;
                if (interior == null)
                {
                    return null;
                }

                try
                {
                    object colorIndexObj = interior.ColorIndex;
                    if (colorIndexObj != null &&
                        !object.ReferenceEquals(colorIndexObj, DBNull.Value))
                    {
                        int colorIndex = Convert.ToInt32(colorIndexObj, CultureInfo.InvariantCulture);
                        // A ColorIndex of -4142 returns null before Interior.Color is read.
                        if (colorIndex == -4142)
                        {
                            return null;
                        }
                    }
                }
                catch
                {
                    // Continue with direct color probe if ColorIndex is unavailable.
                }

                object colorObj = interior.Color;
                return Translate2TryFormatOleColorHex(colorObj);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Tags open in the order b, i, u, s, ds and close in reverse, so nesting stays balanced.
        /// For example, bold italic "hi" becomes &lt;b&gt;&lt;i&gt;hi&lt;/i&gt;&lt;/b&gt;. A null
        /// Text becomes empty, and a null Style becomes a new default style.
        /// </summary>
        private static void Translate2AppendRunAsStrictHtml(StringBuilder html, Translate2SourceRun run)
        {
            if (html == null || run == null)
            {
                return;
            }

            string text = run.Text ?? string.Empty;
            Translate2CharacterStyle style = run.Style ?? new Translate2CharacterStyle();

            if (style.Bold)
            {
                html.Append("<b>");
            }

            if (style.Italic)
            {
                html.Append("<i>");
            }

            if (style.Underline)
            {
                html.Append("<u>");
            }

            if (style.Strike)
            {
                html.Append("<s>");
            }

            if (style.DoubleStrike)
            {
                html.Append("<ds>");
            }

            string spanStyle = Translate2BuildStrictSpanStyle(style);
            if (spanStyle.Length > 0)
            {
                html.Append("<span style=\"").Append(spanStyle).Append("\">");
            }

            html.Append(Translate2EscapeHtmlText(text));

            // Uses the same spanStyle length check as the opening tag, so a span is closed only if
            // it was opened.
            if (spanStyle.Length > 0)
            {
                html.Append("</span>");
            }

            if (style.DoubleStrike)
            {
                html.Append("</ds>");
            }

            if (style.Strike)
            {
                html.Append("</s>");
            }

            if (style.Underline)
            {
                html.Append("</u>");
            }

            if (style.Italic)
            {
                html.Append("</i>");
            }

            if (style.Bold)
            {
                html.Append("</b>");
            }
        }

        /// <summary>
        /// Appends each declaration with "; " and trims the result, so the last one keeps its
        /// semicolon. For example, colour #FF0000 and size 10.5 give "color:#FF0000;
        /// font-size:10.5pt;". Whitespace-only colours and sizes of zero or less are skipped.
        /// </summary>
        private static string Translate2BuildStrictSpanStyle(Translate2CharacterStyle style)
        {
            if (style == null)
            {
                return string.Empty;
            }

            StringBuilder css = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(style.FontColorHex))
            {
                css.Append("color:").Append(style.FontColorHex).Append("; ");
            }

            if (!string.IsNullOrWhiteSpace(style.BackgroundColorHex))
            {
                css.Append("background-color:").Append(style.BackgroundColorHex).Append("; ");
            }

            if (style.FontSizePt.HasValue && style.FontSizePt.Value > 0)
            {
                css.Append("font-size:").Append(style.FontSizePt.Value.ToString("0.###", CultureInfo.InvariantCulture)).Append("pt; ");
            }

            return css.ToString().Trim();
        }
    }
}
