/*
 * Drives the Word add-in through AddinRunner against a document built from JSON by WordJson,
 * answers its dialogs with DialogDriver, and reads the result back through the Word interop types.
 * Two tests click the font scale buttons after a scope picker and compare each run's size. One
 * test saves a prompt through the shared editor and reads it back from PromptStorage. One test
 * checks that an unmapped ribbon id leaves the serialized document unchanged and only adds a log
 * line. Each test connects the runner before clicking and disconnects before its final assertions.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using CalraTor.OfficeAddins.Tests.Support;
using OfficeHost;
using StandIn.Office;
using StandIn.Word;
using Xunit;
using Interop = Microsoft.Office.Interop.Word;

namespace CalraTor.OfficeAddins.Tests.Word
{
    public class WordHostTests
    {
        /// <summary>
        /// Six runs in separate stories (two body runs, a heading, a table cell, a text box and a
        /// chart title), each with its own size so every story's change can be told apart.
        /// </summary>
        private const string Sample = @"{""body"":[
            {""runs"":[{""text"":""Quarterly "",""size"":11},{""text"":""report"",""size"":14,""bold"":true}],
             ""shapes"":[{""name"":""Text Box 1"",""paragraphs"":[{""runs"":[{""text"":""Boxed note"",""size"":9}]}]}]},
            {""runs"":[{""text"":""Heading"",""size"":20}]},
            {""table"":[[[{""runs"":[{""text"":""Cell"",""size"":10}]}]]]},
            {""runs"":[{""inline"":{""chart"":{""title"":[{""text"":""Sales"",""size"":18}]}}}]}]}";

        [Fact]
        public void SizeUpAndDownStepEveryTextOfTheDocumentAfterTheScopeChoice()
        {
            WordApplication application = WordJson.FromJson(Sample, "/docs/Scale.docx");
            AddinRunner runner = new AddinRunner("word");
            runner.Connect(application);
            // The picker answers "Document", so every story is scaled, not just the selection.
            DialogDriver.Run(() => Assert.True(runner.Click("PowerBunGlobalFontScaleUpButton")), picker => DialogDriver.Click(picker, "Document"));
            // Each size is one step up from 11, 14, 20, 10, 9 and 18; for example 10 becomes 10.5
            // and 20 becomes 24.
            Assert.Equal(new[] { 12f, 16f, 24f, 10.5f, 10f, 20f }, Sizes(application));

            DialogDriver.Run(() => runner.Click("PowerBunGlobalFontScaleDownButton"), picker => DialogDriver.Click(picker, "Document"));
            // This second down click is cancelled at the picker, so only one step down is applied
            // and the sizes return exactly to the starting values.
            DialogDriver.Run(() => runner.Click("PowerBunGlobalFontScaleDownButton"), picker => DialogDriver.Click(picker, "Cancel"));
            runner.Disconnect();
            Assert.Equal(new[] { 11f, 14f, 20f, 10f, 9f, 18f }, Sizes(application));
        }

        [Fact]
        public void MixedSizesStepFromEachRunsOwnSizeAndOnlyInTheSelection()
        {
            // "Alpha " 11, "B" 10, "eta" 20 are selected; Word reads the paragraph's and the word's size as 9999999.
            WordApplication application = WordJson.FromJson(@"{""body"":[
                {""runs"":[{""text"":""Alpha "",""size"":11},{""text"":""B"",""size"":10},{""text"":""eta"",""size"":20}]},
                {""runs"":[{""text"":""Rest"",""size"":11}]}],""selection"":{""start"":0,""end"":10}}", "/docs/Mixed.docx");
            AddinRunner runner = new AddinRunner("word");
            runner.Connect(application);
            Interop.Range content = application.ActiveDocument.Content;
            // Word returns wdUndefined, 9999999, for Font.Size over a range of mixed sizes, so no
            // single paragraph-wide size exists to step from.
            Assert.Equal(9999999f, content.Font.Size);

            DialogDriver.Run(() => runner.Click("PowerBunGlobalFontScaleUpButton"), picker => DialogDriver.Click(picker, "Selection"));
            // Selection end 10 is "Alpha " (6) + "B" (1) + "eta" (3), so those three runs step
            // from their own sizes to 12, 10.5 and 24, while "Rest" in the next paragraph stays at
            // 11.
            Assert.Equal(new[] { 12f, 10.5f, 24f, 11f }, new[] { SizeOf(content, "Alpha"), SizeOf(content, "B"), SizeOf(content, "eta"), SizeOf(content, "Rest") });

            DialogDriver.Run(() => runner.Click("PowerBunGlobalFontScaleDownButton"), picker => DialogDriver.Click(picker, "Selection"));
            runner.Disconnect();
            Assert.Equal(new[] { 11f, 10f, 20f, 11f }, new[] { SizeOf(content, "Alpha"), SizeOf(content, "B"), SizeOf(content, "eta"), SizeOf(content, "Rest") });
        }

        [Fact]
        public void SetPromptAndSettingsOpenTheSharedEditors()
        {
            // The prompt written through the editor is read back from PromptStorage while this
            // registry snapshot block is still open.
            using (new RegistrySnapshot(@"Software\CalraTor\Prompt"))
            {
                AddinRunner runner = new AddinRunner("word");
                runner.Connect(WordJson.FromJson(Sample, "/docs/Editors.docx"));
                DialogDriver.Run(
                    () => runner.Click("PowerBunSetPromptButton"),
                    editor =>
                    {
                        DialogDriver.Find<TextBox>(editor, "PromptText").Text = "Keep product names.";
                        DialogDriver.Click(editor, "Save");
                    });
                DialogDriver.Run(() => runner.Click("PowerBunSettingsButton"), editor => DialogDriver.Click(editor, "Cancel"));
                runner.Disconnect();
                Assert.Equal("Keep product names.", PromptStorage.GetPrompt());
            }
        }

        [Fact]
        public void AButtonIdWithoutAnActionOnlyLogs()
        {
            WordApplication application = WordJson.FromJson(Sample, "/docs/Unknown.docx");
            // The serialized document taken before any click is the baseline that must come back
            // unchanged.
            string before = WordJson.ToJson(application);
            AddinRunner runner = new AddinRunner("word");
            runner.Connect(application);
            string log = new ComFileLogger("DOCX").LogPath;
            // Only log text written after this length is searched, so lines from earlier runs
            // cannot satisfy the assertion.
            long logLength = new FileInfo(log).Length;

            // The hidden legacy button has no wiring; no dialog may open.
            DialogDriver.Run(() => ((MiraDor.Connect)runner.Addin).OnRibbonAction(new RibbonControl("PowerBunTranslateLegacyButton")));
            runner.Disconnect();

            Assert.Equal(before, WordJson.ToJson(application));
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(logLength, SeekOrigin.Begin);
                Assert.Contains("No ribbon action mapped for ControlId=PowerBunTranslateLegacyButton", reader.ReadToEnd());
            }
        }

        /// <summary>The sample's runs in order: "Quarterly", "report", "Heading", the cell, the text box, the chart title.</summary>
        private static float[] Sizes(WordApplication application)
        {
            // Text box text lives in its own story, so it is read through the first shape's text
            // frame. The chart title is reached late-bound through the first inline shape.
            Interop.Document document = application.ActiveDocument;
            Interop.Range content = document.Content;
            Interop.Range textBox = content.ShapeRange.Cast<Interop.Shape>().First().TextFrame.TextRange;
            dynamic chart = ((dynamic)content.InlineShapes[1]).Chart;
            return new[]
            {
                SizeOf(content, "Quarterly"), SizeOf(content, "report"), SizeOf(content, "Heading"), SizeOf(content, "Cell"),
                SizeOf(textBox, "Boxed note"), (float)chart.ChartTitle.Format.TextFrame2.TextRange.Font.Size
            };
        }

        private static float SizeOf(Interop.Range story, string text)
        {
            // Duplicate gives a separate range, so SetRange narrows the copy and leaves the
            // caller's story range where it was.
            Interop.Range range = story.Duplicate;
            // The first ordinal occurrence is used and its index is offset by story.Start; for
            // example, "report" follows the 10-character "Quarterly ", so in a story starting at 0
            // it spans 10 to 16.
            int start = story.Start + story.Text.IndexOf(text, System.StringComparison.Ordinal);
            range.SetRange(start, start + text.Length);
            return range.Font.Size;
        }
    }
}
