/*
 * Checks the Excel ribbon's font-scale buttons against a size ladder, the scope dialog that
 * chooses Document, Sheet or Cancel, the logging of an unmapped control, and the shared prompt and
 * settings editors. Each test builds a workbook with Book and clicks a button inside
 * DialogDriver.Run so the scope or editor dialog can be answered. It asserts on the workbook
 * objects once the session is disposed. The expected sizes trace ladder steps such as 14 to 16, 20
 * to 24, 10 to 10.5, 9 to 10 and 8 to 9.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using CalraTor.OfficeAddins.Tests.Support;
using StandIn.Excel;
using StandIn.Office;
using Xunit;
using static CalraTor.OfficeAddins.Tests.Excel.Book;

namespace CalraTor.OfficeAddins.Tests.Excel
{
    public class RibbonTests
    {
        [Fact]
        public void SizeUpForTheWorkbookScalesCellsCharactersShapesGroupsSmartArtAndChartsOneStep()
        {
            // The title carries Bold so the test can check that scaling leaves a span's other
            // attributes as they were.
            var title = Cell("A1", Span("Sales report", 14, f => f.Bold = true));
            var mixed = Cell("A2", Span("Big", 20), Span(" small", 10));
            // A cell with a Value and no spans is scaled through its Font, which ends at 12.
            var number = new ExcelCell { Address = "B2", Value = 42 };
            // C3 sits on the second sheet and starts at 96, the ladder's top. It shows both that
            // Document scope reaches every sheet and the growth step beyond the ladder.
            var top = Cell("C3", Span("Top", 96));
            var box = new SheetShape { Text = new List<TextSpan> { Span("See the plan", 18) } };
            var grouped = new SheetShape { Text = new List<TextSpan> { Span("Grouped", 24) } };
            var smartArt = new SheetShape { SmartArt = new List<List<TextSpan>> { new List<TextSpan> { Span("Plan", 10) } } };
            var chart = new ChartData
            {
                Title = new List<TextSpan> { Span("Sales by month", 14) },
                LegendFont = new CharacterFormat { Size = 9 },
                ChartAxes = { new AxisData { Title = new List<TextSpan> { Span("Month", 10) }, TickLabelFont = new CharacterFormat { Size = 9 } } },
                Series = { new SeriesData { Name = "Sales", Labels = new List<List<TextSpan>> { new List<TextSpan> { Span("good", 8) }, null } } }
            };
            var first = Sheet("Report", title, mixed, number);
            // The shapes are a plain box, a group holding one shape, SmartArt and a chart, so each
            // kind of text holder is reached once.
            first.Shapes = new List<SheetShape> { box, new SheetShape { Group = new List<SheetShape> { grouped } }, smartArt, new SheetShape { Chart = chart } };
            var workbook = new WorkbookDocument { Sheets = { first, Sheet("Second", top) } };

            using (var excel = Open(workbook))
            {
                // The scope dialog opened by the button is answered with Document, which covers
                // both sheets.
                DialogDriver.Run(() => excel.Click("CalraTorGlobalFontScaleUpButton"), scope => DialogDriver.Click(scope, "Document"));
            }

            Assert.Equal(16, Assert.Single(title.Text).Format.Size);
            Assert.True(title.Text[0].Format.Bold);
            // Each character of a cell with two sizes takes its own next step.
            Assert.Equal(new[] { 24, 24, 24, 10.5, 10.5, 10.5, 10.5, 10.5, 10.5 }, Sizes(mixed));
            Assert.Equal("Big small", Text(mixed.Text));
            Assert.Equal(12, number.Font.Size);
            // Past the ladder's top each step is 20% larger.
            Assert.Equal(115, Assert.Single(top.Text).Format.Size);
            Assert.Equal(20, Assert.Single(box.Text).Format.Size);
            Assert.Equal(28, Assert.Single(grouped.Text).Format.Size);
            Assert.Equal(10.5, Assert.Single(smartArt.SmartArt[0]).Format.Size);
            Assert.Equal(16, Assert.Single(chart.Title).Format.Size);
            Assert.Equal(10, chart.LegendFont.Size);
            Assert.Equal(10.5, Assert.Single(chart.ChartAxes[0].Title).Format.Size);
            Assert.Equal(10, chart.ChartAxes[0].TickLabelFont.Size);
            Assert.Equal(9, Assert.Single(chart.Series[0].Labels[0]).Format.Size);
        }

        [Fact]
        public void TheLadderStopsAtFourThousandGoingUpAndAtItsSmallestSizesGoingDown()
        {
            // 3500 is below the top and 4000 equals it. Both end at 4000, so the step up is
            // capped, never exceeded.
            var nearTop = Cell("A1", Span("a", 3500));
            var atTop = Cell("A2", Span("b", 4000));
            // 4 is the ladder's smallest size and 115 is one step above 96. Both are scaled down
            // in a second workbook.
            var smallest = Cell("A3", Span("c", 4));
            var justAbove = Cell("A4", Span("d", 115));

            using (var excel = Open(new WorkbookDocument { Sheets = { Sheet("One", nearTop, atTop) } }))
            {
                DialogDriver.Run(() => excel.Click("CalraTorGlobalFontScaleUpButton"), scope => DialogDriver.Click(scope, "Sheet"));
            }

            using (var excel = Open(new WorkbookDocument { Sheets = { Sheet("One", smallest, justAbove) } }))
            {
                // Size down takes the same Sheet answer; the one sheet holds both cells.
                DialogDriver.Run(() => excel.Click("CalraTorGlobalFontScaleDownButton"), scope => DialogDriver.Click(scope, "Sheet"));
            }

            Assert.Equal(4000, Assert.Single(nearTop.Text).Format.Size);
            Assert.Equal(4000, Assert.Single(atTop.Text).Format.Size);
            Assert.Equal(4, Assert.Single(smallest.Text).Format.Size);
            // Shrinking from above the ladder stops at its top, 96.
            Assert.Equal(96, Assert.Single(justAbove.Text).Format.Size);
        }

        [Fact]
        public void TheSheetScopeKeepsToTheActiveSheetAndCancelChangesNothing()
        {
            var first = Cell("A1", Span("One", 20));
            var second = Cell("A1", Span("Two", 20));
            // ActiveSheet = 2 makes the second sheet active, so only its cell may change under the
            // Sheet scope.
            var workbook = new WorkbookDocument { Sheets = { Sheet("First", first), Sheet("Second", second) }, ActiveSheet = 2 };

            using (var excel = Open(workbook))
            {
                DialogDriver.Run(() => excel.Click("CalraTorGlobalFontScaleDownButton"), scope => DialogDriver.Click(scope, "Sheet"));
                // A second click answered with Cancel must change nothing, so the second cell ends
                // one step down (20 to 18), not two.
                DialogDriver.Run(() => excel.Click("CalraTorGlobalFontScaleDownButton"), scope => DialogDriver.Click(scope, "Cancel"));
            }

            Assert.Equal(20, Assert.Single(first.Text).Format.Size);
            Assert.Equal(18, Assert.Single(second.Text).Format.Size);
        }

        [Fact]
        public void AnUnknownButtonOnlyLogs()
        {
            var cell = Cell("A1", Span("Unchanged", 18));
            // The logger is built only to learn the XLSX log path. The file's current length marks
            // where new output starts, or zero if no log exists yet.
            var log = new ComFileLogger("XLSX").LogPath;
            var logged = File.Exists(log) ? new FileInfo(log).Length : 0;

            using (var excel = Open(new WorkbookDocument { Sheets = { Sheet("One", cell) } }))
            {
                // The add-in is called directly with an id the ribbon does not define, because
                // Session.Click would throw for it.
                DialogDriver.Run(() => excel.Addin.OnRibbonAction(new RibbonControl("NoSuchButton")));
            }

            Assert.Equal(18, Assert.Single(cell.Text).Format.Size);
            using (var reader = new StreamReader(log))
            {
                // Reading from the saved offset limits the check to lines written during this
                // test.
                reader.BaseStream.Seek(logged, SeekOrigin.Begin);
                Assert.Contains("No ribbon action mapped for ControlId=NoSuchButton", reader.ReadToEnd());
            }
        }

        [Fact]
        public void SetPromptAndSettingsOpenTheSharedEditorsWhichShowWhatWasSaved()
        {
            using (new RegistrySnapshot(@"Software\CalraTor\Prompt"))
            using (new RegistrySnapshot(@"Software\CalraTor\OpenAI"))
            {
                // The first session saves a prompt and a model. The second, opened on a fresh
                // workbook, must show them in the editors, so the values outlive a session.
                using (var excel = Open(new WorkbookDocument { Sheets = { Sheet("One") } }))
                {
                    DialogDriver.Run(
                        () => excel.Click("CalraTorSetPromptButton"),
                        editor =>
                        {
                            DialogDriver.Find<TextBox>(editor, "PromptText").Text = "Keep product names.";
                            DialogDriver.Click(editor, "Save");
                        });
                    DialogDriver.Run(
                        () => excel.Click("CalraTorSettingsButton"),
                        editor =>
                        {
                            DialogDriver.Find<TextBox>(editor, "Model").Text = "sheet-model";
                            DialogDriver.Click(editor, "Save");
                        });
                }

                using (var excel = Open(new WorkbookDocument { Sheets = { Sheet("One") } }))
                {
                    DialogDriver.Run(
                        () => excel.Click("CalraTorSetPromptButton"),
                        editor =>
                        {
                            Assert.Equal("Keep product names.", DialogDriver.Find<TextBox>(editor, "PromptText").Text);
                            // Cancel leaves the stored values as they were for the rest of the
                            // test inside the snapshots.
                            DialogDriver.Click(editor, "Cancel");
                        });
                    DialogDriver.Run(
                        () => excel.Click("CalraTorSettingsButton"),
                        editor =>
                        {
                            Assert.Equal("sheet-model", DialogDriver.Find<TextBox>(editor, "Model").Text);
                            DialogDriver.Click(editor, "Cancel");
                        });
                }
            }
        }
    }
}
