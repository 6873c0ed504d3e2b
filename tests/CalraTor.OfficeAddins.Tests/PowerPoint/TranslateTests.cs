/*
 * Runs the PowerPoint translate button end to end on in-memory presentations built with the Deck
 * helpers, answering the language prompt, the scope prompt, the progress window and any error box
 * through DialogDriver. Each test connects a presentation, clicks the button and then checks which
 * spans changed text or format. The first test talks to the service started by
 * TranslationServiceFixture. The others use FakeTranslationService, whose answer function goes
 * through Reply to force a short pass 1 reply, a mismatched pass 2 reply, a held-back pass 1 or a
 * signed-out session.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Tests.Support;
using StandIn.Office;
using StandIn.PowerPoint;
using Xunit;
using static CalraTor.OfficeAddins.Tests.PowerPoint.Deck;

namespace CalraTor.OfficeAddins.Tests.PowerPoint
{
    public class TranslateTests
    {
        /// <summary>
        /// Control id handed to connection.Click to start the translate run.
        /// </summary>
        private const string PowerTranslate = "CalraTorTranslate2Button";

        [Fact]
        public void PowerTranslateOnTheShownSlideTranslatesTextTablesNotesAndChartsKeepingTheirFormatting()
        {
            var title = Box(Span("Sales report", 40, f => f.Bold = true));
            // The "\r" at the start of the fifth span starts a second paragraph, and the
            // superscript "2" and the linked "more" test that inline formatting survives
            // translation.
            var body = Box(
                Span("the ", 18), Span("new", 18, f => f.Bold = true), Span(" market", 18), Span("2", 18, f => f.BaselineOffset = 0.3),
                Span("\rsee ", 14), Span("more", 14, f => f.LinkAddress = "https://example.com"));
            var cell = Box(Span("Total", 12));
            var chart = new SlideShape { Chart = new ChartData { Title = new List<TextSpan> { Span("Sales", 14) } } };
            var notes = Box(Span("hello world", 12));
            var other = Box(Span("new plan", 20));
            var underlined = Box(Span("new", 18, f => f.UnderlineStyle = 2), Span(" plan", 18));
            var shown = Slide(title, body, Table(new[] { cell }), chart, underlined);
            shown.Notes = new List<SlideShape> { notes };
            // The second slide is not the shown one, so the "Slide" scope must leave its text
            // alone (checked for other below).
            var presentation = new PresentationDocument { FullName = "/decks/job.pptx", Slides = { shown, Slide(other) } };

            // The snapshot restores every value of the settings key, not only the address and
            // token that the fixture puts back. Since using blocks dispose inner first, it runs
            // after the fixture.
            using (new RegistrySnapshot(@"Software\CalraTor\OpenAI"))
            using (new TranslationServiceFixture())
            using (var connection = Connect(presentation))
            {
                // IsProgress lets the progress window close without an answer; the remaining
                // answers go in order to the language prompt and then the scope prompt.
                DialogDriver.Run(
                    IsProgress,
                    () => connection.Click(PowerTranslate),
                    Language("Korean"),
                    scope => DialogDriver.Click(scope, "Slide"));
            }

            Assert.Equal("매출 보고서", Text(title));
            // Every span of the translated title must still be bold at size 40, not only the first
            // one.
            Assert.True(title.Text.All(span => span.Format.Bold && span.Format.Size == 40));
            // The paragraph break is kept between the two translated paragraphs.
            Assert.Equal("그 새로운 시장2\r보기 더", Text(body));
            Assert.Contains(body.Text, span => span.Format.Bold);
            Assert.Equal("2", body.Text.Single(span => span.Format.BaselineOffset > 0).Text);
            Assert.Equal("더", body.Text.Single(span => span.Format.LinkAddress == "https://example.com").Text);
            Assert.Equal("합계", Text(cell));
            Assert.Equal("매출", string.Concat(chart.Chart.Title.Select(span => span.Text)));
            Assert.Equal("안녕하세요 세계", Text(notes));
            Assert.Equal("new plan", Text(other));
            // A single underline (2), not words only (1).
            Assert.Equal(new[] { "새로운", " 계획" }, underlined.Text.Select(span => span.Text));
            // The underline stays on the translated first word, and the second span keeps style 0.
            Assert.Equal(new[] { 2, 0 }, underlined.Text.Select(span => span.Format.UnderlineStyle));
        }

        [Fact]
        public void AMissingLineInThePass1ReplyWritesNothing()
        {
            var first = Box(Span("Alpha", 18));
            var second = Box(Span("Beta", 18));
            var presentation = new PresentationDocument { FullName = "/decks/missing.pptx", Slides = { Slide(first, second) } };

            // Pass 1 returns only Line-1 although two boxes were sent, which must fail the whole
            // run.
            using (var service = new FakeTranslationService((request, body) => Reply(request, "[Line-1]: ALPHA", null)))
            using (var connection = Connect(presentation))
            {
                DialogDriver.Run(
                    IsProgress,
                    () => connection.Click(PowerTranslate),
                    Language("English"),
                    scope => DialogDriver.Click(scope, "Presentation"),
                    error =>
                    {
                        // error.Text is the title of the error form that appears as the third
                        // dialog.
                        Assert.Equal("CalraTor Translate Failed", error.Text);
                        DialogDriver.Click(error, "OK");
                    });

                // The run must stop before the pass 2 request, which FakeTranslationService would
                // record as method plus path.
                Assert.DoesNotContain("POST /v2/format/pass2", service.Requests);
            }

            Assert.Equal("Alpha", Text(first));
            Assert.Equal("Beta", Text(second));
        }

        [Fact]
        public void APass2ReplyWhoseTextDiffersFromTheLockedTextFallsBackToPlainText()
        {
            var box = Box(Span("plain ", 18), Span("bold", 18, f => f.Bold = true));
            var presentation = new PresentationDocument { FullName = "/decks/pass2.pptx", Slides = { Slide(box) } };

            // Upper makes pass 1 succeed, but pass 2 returns HTML whose visible text differs from
            // the pass 1 result.
            using (new FakeTranslationService((request, body) => Reply(request, Upper(body), "<b>something else</b>")))
            using (var connection = Connect(presentation))
            {
                DialogDriver.Run(
                    IsProgress,
                    () => connection.Click(PowerTranslate),
                    Language("English"),
                    scope => DialogDriver.Click(scope, "Presentation"));
            }

            // The pass 1 text is written, but the bold from the pass 2 HTML is not.
            Assert.Equal("PLAIN BOLD", Text(box));
            Assert.DoesNotContain(box.Text, span => span.Format.Bold);
        }

        [Fact]
        public void CancelOrClosingTheWindowStopsTheRunBeforePass3()
        {
            // The close box's close is refused while the run goes on, so the window outlives it.
            var stops = new Dictionary<string, System.Action<Form>>
            {
                { "cancel", progress => DialogDriver.Click(progress, "Cancel") },
                { "close", progress => { progress.Close(); Assert.True(progress.Visible); } }
            };
            // Each way of stopping runs on its own presentation with its own fake service.
            foreach (var stop in stops)
            {
                var box = Box(Span("Alpha", 18));
                var presentation = new PresentationDocument { FullName = "/decks/" + stop.Key + ".pptx", Slides = { Slide(box) } };
                using (var release = new ManualResetEventSlim())
                {
                    using (var service = new FakeTranslationService((request, body) =>
                    {
                        // Pass 1 answers only once the run was canceled.
                        if (request.EndsWith("/pass1"))
                        {
                            // Waits at most 10 seconds, so a stop that never comes cannot hang the
                            // test.
                            release.Wait(10000);
                        }

                        return Reply(request, "[Line-1]: ALPHA", null);
                    }))
                    using (var connection = Connect(presentation))
                    {
                        // No IsProgress here, so the progress window is the third form that is
                        // answered, and its answer does the stopping.
                        DialogDriver.Run(
                            () => connection.Click(PowerTranslate),
                            Language("English"),
                            scope => DialogDriver.Click(scope, "Presentation"),
                            progress =>
                            {
                                stop.Value(progress);
                                // The event is set only after the stop, so the pass 1 reply
                                // reaches a run that is already canceled.
                                release.Set();
                            });
                    }
                }

                Assert.Equal("Alpha", Text(box));
            }
        }

        [Fact]
        public void SignedOutPowerTranslateOpensSettingsAndSendsNothing()
        {
            var box = Box(Span("Alpha", 18));
            var presentation = new PresentationDocument { FullName = "/decks/signedout.pptx", Slides = { Slide(box) } };

            // Every request, the session check included, is answered with NeedsLogin.
            using (var service = new FakeTranslationService((request, body) => new Dictionary<string, object> { { "state", "NeedsLogin" } }))
            using (var connection = Connect(presentation))
            {
                // The only form expected is the settings editor; canceling it ends the run.
                DialogDriver.Run(() => connection.Click(PowerTranslate), settings => DialogDriver.Click(settings, "Cancel"));
                // The settings editor asks for the session state too; nothing else is sent.
                Assert.All(service.Requests, request => Assert.Equal("GET /v1/session", request));
            }

            Assert.Equal("Alpha", Text(box));
        }

        /// <summary>The progress window closes itself, often before the dialog driver looks.</summary>
        private static bool IsProgress(Control control)
        {
            // Recurses through child controls, so a ProgressBar nested inside panels still marks
            // its form.
            return control is ProgressBar || control.Controls.Cast<Control>().Any(IsProgress);
        }

        private static System.Action<Form> Language(string language)
        {
            // Selects the language by item in the TargetLanguage combo box, then confirms with OK.
            return prompt =>
            {
                DialogDriver.Find<ComboBox>(prompt, "TargetLanguage").SelectedItem = language;
                DialogDriver.Click(prompt, "OK");
            };
        }

        private static object Reply(string request, string pass1, string pass2)
        {
            // Chooses by path suffix: the session check reads signed in, pass 1 gets the given
            // lineBlock, and every other path gets the pass 2 html.
            return request.EndsWith("/v1/session") ? new Dictionary<string, object> { { "state", "SignedIn" } }
                : request.EndsWith("/pass1") ? new Dictionary<string, object> { { "lineBlock", pass1 } }
                : (object)new Dictionary<string, object> { { "html", pass2 } };
        }

        /// <summary>Each "[Line-N]: text" of a pass 1 request, upper-cased.</summary>
        private static string Upper(Dictionary<string, object> body)
        {
            // Returns null when there is no body or no lineBlock, which is the case for the
            // session check. The regex '.' stops at a line end, so each label line is upper-cased
            // on its own, for example "[Line-1]: Alpha" becomes "[Line-1]: ALPHA".
            return body == null || !body.ContainsKey("lineBlock") ? null : Regex.Replace((string)body["lineBlock"], @"\]: (.*)", m => "]: " + m.Groups[1].Value.ToUpperInvariant());
        }

    }
}
