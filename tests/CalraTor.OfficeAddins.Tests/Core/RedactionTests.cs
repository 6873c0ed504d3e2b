/*
 * Tests the redaction around line-batch requests. Rules and email redaction change both the text
 * and the prompt suffix, but the Line-N labels stay. Placeholders in a parsed reply turn back into
 * the original words. The rules must also survive a round trip through the env text, and reply
 * parsing must filter labels before updates reach lines by number.
 */
using System.Collections.Generic;
using System.Linq;
using CalraTor.OfficeAddins.Core;
using Xunit;

namespace CalraTor.OfficeAddins.Tests.Core
{
    public class RedactionTests
    {
        [Fact]
        public void RedactionReplacesRulesAndEmailsLeavesLabelsAndRestoresTheOriginals()
        {
            var settings = new RedactSettings { AutoRedactEmail = true };
            settings.Rules.Add(new RedactRule { Match = "Acme", Replacement = "Beta" });
            settings.Rules.Add(new RedactRule { Match = "Line", Replacement = string.Empty });
            // The rule for "Line" has an empty replacement. It must remove "Line" inside the text
            // and leave the Line-N labels untouched.
            const string batch = "Line-1: Acme mail jo@acme.com\r\nLine-2: Line of Acme";

            var prepared = RedactEngine.PrepareLineBatchRequest(batch, "Always keep Acme.", settings);

            Assert.True(prepared.Active);
            Assert.Equal("Always keep Beta.", prepared.RedactedPromptSuffix);
            Assert.DoesNotContain("Acme", prepared.RedactedText);
            Assert.DoesNotContain("jo@acme.com", prepared.RedactedText);
            Assert.DoesNotContain(" Line", prepared.RedactedText);
            Assert.StartsWith("Line-1: Beta mail ", prepared.RedactedText);
            Assert.Contains("\r\nLine-2: ", prepared.RedactedText);

            // A reply that keeps the placeholders gets the original text back.
            var updates = UpdateTextForm.ParseUpdatesForAutomation(prepared.RedactedText).ToDictionary(p => p.Key, p => p.Value);
            // The dictionary's own values are rewritten, which is why the same updates object is
            // checked right after.
            RedactEngine.RestoreMapInPlace(updates, prepared.RestoreEntries);
            Assert.Equal("Acme mail jo@acme.com", updates[1]);
            Assert.Equal("Line of Acme", updates[2]);

            Assert.False(RedactEngine.PrepareLineBatchRequest(batch, "Always keep Acme.", new RedactSettings()).Active);
        }

        [Fact]
        public void EnvExportThenImportGivesTheSameRulesAndALineWithoutEqualsIsRefused()
        {
            var settings = new RedactSettings { AutoRedactEmail = true };
            settings.Rules.Add(new RedactRule { Match = @"a=b\c", Replacement = "x" });
            settings.Rules.Add(new RedactRule { Match = " Acme ", Replacement = string.Empty });

            Assert.True(RedactEnvCodec.TryImportEnv(RedactEnvCodec.ExportEnv(settings), out var imported, out var error), error);
            Assert.True(imported.AutoRedactEmail);
            Assert.Equal(settings.Rules.Select(r => r.Match + "|" + r.Replacement), imported.Rules.Select(r => r.Match + "|" + r.Replacement));

            // The first two lines are well formed and the third has no '='. The error names that
            // third line by its 1-based number.
            Assert.False(RedactEnvCodec.TryImportEnv("AUTO_REDACT_EMAIL=true\r\nx=y\r\nbroken", out _, out error));
            Assert.Contains("line 3", error);
        }

        [Fact]
        public void ReplyParsingKeepsOnlyWellFormedLabelsAndAppliesThemToTheirLines()
        {
            // The reply mixes in chatter and a lowercase label with spaces around the colon. It
            // also has a lone "\n" line ending, a non-numeric label and a missing colon. The rest
            // are a repeated label, a number too large for int and a label with no matching line.
            const string reply = "Here you go:\r\nLine-1: Hola\n  line-2 : Mundo \r\nLine-x: bad\r\nLine-3 no colon\r\n"
                + "Line-1: again\r\nLine-99999999999: too large\r\nLine-5: unknown";

            var updates = UpdateTextForm.ParseUpdatesForAutomation(reply).ToDictionary(p => p.Key, p => p.Value);

            // Label case and spacing are tolerated and values are trimmed. The first Line-1 wins
            // over "again", and malformed or overflowing labels are dropped.
            Assert.Equal(new Dictionary<int, string> { { 1, "Hola" }, { 2, "Mundo" }, { 5, "unknown" } }, updates);
            var written = new Dictionary<int, string>();
            var lines = new List<TextLine>
            {
                new TextLine(1, "Hello", t => written[1] = t),
                new TextLine(2, "World", t => written[2] = t)
            };
            UpdateTextForm.ApplyUpdatesForAutomation(lines, updates);
            Assert.Equal(new Dictionary<int, string> { { 1, "Hola" }, { 2, "Mundo" } }, written);
        }
    }
}
