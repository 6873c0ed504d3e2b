/*
 * Builds in-memory Excel workbooks from text spans, cells and sheets, and hosts the add-in against
 * one of them through AddinRunner. Tests can then click ribbon buttons and inspect the same
 * objects the add-in changed. The order is: build the workbook, open a Session over it, and
 * dispose the session to disconnect before asserting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OfficeHost;
using StandIn.Excel;
using StandIn.Office;

namespace CalraTor.OfficeAddins.Tests.Excel
{
    /// <summary>
    /// In-memory workbooks for the Excel tests, and the add-in loaded into Excel's stand-in as OfficeHost does it.
    /// </summary>
    internal static class Book
    {
        /// <summary>
        /// The optional callback sets further attributes after Size, for example f =&gt; f.Bold =
        /// true. With null, only the size is set.
        /// </summary>
        internal static TextSpan Span(string text, double size, Action<CharacterFormat> format = null)
        {
            var characterFormat = new CharacterFormat { Size = size };
            format?.Invoke(characterFormat);
            return new TextSpan(text, characterFormat);
        }

        internal static ExcelCell Cell(string address, params TextSpan[] spans)
        {
            return new ExcelCell { Address = address, Text = spans.ToList() };
        }

        internal static WorksheetDocument Sheet(string name, params ExcelCell[] cells)
        {
            return new WorksheetDocument { Name = name, Cells = cells.ToList() };
        }

        /// <summary>
        /// Repeats each span's size once per character: spans of 3 and 6 characters at 24 and 10.5
        /// give nine entries. Tests can then compare sizing per character, whatever the span
        /// boundaries.
        /// </summary>
        internal static List<double> Sizes(ExcelCell cell)
        {
            return cell.Text.SelectMany(span => Enumerable.Repeat(span.Format.Size, span.Text.Length)).ToList();
        }

        internal static string Text(List<TextSpan> spans)
        {
            return string.Concat(spans.Select(span => span.Text));
        }

        /// <summary>Connects the add-in to the workbook (OnConnection, GetCustomUI, onLoad); dispose disconnects.</summary>
        internal static Session Open(WorkbookDocument workbook)
        {
            return new Session(workbook);
        }

        internal sealed class Session : IDisposable
        {
            /// <summary>
            /// The runner is created with the excel host name and holds the add-in instance;
            /// Connect, Click and Disconnect all go through it.
            /// </summary>
            private readonly AddinRunner _runner = new AddinRunner("excel");

            internal Session(WorkbookDocument workbook)
            {
                Application = new ExcelApplication(workbook);
                _runner.Connect(Application);
            }

            internal ExcelApplication Application { get; }

            internal RentaZa.Connect Addin => (RentaZa.Connect)_runner.Addin;

            /// <summary>Clicks a ribbon button; the XML's onAction for it is OnRibbonAction.</summary>
            internal void Click(string buttonId)
            {
                // A false result means the loaded ribbon has no such button. Throwing here makes a
                // mistyped id fail the test.
                if (!_runner.Click(buttonId))
                {
                    throw new InvalidOperationException("The ribbon shows no button " + buttonId + ".");
                }
            }

            public void Dispose()
            {
                _runner.Disconnect();
            }
        }
    }
}
