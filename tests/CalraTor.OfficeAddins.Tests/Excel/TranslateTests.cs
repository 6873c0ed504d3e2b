/*
 * Runs the Excel translate button end to end, against a translation service fixture or a
 * FakeTranslationService whose handler answers each request by method and path. It then checks
 * what was written back into the workbook. The dialogs come in a fixed order (target language,
 * then scope, then a message box in the failure case), and IsProgress lets the driver tell the
 * progress window apart. The tests cover keeping span formatting, superscripts, underline and
 * hyperlinks, and leaving formulas alone. They also cover writing nothing when the pass-1 reply is
 * short, falling back when pass-2 HTML changes the text, and sending nothing when the session
 * needs a login.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using CalraTor.OfficeAddins.Tests.Support;
using StandIn.Excel;
using StandIn.Office;
using Xunit;
using static CalraTor.OfficeAddins.Tests.Excel.Book;

namespace CalraTor.OfficeAddins.Tests.Excel
{
    public class TranslateTests
    {
        /// <summary>
        /// Registry key held in a snapshot around the full translate run.
        /// </summary>
        private const string SettingsKey = @"Software\CalraTor\OpenAI";

        [Fact]
        public void PowerTranslateOfTheSheetTranslatesCellsShapesAndChartsKeepingTheirFormattingAndLeavesFormulasAlone()
        {
            // Bold 20-point and plain 10-point spans check that the translation keeps the first
            // and last span formats; the cell's own Font is 11.
            var mixed = Cell("A1", Span("Big", 20, f => f.Bold = true), Span(" and small text", 10));
            mixed.Font = new CharacterFormat { Size = 11 };
            // The trailing 1 is raised by BaselineOffset, a superscript that must stay a separate
            // span after translation.
            var footnote = Cell("A2", Span("see note", 11), Span("1", 11, f => f.BaselineOffset = 0.3));
            var linked = Cell("A3", Span("company report", 11, f => f.UnderlineStyle = 2));
            linked.Hyperlinks.Add(new CellHyperlink { Address = "https://example.com/report" });
            // A formula cell whose shown value is text; translation must leave both Formula and
            // Value as they are.
            var formula = new ExcelCell { Address = "A4", Formula = "=\"total \"&B4", Value = "total 5" };
            var box = new SheetShape { Text = new List<TextSpan> { Span("the new plan", 18, f => f.Italic = true) } };
            // Only the first word is underlined, so the underline must carry over to the matching
            // translated word and not spread to the whole shape.
            var underlined = new SheetShape { Text = new List<TextSpan> { Span("new", 18, f => f.UnderlineStyle = 2), Span(" plan", 18) } };
            var chart = new ChartData { Title = new List<TextSpan> { Span("sales chart", 14) } };
            var sheet = Sheet("Report", mixed, footnote, linked, formula);
            sheet.Shapes = new List<SheetShape> { box, underlined, new SheetShape { Chart = chart } };
            var workbook = new WorkbookDocument { Name = "Job.xlsx", Sheets = { sheet } };

            using (new RegistrySnapshot(SettingsKey))
            using (new TranslationServiceFixture())
            using (var excel = Open(workbook))
            {
                // The language is confirmed with OK and the scope set to Sheet, which covers all
                // four cells and the three shapes.
                DialogDriver.Run(
                    IsProgress,
                    () => excel.Click("CalraTorTranslate2Button"),
                    language => DialogDriver.Click(language, "OK"),
                    scope => DialogDriver.Click(scope, "Sheet"));
            }

            Assert.Equal("큰 그리고 작은 텍스트", Text(mixed.Text));
            Assert.True(mixed.Text.First().Format.Bold);
            Assert.Equal(20, mixed.Text.First().Format.Size);
            Assert.False(mixed.Text.Last().Format.Bold);
            Assert.Equal(10, mixed.Text.Last().Format.Size);
            Assert.Equal("보기 메모1", Text(footnote.Text));
            Assert.Equal(new[] { "보기 메모", "1" }, footnote.Text.Select(span => span.Text));
            Assert.True(footnote.Text[1].Format.BaselineOffset > 0);
            Assert.Equal("회사 보고서", Text(linked.Text));
            Assert.Equal(2, Assert.Single(linked.Text).Format.UnderlineStyle);
            Assert.Equal("https://example.com/report", Assert.Single(linked.Hyperlinks).Address);
            Assert.Equal("=\"total \"&B4", formula.Formula);
            Assert.Equal("total 5", formula.Value);
            Assert.Equal("그 새로운 계획", Text(box.Text));
            Assert.True(Assert.Single(box.Text).Format.Italic);
            // A single underline (2), not words only (1).
            Assert.Equal(new[] { "새로운", " 계획" }, underlined.Text.Select(span => span.Text));
            Assert.Equal(new[] { 2, 0 }, underlined.Text.Select(span => span.Format.UnderlineStyle));
            Assert.Equal("매출 차트", Text(chart.Title));
        }

        [Fact]
        public void AMissingLineInThePass1ReplyWritesNothing()
        {
            var first = Cell("A1", Span("hello", 11));
            var second = Cell("A2", Span("world", 11));
            var workbook = new WorkbookDocument { Name = "Missing line.xlsx", Sheets = { Sheet("One", first, second) }, Selection = "A1:A2" };

            // The pass-1 reply holds only Line-1 while two cells were sent, so the reply is
            // incomplete; the handler answers null for any other path.
            using (var service = new FakeTranslationService((request, body) => request == "POST /v2/translate/pass1" ? new { lineBlock = "[Line-1]: 안녕하세요" } : null))
            using (var excel = Open(workbook))
            {
                // The failure message box is answered with OK. Both cells must keep their source
                // text, with nothing written even for the one line that came back.
                DialogDriver.Run(
                    IsProgress,
                    () => excel.Click("CalraTorTranslate2Button"),
                    language => DialogDriver.Click(language, "OK"),
                    scope => DialogDriver.Click(scope, "Selection"),
                    failure => DialogDriver.Click(failure, "OK"));
            }

            Assert.Equal("hello", Text(first.Text));
            Assert.Equal("world", Text(second.Text));
        }

        [Fact]
        public void Pass2HtmlWhoseTextDiffersFromTheLockedTextFallsBackToThePlainTranslation()
        {
            var mixed = Cell("A1", Span("big", 20, f => f.Bold = true), Span(" book", 10));
            mixed.Font = new CharacterFormat { Size = 11 };
            var workbook = new WorkbookDocument { Name = "Pass 2.xlsx", Sheets = { Sheet("One", mixed) } };

            // Pass 1 answers 큰 책, while pass 2 answers HTML whose text reads 큰 책들, which no longer
            // matches the pass-1 text.
            using (var service = new FakeTranslationService((request, body) =>
                request == "POST /v2/translate/pass1" ? new { lineBlock = "[Line-1]: 큰 책" } :
                request == "POST /v2/format/pass2" ? new { html = "<b>큰</b> 책들" } : null))
            using (var excel = Open(workbook))
            {
                DialogDriver.Run(
                    IsProgress,
                    () => excel.Click("CalraTorTranslate2Button"),
                    language => DialogDriver.Click(language, "OK"),
                    scope => DialogDriver.Click(scope, "Sheet"));
            }

            // The locked text goes in unformatted, in the cell's own font.
            Assert.Equal("큰 책", Assert.Single(mixed.Text).Text);
            Assert.False(mixed.Text[0].Format.Bold);
            Assert.Equal(11, mixed.Text[0].Format.Size);
        }

        [Fact]
        public void SignedOutTheButtonOpensSettingsAndSendsNothing()
        {
            var cell = Cell("A1", Span("hello", 11));
            var workbook = new WorkbookDocument { Name = "Signed out.xlsx", Sheets = { Sheet("One", cell) } };

            // The session check answers NeedsLogin, so the button must open settings instead of
            // translating.
            using (var service = new FakeTranslationService((request, body) => request == "GET /v1/session" ? new { state = "NeedsLogin" } : null))
            using (var excel = Open(workbook))
            {
                DialogDriver.Run(
                    () => excel.Click("CalraTorTranslate2Button"),
                    settings =>
                    {
                        // Finding the Account box confirms that the dialog shown is the settings
                        // one.
                        DialogDriver.Find<TextBox>(settings, "Account");
                        DialogDriver.Click(settings, "Cancel");
                    });

                // No request path may hold /v2/, so neither translation pass was sent.
                Assert.DoesNotContain(service.Requests, request => request.Contains(" /v2/"));
            }

            Assert.Equal("hello", Text(cell.Text));
        }

        /// <summary>
        /// The progress window is known only by its caption.
        /// </summary>
        private static bool IsProgress(Form form)
        {
            return form.Text == "CalraTor Translate";
        }
    }
}
