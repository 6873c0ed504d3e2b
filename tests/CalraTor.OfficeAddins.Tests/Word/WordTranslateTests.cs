/*
 * Clicks the Word translate button against a fake translation service whose replies each test
 * scripts, then checks the document through Word interop. A session GET comes first. When signed
 * in, the run sends a pass 1 request answered with a numbered line block and a pass 2 request
 * answered with HTML. The tests check that formatting, links, shapes and charts survive, that a
 * partial or shape selection limits the change, and that a bad reply, a closed progress window or
 * a signed-out session leaves the document as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using CalraTor.OfficeAddins.Tests.Support;
using OfficeHost;
using StandIn.Word;
using Xunit;
using Interop = Microsoft.Office.Interop.Word;

namespace CalraTor.OfficeAddins.Tests.Word
{
    public class WordTranslateTests
    {
        private const string PowerTranslate = "PowerBunTranslate2Button";

        /// <summary>
        /// Carries bold, a text box, a superscript, a hyperlink, a table cell and a chart title, so
        /// one run checks that each kind of formatting or container is kept.
        /// </summary>
        private const string Report = @"{""body"":[
            {""runs"":[{""text"":""Hello ""},{""text"":""world"",""bold"":true}],
             ""shapes"":[{""name"":""Text Box 1"",""paragraphs"":[{""runs"":[{""text"":""Note""}]}]}]},
            {""runs"":[{""text"":""The total""},{""text"":""2"",""superscript"":true},{""text"":"" is ""},{""text"":""sales"",""link"":""https://example.com/sales""}]},
            {""table"":[[[{""runs"":[{""text"":""Total price""}]}]]]},
            {""runs"":[{""inline"":{""chart"":{""title"":[{""text"":""Sales""}]}}}]}]}";

        /// <summary>
        /// The translated body text as Range.Text returns it: paragraphs end in \r, and the table
        /// cell text is followed by \r\a, Word's end-of-cell mark.
        /// </summary>
        private const string Translated = "안녕하세요 세계\r그 합계2 이다 매출\r합계 가격\r\a/\r";

        [Fact]
        public void PowerTranslateTranslatesTheWholeDocumentKeepingItsFormattingAndAsksTheLanguageOnce()
        {
            using (new RegistrySnapshot(@"Software\CalraTor\OpenAI"))
            using (new TranslationServiceFixture())
            {
                // Korean is stored as the target language before the first run, matching the
                // Korean text expected below.
                OpenAISettingsStorage.SetTargetLanguage("Korean");
                WordApplication application = WordJson.FromJson(Report, "/docs/Report.docx");
                AddinRunner runner = new AddinRunner("word");
                runner.Connect(application);
                DialogDriver.Run(IsProgress, () => runner.Click(PowerTranslate), language => DialogDriver.Click(language, "OK"));

                Interop.Range content = application.ActiveDocument.Content;
                Assert.Equal(Translated, content.Text);
                // Word reports True as -1 and False as 0, so bold stays on "세계", which replaced
                // the bold "world", and stays off "안녕하세요".
                Assert.Equal(new[] { 0, -1 }, new[] { Part(content, "안녕하세요").Font.Bold, Part(content, "세계").Font.Bold });
                Assert.Equal(new[] { 0, -1 }, new[] { Part(content, "합계").Font.Superscript, Part(content, "2").Font.Superscript });
                // The hyperlink now spans only the translated link text "매출", and its address is
                // unchanged.
                Assert.Equal("https://example.com/sales", content.Hyperlinks.Cast<Interop.Hyperlink>().Single(h => h.Range.Text == "매출").Address);
                Assert.Equal("메모\r", content.ShapeRange.Cast<Interop.Shape>().Single().TextFrame.TextRange.Text);
                Assert.Equal("매출", ((dynamic)content.InlineShapes[1]).Chart.ChartTitle.Text);

                // The language was confirmed for this document: the second run asks nothing.
                DialogDriver.Run(IsProgress, () => runner.Click(PowerTranslate));
                runner.Disconnect();
                Assert.Equal(Translated, content.Text);
            }
        }

        [Fact]
        public void APartialSelectionChangesOnlyTheSelectedText()
        {
            using (new RegistrySnapshot(@"Software\CalraTor\OpenAI"))
            using (new TranslationServiceFixture())
            {
                OpenAISettingsStorage.SetTargetLanguage("Korean");
                // From "report", the end of a link, to "note" in the next paragraph.
                WordApplication application = WordJson.FromJson(@"{""body"":[
                    {""runs"":[{""text"":""Hello ""},{""text"":""world report"",""link"":""https://example.com/r""}]},{""runs"":[{""text"":""The note is new""}]}],
                    ""selection"":{""start"":12,""end"":27}}", "/docs/Partial.docx");
                // "Hello world " is 12 characters, so start 12 falls on "report". The first
                // paragraph mark is character 18, the second paragraph starts at 19, and "The
                // note" ends at 27.
                AddinRunner runner = new AddinRunner("word");
                runner.Connect(application);
                DialogDriver.Run(IsProgress, () => runner.Click(PowerTranslate), language => DialogDriver.Click(language, "OK"));
                runner.Disconnect();

                Interop.Range content = application.ActiveDocument.Content;
                // Only "report" and "The note" change; "Hello world" before the selection and " is
                // new" after it keep their English text.
                Assert.Equal("Hello world 보고서\r그 메모 is new\r", content.Text);
                // The link still covers its untranslated "world " and extends over the text that
                // replaced "report".
                Assert.Equal("world 보고서", content.Hyperlinks.Cast<Interop.Hyperlink>().Single().Range.Text);
            }
        }

        [Fact]
        public void ASelectedGroupTranslatesOnlyItsTextBoxAndSmartArt()
        {
            using (new RegistrySnapshot(@"Software\CalraTor\OpenAI"))
            using (new TranslationServiceFixture())
            {
                OpenAISettingsStorage.SetTargetLanguage("Korean");
                WordApplication application = WordJson.FromJson(@"{""body"":[{""runs"":[{""text"":""Hello""}],""shapes"":[{""name"":""Group 1"",""items"":[
                    {""name"":""Text Box 2"",""paragraphs"":[{""runs"":[{""text"":""Note""}]}]},
                    {""name"":""Diagram 1"",""smartArt"":[[{""text"":""Plan""}],[{""text"":""Team""}]]}]}]}],
                    ""selection"":{""shapes"":[""Group 1""]}}", "/docs/Group.docx");
                AddinRunner runner = new AddinRunner("word");
                runner.Connect(application);
                DialogDriver.Run(IsProgress, () => runner.Click(PowerTranslate), language => DialogDriver.Click(language, "OK"));
                runner.Disconnect();

                Interop.Range content = application.ActiveDocument.Content;
                Interop.Shape[] items = content.ShapeRange.Cast<Interop.Shape>().Single().GroupItems.Cast<Interop.Shape>().ToArray();
                // The selection names only the group, so the body paragraph outside it stays
                // "Hello".
                Assert.Equal("Hello\r", content.Text);
                Assert.Equal("메모\r", items[0].TextFrame.TextRange.Text);
                // SmartArt is read late-bound; the nodes "Plan" and "Team" are each translated, in
                // node order.
                Assert.Equal(new[] { "계획", "팀" }, ((IEnumerable<Microsoft.Office.Core.SmartArtNode>)((dynamic)items[1]).SmartArt.AllNodes).Select(n => n.TextFrame2.TextRange.Text));
            }
        }

        [Fact]
        public void APass1ReplyWithAMissingOrAnExtraLineWritesNothing()
        {
            // Each key is the text expected in the log after the failed run. Each value rewrites
            // the two-line block the fake service returns: one keeps only the first line, the
            // other adds a [Line-3] the document does not have.
            var replies = new Dictionary<string, Func<string, string>>
            {
                { "missing [Line-2]", block => block.Split('\n')[0] },
                { "unexpected line numbers (3)", block => block + "\r\n[Line-3]: extra" }
            };
            foreach (KeyValuePair<string, Func<string, string>> reply in replies)
            {
                // Requests without a body, such as the session GET, skip the rewrite; Answer
                // returns the signed-in state for that GET.
                using (new FakeTranslationService((request, body) => Answer(request, body == null ? null : reply.Value((string)body["lineBlock"]), null)))
                {
                    // The reply key goes into the document name, so each iteration opens its own
                    // document.
                    WordApplication application = WordJson.FromJson(@"{""body"":[{""runs"":[{""text"":""Hello""}]},{""runs"":[{""text"":""world""}]}]}", "/docs/Pass1 " + reply.Key + ".docx");
                    string before = WordJson.ToJson(application);
                    AddinRunner runner = new AddinRunner("word");
                    runner.Connect(application);
                    string log = new ComFileLogger("DOCX").LogPath;
                    long logLength = new FileInfo(log).Length;
                    // After the language dialog is confirmed, the rejected reply brings up an
                    // error dialog, which is dismissed with OK.
                    DialogDriver.Run(
                        IsProgress,
                        () => runner.Click(PowerTranslate),
                        language => DialogDriver.Click(language, "OK"),
                        error => DialogDriver.Click(error, "OK"));
                    runner.Disconnect();

                    Assert.Contains(reply.Key, LogSince(log, logLength));
                    // Both checks must hold: the log names the problem, and the JSON snapshot
                    // shows that nothing was written into the document.
                    Assert.Equal(before, WordJson.ToJson(application));
                }
            }
        }

        [Fact]
        public void APass2ReplyWhoseTextDiffersFromTheLockedTextFallsBackToPlainText()
        {
            // Pass 1 gives "Bonjour monde" but the pass 2 HTML reads "Bonjour le monde", so the
            // two texts differ.
            using (FakeTranslationService service = new FakeTranslationService((request, body) => Answer(request, "[Line-1]: Bonjour monde", "<b>Bonjour</b> le monde")))
            {
                WordApplication application = WordJson.FromJson(@"{""body"":[{""runs"":[{""text"":""Hello ""},{""text"":""world"",""bold"":true}]}]}", "/docs/Pass2.docx");
                AddinRunner runner = new AddinRunner("word");
                runner.Connect(application);
                DialogDriver.Run(IsProgress, () => runner.Click(PowerTranslate), language => DialogDriver.Click(language, "OK"));
                runner.Disconnect();

                Assert.Contains("POST /v2/format/pass2", service.Requests);
                Interop.Range content = application.ActiveDocument.Content;
                // The pass 1 text is written without the pass 2 markup, so "Bonjour" is not bold
                // even though the HTML marks it bold.
                Assert.Equal("Bonjour monde\r", content.Text);
                Assert.Equal(0, Part(content, "Bonjour monde").Font.Bold);
            }
        }

        [Fact]
        public void AHighlightThatPass2SpreadsIsPutBackOnItsSourceWordAndTheFormattingAfterItIsKept()
        {
            // Pass 2 puts the yellow background on " ist toll" as well, although only "Acme" was
            // highlighted in the source.
            const string spread = "<span style=\"background-color:#FFFF00\">Acme</span><b><span style=\"background-color:#FFFF00\"> ist toll</span></b>";
            using (new FakeTranslationService((request, body) => Answer(request, "[Line-1]: Acme ist toll", spread)))
            {
                WordApplication application = WordJson.FromJson(@"{""body"":[{""runs"":[{""text"":""Acme"",""highlight"":7},{""text"":"" is great"",""bold"":true}]}]}", "/docs/Highlight.docx");
                AddinRunner runner = new AddinRunner("word");
                runner.Connect(application);
                DialogDriver.Run(IsProgress, () => runner.Click(PowerTranslate), language => DialogDriver.Click(language, "OK"));
                runner.Disconnect();

                Interop.Range content = application.ActiveDocument.Content;
                Assert.Equal("Acme ist toll\r", content.Text);
                Assert.Equal(new[] { 0, -1 }, new[] { Part(content, "Acme").Font.Bold, Part(content, " ist toll").Font.Bold });
                Assert.Equal(Interop.WdColorIndex.wdYellow, Part(content, "Acme").HighlightColorIndex);
                // The highlight goes back to "Acme" alone, while the bold that follows it in the
                // HTML stays on " ist toll".
                Assert.Equal(Interop.WdColorIndex.wdAuto, Part(content, " ist toll").HighlightColorIndex);
            }
        }

        [Fact]
        public void ClosingTheProgressWindowCancelsTheRunAndTheWindowStaysUntilItHasStopped()
        {
            using (ManualResetEventSlim release = new ManualResetEventSlim())
            using (new FakeTranslationService((request, body) =>
            {
                // Pass 1 answers only once the window was closed.
                if (request.EndsWith("/pass1", StringComparison.Ordinal))
                {
                    // The wait is capped at ten seconds, so the fake service cannot block forever
                    // if release is never set.
                    release.Wait(10000);
                }

                return Answer(request, "[Line-1]: Bonjour", null);
            }))
            {
                WordApplication application = WordJson.FromJson(@"{""body"":[{""runs"":[{""text"":""Hello""}]}]}", "/docs/Close.docx");
                AddinRunner runner = new AddinRunner("word");
                runner.Connect(application);
                // No IsProgress predicate is passed here, so the progress window is taken by its
                // own handler, after the language dialog.
                DialogDriver.Run(
                    () => runner.Click(PowerTranslate),
                    language => DialogDriver.Click(language, "OK"),
                    progress =>
                    {
                        progress.Close();
                        // The window must still be shown after Close, because the run has not
                        // stopped while pass 1 is still waiting.
                        Assert.True(progress.Visible);
                        release.Set();
                    });
                runner.Disconnect();

                // Pass 1 answers only after the close, and the cancelled run leaves the original
                // text in place.
                Assert.Equal("Hello\r", application.ActiveDocument.Content.Text);
            }
        }

        [Fact]
        public void SignedOutTheButtonOpensSettingsAndSendsNothing()
        {
            using (FakeTranslationService service = new FakeTranslationService((request, body) => new Dictionary<string, object> { { "state", "NeedsLogin" } }))
            {
                WordApplication application = WordJson.FromJson(Report, "/docs/SignedOut.docx");
                string before = WordJson.ToJson(application);
                AddinRunner runner = new AddinRunner("word");
                runner.Connect(application);
                DialogDriver.Run(() => runner.Click(PowerTranslate), settings => DialogDriver.Click(settings, "Cancel"));
                runner.Disconnect();

                // While signed out, only session GETs may be sent, and the document must be left
                // as it was.
                Assert.All(service.Requests, request => Assert.Equal("GET /v1/session", request));
                Assert.Equal(before, WordJson.ToJson(application));
            }
        }

        private static bool IsProgress(Form form)
        {
            return form.Text == "PowerBun Translation";
        }

        /// <summary>A signed-in session, the given pass 1 line block and pass 2 HTML.</summary>
        private static object Answer(string request, string lineBlock, string html)
        {
            // The session GET is matched exactly; any other request ending in /pass1 gets the line
            // block, and every remaining request gets the HTML.
            if (request == "GET /v1/session")
            {
                return new Dictionary<string, object> { { "state", "SignedIn" } };
            }

            return request.EndsWith("/pass1", StringComparison.Ordinal)
                ? new Dictionary<string, object> { { "lineBlock", lineBlock } }
                : new Dictionary<string, object> { { "html", html } };
        }

        private static string LogSince(string log, long length)
        {
            // Opening with FileShare.ReadWrite and seeking past the earlier length returns only
            // what was logged since then.
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(length, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        private static Interop.Range Part(Interop.Range story, string text)
        {
            // The range is a duplicate, so narrowing it leaves the story untouched. The first
            // ordinal match is used; for example, "세계" after "안녕하세요 " starts six characters into
            // the story.
            Interop.Range range = story.Duplicate;
            int start = story.Start + story.Text.IndexOf(text, StringComparison.Ordinal);
            range.SetRange(start, start + text.Length);
            return range;
        }
    }
}
