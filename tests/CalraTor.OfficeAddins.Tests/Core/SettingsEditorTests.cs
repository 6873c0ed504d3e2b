/*
 * Drives the settings, target-language and prompt dialogs through DialogDriver, then reads back
 * through the storage classes what each dialog stored, so every test checks the trip from a typed
 * value to a stored value. Each test first opens RegistrySnapshot scopes over the keys it writes.
 * The reads after a dialog closes depend on that dialog having finished its save or cancel by
 * then. Cancel paths run after a save, so there is a known value for them to leave in place.
 */
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using CalraTor.OfficeAddins.Tests.Support;
using Microsoft.Win32;
using Xunit;

namespace CalraTor.OfficeAddins.Tests.Core
{
    public class SettingsEditorTests
    {
        /// <summary>
        /// Subkeys of HKEY_CURRENT_USER, used by the snapshot scopes and by the deletion in the
        /// defaults test.
        /// </summary>
        private const string SettingsKey = @"Software\CalraTor\OpenAI";
        private const string RedactKey = @"Software\CalraTor\Redact";
        private const string PromptKey = @"Software\CalraTor\Prompt";

        [Fact]
        public void SettingsEditorSavesWhatIsTypedRefusesABrokenRuleAndCancelKeepsTheSavedValues()
        {
            // The editor's values are read back through OpenAISettingsStorage and
            // RedactRulesStorage, so both keys are held in snapshots for the whole run.
            using (new RegistrySnapshot(SettingsKey))
            using (new RegistrySnapshot(RedactKey))
            {
                // ShowEditor opens the dialog. The first handler fills and saves the editor, and
                // the second answers the message box that the first Save raises.
                DialogDriver.Run(
                    OpenAISettingsForm.ShowEditor,
                    editor =>
                    {
                        DialogDriver.Find<TextBox>(editor, "ServiceAddress").Text = "http://127.0.0.1:5123";
                        DialogDriver.Find<TextBox>(editor, "Model").Text = "test-model";
                        DialogDriver.Find<ComboBox>(editor, "TargetLanguage").SelectedItem = "English";
                        // Batch size 7 and trace limit 1234 differ from the defaults, so reading
                        // either back proves the value was saved.
                        DialogDriver.Find<NumericUpDown>(editor, "BatchSize").Value = 7;
                        DialogDriver.Find<CheckBox>(editor, "TraceEnabled").Checked = true;
                        DialogDriver.Find<NumericUpDown>(editor, "TraceMaxHistoryChars").Value = 1234;
                        DialogDriver.Find<CheckBox>(editor, "AutoRedactEmail").Checked = true;
                        var rules = DialogDriver.Find<TextBox>(editor, "RedactRules");
                        // The second line has no '=' and cannot be read as a rule, so Save must
                        // keep the editor open rather than store a partial list.
                        rules.Text = "Acme=Beta\r\nno separator";
                        // The message box refusing the rules is answered below; the editor stays open.
                        DialogDriver.Click(editor, "Save");
                        Assert.True(editor.Visible);
                        // With the broken line gone, one rule remains, Acme replaced by Beta,
                        // which the asserts below expect as the only saved rule.
                        rules.Text = "Acme=Beta\r\n";
                        DialogDriver.Click(editor, "Save");
                    },
                    refusal => DialogDriver.Click(refusal, "OK"));

                Assert.Equal("http://127.0.0.1:5123", OpenAISettingsStorage.GetServiceAddress());
                Assert.Equal("test-model", OpenAISettingsStorage.GetModel());
                Assert.Equal("English", OpenAISettingsStorage.GetTargetLanguage());
                Assert.Equal(7, OpenAISettingsStorage.GetBatchSize());
                Assert.True(OpenAISettingsStorage.GetTranslate2SelectionTraceEnabled());
                // The popup switch is never touched in the dialog, so it must still read false
                // after the save.
                Assert.False(OpenAISettingsStorage.GetTranslate2SelectionTracePopupEnabled());
                Assert.Equal(1234, OpenAISettingsStorage.GetTranslate2SelectionTraceMaxHistoryChars());
                Assert.True(RedactRulesStorage.TryLoad(out var saved, out _));
                Assert.True(saved.AutoRedactEmail);
                Assert.Equal("Acme", Assert.Single(saved.Rules).Match);
                Assert.Equal("Beta", saved.Rules[0].Replacement);

                // The second run starts from the saved state. The Model box must show test-model,
                // which shows the editor loads stored values.
                DialogDriver.Run(
                    OpenAISettingsForm.ShowEditor,
                    editor =>
                    {
                        Assert.Equal("test-model", DialogDriver.Find<TextBox>(editor, "Model").Text);
                        DialogDriver.Find<TextBox>(editor, "Model").Text = "other-model";
                        // Clearing the rules box and changing the model are both thrown away by
                        // Cancel, as the checks below confirm.
                        DialogDriver.Find<TextBox>(editor, "RedactRules").Text = string.Empty;
                        DialogDriver.Click(editor, "Cancel");
                    });

                Assert.Equal("test-model", OpenAISettingsStorage.GetModel());
                Assert.True(RedactRulesStorage.TryLoad(out saved, out _));
                Assert.Single(saved.Rules);
            }
        }

