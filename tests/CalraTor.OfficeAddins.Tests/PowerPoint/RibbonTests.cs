/*
 * Checks the PowerPoint ribbon's font-scale buttons on text boxes, tables, nested groups, notes,
 * charts and SmartArt. It also covers the Slide and Presentation scopes with Cancel, the logging
 * of an unmapped control, and the shared prompt and settings editors. Each test builds a
 * presentation with Deck and clicks a ribbon id inside DialogDriver.Run so the scope or editor
 * dialog is answered, then asserts after the connection is disposed. The expected sizes follow
 * ladder steps such as 40 to 44, 18 to 20, 14 to 16, 12 to 14, 11 to 12, 10 to 10.5 and 32 to 36.
 */
using System.Collections.Generic;
using System.IO;
using CalraTor.OfficeAddins.Core;
using CalraTor.OfficeAddins.Tests.Support;
using StandIn.Office;
using StandIn.PowerPoint;
using Xunit;
using static CalraTor.OfficeAddins.Tests.PowerPoint.Deck;

namespace CalraTor.OfficeAddins.Tests.PowerPoint
{
    public class RibbonTests
    {
        [Fact]
        public void SizeUpForThePresentationScalesTextBoxesTablesNotesChartsAndSmartArtOneStep()
        {
            var title = Box(Span("Quarterly report", 40, f => f.Bold = true));
            // Three spans with a carriage return inside the last: the text, the middle span's bold
            // flag and the paragraph break must all survive scaling.
            var body = Box(Span("Sales grew ", 18), Span("strongly", 18, f => f.Bold = true), Span("\rSee the notes", 14));
            var table = Table(new[] { Box(Span("Region", 12)), Box(Span("Sales", 12)) }, new[] { Box(Span("North", 11)), Box(Span("Good", 11)) });
            var chart = new SlideShape { Chart = new ChartData { Title = new List<TextSpan> { Span("Sales by region", 14) } } };
            var smartArt = new SlideShape { SmartArt = new List<List<TextSpan>> { new List<TextSpan> { Span("Plan", 10) } } };
            // The notes box goes into the first slide's Notes list, so the Presentation scope must
            // reach speaker notes too.
            var notes = Box(Span("Speak about the growth.", 12));
            var closing = Box(Span("Thank you", 32));
            var first = Slide(title, body, table, chart, smartArt);
            first.Notes = new List<SlideShape> { notes };
            var presentation = new PresentationDocument { Slides = { first, Slide(closing) } };

            using (var connection = Connect(presentation))
            {
                // Presentation scope covers both slides, so the closing box on slide 2 also goes
                // up.
                DialogDriver.Run(() => connection.Click("CalraTorGlobalFontScaleUpButton"), scope => DialogDriver.Click(scope, "Presentation"));
            }

            Assert.Equal(44, Assert.Single(title.Text).Format.Size);
            // Only spans 0 and 2 are sized here: 18 to 20 and 14 to 16.
            Assert.Equal(new[] { 20.0, 16.0 }, new[] { body.Text[0].Format.Size, body.Text[2].Format.Size });
            Assert.Equal("Sales grew strongly\rSee the notes", Text(body));
            Assert.True(body.Text[1].Format.Bold);
            // Header cells go from 12 to 14 and body cells from 11 to 12; one cell of each row
            // checks both.
            Assert.Equal(14, Assert.Single(table.Table[0][1].Text).Format.Size);
            Assert.Equal(12, Assert.Single(table.Table[1][0].Text).Format.Size);
            Assert.Equal(16, Assert.Single(chart.Chart.Title).Format.Size);
            Assert.Equal(10.5, Assert.Single(smartArt.SmartArt[0]).Format.Size);
            Assert.Equal(14, Assert.Single(notes.Text).Format.Size);
            Assert.Equal(36, Assert.Single(closing.Text).Format.Size);
        }

