/*
 * Calls the client and settings classes directly against the service started by
 * TranslationServiceFixture. The tests cover signing in and out through the settings editor, pass
 * 1 labels with inline tokens, pass 2 HTML whose visible text must match the locked text, the
 * older TranslateAsync reply parsed by UpdateTextForm, and the messages of failed calls. Each test
 * runs inside a fixture, which restores the service address and session token on Dispose. Status
 * reads the session state by blocking on the asynchronous call.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using CalraTor.OfficeAddins.Tests.Support;
using Xunit;

namespace CalraTor.OfficeAddins.Tests.Service
{
    public class TranslationClientTests
    {
        [Fact]
        public void SettingsEditorSignsInAndOutAndTheSessionNeedsLoginWithoutAKnownToken()
        {
            // signIn: false leaves the token cleared, so the session starts out needing a login.
            using (var service = new TranslationServiceFixture(signIn: false))
            {
                Assert.Equal(OpenAIClient.SessionState.NeedsLogin, Status());
                OpenAISettingsStorage.SetSessionToken("unknown-token");
                Assert.Equal(OpenAIClient.SessionState.NeedsLogin, Status());
                // Clearing the address makes the editor's ServiceAddress box the only source of
                // it, which is checked after the editor closes.
                OpenAISettingsStorage.SetServiceAddress(null);

                // The refusal box opens inside the editor's answer; DialogDriver posts answers to
                // the form, so this nested box gets the second answer.
                DialogDriver.Run(
                    OpenAISettingsForm.ShowEditor,
                    editor =>
                    {
                        DialogDriver.Find<TextBox>(editor, "ServiceAddress").Text = service.Address;
                        DialogDriver.Find<TextBox>(editor, "Account").Text = "tester";
                        // No password: the service refuses and the message box below says why.
                        DialogDriver.Click(editor, "Sign in");
                        Assert.Equal("Not signed in.", DialogDriver.Find<Label>(editor, "SignInState").Text);
                        DialogDriver.Find<TextBox>(editor, "Password").Text = "secret";
                        DialogDriver.Click(editor, "Sign in");
                        Assert.Equal("Signed in.", DialogDriver.Find<Label>(editor, "SignInState").Text);
                        // Cancel closes the editor, yet the address and the session are still kept
                        // afterwards, as the asserts below show.
                        DialogDriver.Click(editor, "Cancel");
                    },
                    refusal => DialogDriver.Click(refusal, "OK"));

                Assert.Equal(service.Address, OpenAISettingsStorage.GetServiceAddress());
                Assert.Equal(OpenAIClient.SessionState.SignedIn, Status());

                DialogDriver.Run(
                    OpenAISettingsForm.ShowEditor,
                    editor =>
                    {
                        DialogDriver.Click(editor, "Sign out");
                        Assert.Equal("Not signed in.", DialogDriver.Find<Label>(editor, "SignInState").Text);
                        DialogDriver.Click(editor, "Cancel");
                    });

                // Signing out leaves an empty token, not null.
                Assert.Equal(string.Empty, OpenAISettingsStorage.GetSessionToken());
                Assert.Equal(OpenAIClient.SessionState.NeedsLogin, Status());
            }
        }

        [Fact]
        public void Pass1ReturnsEachLabelOnceWithTokensKept()
        {
            using (new TranslationServiceFixture())
            {
                // The lines carry a superscript token, a link token whose URL holds an escaped
                // "]", a __PB_LF10__ marker and a subscript token, all of which must come back
                // unchanged.
                string lineBlock =
                    "[Line-1]: Hello world[[SUP:2]]\r\n" +
                    "[Line-2]: See [[LINK:https://example.com/a\\]b]]the report[[/LINK]]__PB_LF10__total\r\n" +
                    "[Line-3]: H[[SUB:2]]O";

                string reply = new CalraTorV2Client()
                    .TranslatePass1Async("auto", "Korean", lineBlock, "", "", "xlsx-test", CancellationToken.None)
                    .GetAwaiter().GetResult();

                // The reply is split on CRLF or LF, and only lines that match a label are kept.
                var labels = reply.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                    .Select(line => Regex.Match(line, @"^\s*\[Line-(?<num>\d+)\]\s*:\s?(?<text>.*)$"))
                    .Where(m => m.Success)
                    .ToList();
                // Each label appears once and in the order sent.
                Assert.Equal(new[] { "1", "2", "3" }, labels.Select(m => m.Groups["num"].Value));
                Assert.Equal("안녕하세요 세계[[SUP:2]]", labels[0].Groups["text"].Value);
                Assert.Equal("보기 [[LINK:https://example.com/a\\]b]]그 보고서[[/LINK]]__PB_LF10__합계", labels[1].Groups["text"].Value);
                Assert.Equal("H[[SUB:2]]O", labels[2].Groups["text"].Value);
            }
        }

        [Fact]
        public void Pass2VisibleTextEqualsLockedText()
        {
            using (new TranslationServiceFixture())
            {
                const string locked = "안녕하세요 <세계> & 보고서[[SUP:1]]";
                string html = new OpenAIClient("test-model")
                    .FormatPass2Async(locked, "<b>Hello</b> <span style=\"color:#FF0000;\">world &amp; report</span>", CancellationToken.None)
                    .GetAwaiter().GetResult();

                Assert.StartsWith("<b>", html);
                Assert.Contains("<span style=\"color:#FF0000;\">", html);
                // Removing tags and decoding entities must give the locked text. Its "<" and "&"
                // must therefore come back escaped, or the tag regex would strip "<세계>".
                Assert.Equal(locked, WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]*>", string.Empty)));
            }
        }

        [Fact]
        public void LegacyReplyParsesIntoTheBatchLines()
        {
            using (new TranslationServiceFixture())
            {
                // This prompt uses the older "Line-N: text" labels without brackets.
                string prompt =
                    "Translate the provided Line-XXX entries into Korean. Output only translated Line-XXX lines in the same numbering.\r\n\r\n" +
                    "Keep names.\r\n\r\n" +
                    "Line-1: Hello world\r\nLine-2: red book";

                string reply = new OpenAIClient("test-model").TranslateAsync(prompt, "xlsx-test", CancellationToken.None).GetAwaiter().GetResult();

                // The parsed pairs are keyed by line number.
                var updates = UpdateTextForm.ParseUpdatesForAutomation(reply).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
                Assert.Equal(2, updates.Count);
                Assert.Equal("안녕하세요 세계", updates[1]);
                Assert.Equal("빨간 책", updates[2]);
            }
        }

        [Fact]
        public void CallsThrowWithTheReasonWhenRefusedWithoutAddressOrWithTheServiceStopped()
        {
            using (var service = new TranslationServiceFixture())
            {
                var client = new CalraTorV2Client();

                // An unknown token makes the service refuse, and the exception message carries
                // both the refusal and its reason.
                OpenAISettingsStorage.SetSessionToken("unknown-token");
                var refused = Assert.ThrowsAny<Exception>(() => client.FormatPass2Async("a", "a", CancellationToken.None).GetAwaiter().GetResult());
                Assert.Contains("refused", refused.Message);
                Assert.Contains("Not signed in", refused.Message);

                // Killing the service process makes the next call fail with a could-not-be-reached
                // message.
                service.StopService();
                var stopped = Assert.ThrowsAny<Exception>(() => OpenAIClient.GetSessionStatusAsync(CancellationToken.None).GetAwaiter().GetResult());
                Assert.Contains("could not be reached", stopped.Message);

                // With no address set, the message names the missing address.
                OpenAISettingsStorage.SetServiceAddress(null);
                var noAddress = Assert.ThrowsAny<Exception>(() => client.FormatPass2Async("a", "a", CancellationToken.None).GetAwaiter().GetResult());
                Assert.Contains("address is not set", noAddress.Message);
            }
        }

        private static OpenAIClient.SessionState Status()
        {
            // Blocks on the asynchronous status call and keeps only its State.
            return OpenAIClient.GetSessionStatusAsync(CancellationToken.None).GetAwaiter().GetResult().State;
        }
    }
}