        [Fact]
        public void StoredSettingsFallBackToUsableDefaultsAndTheSessionTokenClears()
        {
            using (new RegistrySnapshot(SettingsKey))
            {
                // With throwOnMissingSubKey false, the delete does nothing if the key is absent.
                // Afterwards every getter has no stored value and must answer its default.
                Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
                Assert.Equal("Korean", OpenAISettingsStorage.GetTargetLanguage());
                Assert.Equal(25, OpenAISettingsStorage.GetBatchSize());
                Assert.Equal(string.Empty, OpenAISettingsStorage.GetServiceAddress());

                // A hand-entered limit of 0 would cut the trace history to nothing.
                OpenAISettingsStorage.SetTranslate2SelectionTraceMaxHistoryChars(0);
                Assert.Equal(400000, OpenAISettingsStorage.GetTranslate2SelectionTraceMaxHistoryChars());

                OpenAISettingsStorage.SetSessionToken("token-1");
                Assert.Equal("token-1", OpenAISettingsStorage.GetSessionToken());
                // Setting null after a token must clear it: the getter then answers an empty
                // string, not null.
                OpenAISettingsStorage.SetSessionToken(null);
                Assert.Equal(string.Empty, OpenAISettingsStorage.GetSessionToken());
            }
        }

        [Fact]
        public void LanguagePromptStoresTheChoiceAndAnswersFalseOnCancel()
        {
            using (new RegistrySnapshot(SettingsKey))
            {
                var confirmed = false;
                // The lambda captures the prompt's bool result so it can be checked after the
                // dialog has closed.
                DialogDriver.Run(
                    () => confirmed = OpenAISettingsForm.ShowTargetTranslationLanguagePrompt(),
                    prompt =>
                    {
                        DialogDriver.Find<ComboBox>(prompt, "TargetLanguage").SelectedItem = "English";
                        DialogDriver.Click(prompt, "OK");
                    });
                Assert.True(confirmed);
                Assert.Equal("English", OpenAISettingsStorage.GetTargetLanguage());

                DialogDriver.Run(
                    () => confirmed = OpenAISettingsForm.ShowTargetTranslationLanguagePrompt(),
                    prompt =>
                    {
                        // Korean is picked before Cancel so that any stored change would show. The
                        // prompt must answer false and leave English.
                        DialogDriver.Find<ComboBox>(prompt, "TargetLanguage").SelectedItem = "Korean";
                        DialogDriver.Click(prompt, "Cancel");
                    });
                Assert.False(confirmed);
                Assert.Equal("English", OpenAISettingsStorage.GetTargetLanguage());
            }
        }

        [Fact]
        public void PromptEditorSavesWhatIsTypedAndCancelKeepsIt()
        {
            using (new RegistrySnapshot(PromptKey))
            {
                DialogDriver.Run(
                    PromptForm.ShowEditor,
                    editor =>
                    {
                        // The text holds a CR LF pair, so the save must keep line breaks exactly.
                        DialogDriver.Find<TextBox>(editor, "PromptText").Text = "Keep product names.\r\nUse a formal tone.";
                        DialogDriver.Click(editor, "Save");
                    });
                Assert.Equal("Keep product names.\r\nUse a formal tone.", PromptStorage.GetPrompt());

                // Reopening shows the saved prompt. Typing "changed" and cancelling must leave
                // storage untouched.
                DialogDriver.Run(
                    PromptForm.ShowEditor,
                    editor =>
                    {
                        DialogDriver.Find<TextBox>(editor, "PromptText").Text = "changed";
                        DialogDriver.Click(editor, "Cancel");
                    });
                Assert.Equal("Keep product names.\r\nUse a formal tone.", PromptStorage.GetPrompt());
            }
        }
    }
}