        [Fact]
        public void TheSlideScopeScalesOnlyTheShownSlideAndCancelScalesNothing()
        {
            var first = Box(Span("One", 20));
            var second = Box(Span("Two", 20));
            // A selection on slide 2 makes it the shown slide, so the first slide must keep 20.
            var presentation = new PresentationDocument { Slides = { Slide(first), Slide(second) }, Selection = new SelectionState { Slide = 2 } };

            using (var connection = Connect(presentation))
            {
                DialogDriver.Run(() => connection.Click("CalraTorGlobalFontScaleDownButton"), scope => DialogDriver.Click(scope, "Slide"));
                // The Cancel click must leave the second box at 18, after the earlier step down
                // from 20.
                DialogDriver.Run(() => connection.Click("CalraTorGlobalFontScaleDownButton"), scope => DialogDriver.Click(scope, "Cancel"));
            }

            Assert.Equal(20, Assert.Single(first.Text).Format.Size);
            Assert.Equal(18, Assert.Single(second.Text).Format.Size);
        }

        [Fact]
        public void TextInsideGroupsAndTheirTablesIsReached()
        {
            var grouped = Box(Span("Grouped", 24));
            var cell = Box(Span("Cell", 96));
            // The table sits in a group inside another group, so the search must go down two
            // levels of groups and then into table cells.
            var group = new SlideShape { Group = new List<SlideShape> { grouped, new SlideShape { Group = new List<SlideShape> { Table(new[] { cell }) } } } };
            var presentation = new PresentationDocument { Slides = { Slide(group) } };

            using (var connection = Connect(presentation))
            {
                DialogDriver.Run(() => connection.Click("CalraTorGlobalFontScaleUpButton"), scope => DialogDriver.Click(scope, "Slide"));
            }

            Assert.Equal(28, Assert.Single(grouped.Text).Format.Size);
            // Above the ladder's top each step is 20% larger.
            Assert.Equal(115, Assert.Single(cell.Text).Format.Size);
        }

        [Fact]
        public void AnUnknownButtonOnlyLogs()
        {
            var box = Box(Span("Unchanged", 18));
            var presentation = new PresentationDocument { Slides = { Slide(box) } };
            // Only the log path is wanted. The recorded length limits the check to what this test
            // appends.
            var log = new ComFileLogger("PPTX").LogPath;
            var logged = File.Exists(log) ? new FileInfo(log).Length : 0;

            using (var connection = Connect(presentation))
            {
                // Connection.Click passes the unknown id straight to the add-in, and the box size
                // must not change.
                DialogDriver.Run(() => connection.Click("NoSuchButton"));
            }

            Assert.Equal(18, Assert.Single(box.Text).Format.Size);
            using (var reader = new StreamReader(log))
            {
                reader.BaseStream.Seek(logged, SeekOrigin.Begin);
                Assert.Contains("No ribbon action mapped for ControlId=NoSuchButton", reader.ReadToEnd());
            }
        }

        [Fact]
        public void SetPromptAndSettingsOpenTheSharedEditors()
        {
            using (new RegistrySnapshot(@"Software\CalraTor\Prompt"))
            using (new RegistrySnapshot(@"Software\CalraTor\OpenAI"))
            using (var connection = Connect(new PresentationDocument()))
            {
                DialogDriver.Run(
                    () => connection.Click("CalraTorSetPromptButton"),
                    editor =>
                    {
                        DialogDriver.Find<System.Windows.Forms.TextBox>(editor, "PromptText").Text = "Keep product names.";
                        DialogDriver.Click(editor, "Save");
                    });
                DialogDriver.Run(
                    () => connection.Click("CalraTorSettingsButton"),
                    editor =>
                    {
                        DialogDriver.Find<System.Windows.Forms.TextBox>(editor, "Model").Text = "deck-model";
                        DialogDriver.Click(editor, "Save");
                    });

                // Values are read straight from storage inside the snapshots, showing that the
                // ribbon buttons open the same editors the core tests use.
                Assert.Equal("Keep product names.", PromptStorage.GetPrompt());
                Assert.Equal("deck-model", OpenAISettingsStorage.GetModel());
            }
        }
    }
}
