/*
 * Modal WinForms editor for the service address, sign-in, model, target language, batch size,
 * selection trace and redaction rules, plus a standalone target-language prompt. The constructor
 * builds a two-column grid through AddSection and AddRow, then LoadSettings fills it from
 * OpenAISettingsStorage and RedactRulesStorage. Sign in and Sign out write the session token at
 * once, then refresh the state label by asking the service synchronously. Save parses and stores
 * the rules box before any other value and closes the dialog only when all of that succeeds.
 * Import and Export move rules between the box and .env text through RedactEnvCodec without
 * storing anything.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// The modal settings editor (Settings button, and whenever a translation needs sign-in) and
    /// the per-document target-language prompt. The editor is one grid of label and field rows
    /// under section titles, so a further part is an AddSection call and its AddRow calls.
    /// </summary>
    public sealed class OpenAISettingsForm : Form
    {
        /// <summary>
        /// Pairs of display text and pattern separated by '|'; the first pair is the dialogs'
        /// default.
        /// </summary>
        private const string EnvFileFilter = "Redaction rules (*.env)|*.env|All files (*.*)|*.*";

        /// <summary>
        /// Its RowCount doubles as the index of the next free row, which AddRow advances.
        /// </summary>
        private readonly TableLayoutPanel _rows = new TableLayoutPanel();
        private readonly TextBox _serviceAddress = new TextBox { Name = "ServiceAddress" };
        private readonly TextBox _account = new TextBox { Name = "Account" };
        private readonly TextBox _password = new TextBox { Name = "Password", UseSystemPasswordChar = true };
        private readonly Label _signInState = new Label { Name = "SignInState", AutoSize = true };
        private readonly TextBox _model = new TextBox { Name = "Model" };
        /// <summary>
        /// Built by the same factory as the prompt, so both offer
        /// OpenAISettingsStorage.TargetLanguages.
        /// </summary>
        private readonly ComboBox _targetLanguage = CreateLanguageList();
        /// <summary>
        /// Setting Value outside 1..1000 throws ArgumentOutOfRangeException, which is why
        /// LoadSettings clamps the stored size into this range.
        /// </summary>
        private readonly NumericUpDown _batchSize = new NumericUpDown { Name = "BatchSize", Minimum = 1, Maximum = 1000 };
        private readonly CheckBox _traceEnabled = new CheckBox { Name = "TraceEnabled", Text = "Keep a trace of Power Translate selections in the registry", AutoSize = true };
        private readonly CheckBox _tracePopupEnabled = new CheckBox { Name = "TracePopupEnabled", Text = "Show the selection trace in a window", AutoSize = true };
        /// <summary>
        /// The arrows step by 1000, and the int.MaxValue ceiling keeps the (int) cast in Save
        /// within range.
        /// </summary>
        private readonly NumericUpDown _traceMaxHistoryChars = new NumericUpDown { Name = "TraceMaxHistoryChars", Minimum = 1, Maximum = int.MaxValue, Increment = 1000 };
        private readonly CheckBox _autoRedactEmail = new CheckBox { Name = "AutoRedactEmail", Text = "Replace e-mail addresses before sending", AutoSize = true };
        /// <summary>
        /// Edited as match=replacement lines; TryReadRedactSettings parses this text, not any
        /// stored copy.
        /// </summary>
        private readonly TextBox _redactRules = new TextBox { Name = "RedactRules", Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 110 };

        private OpenAISettingsForm()
        {
            Text = "CalraTor Settings";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(580, 640);
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            UiAssets.ApplyTo(this);

            _rows.Dock = DockStyle.Fill;
            _rows.AutoScroll = true;
            _rows.Padding = new Padding(8);
            _rows.ColumnCount = 2;
            // Column 0 sizes to its widest label; column 1 takes all remaining width.
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            // Each call appends a row, so the order of these calls is the order on screen.
            AddSection("Translation service");
            AddRow("Service address:", _serviceAddress);
            AddRow("Account:", _account);
            AddRow("Password:", _password);
            // The two buttons and the state label share one row that spans both columns.
            FlowLayoutPanel signInButtons = new FlowLayoutPanel { AutoSize = true };
            signInButtons.Controls.Add(CreateButton("Sign in", SignInButton_Click));
            signInButtons.Controls.Add(CreateButton("Sign out", SignOutButton_Click));
            signInButtons.Controls.Add(_signInState);
            AddRow(null, signInButtons);

            AddSection("Translation");
            AddRow("Model:", _model);
            AddRow("Target language:", _targetLanguage);
            AddRow("Lines per batch:", _batchSize);

            AddSection("Selection trace");
            AddRow(null, _traceEnabled);
            AddRow(null, _tracePopupEnabled);
            AddRow("History limit (characters):", _traceMaxHistoryChars);

            AddSection("Redaction");
            AddRow(null, _autoRedactEmail);
            AddRow(null, new Label { Text = "Rules, one match=replacement per line:", AutoSize = true });
            AddRow(null, _redactRules);
            FlowLayoutPanel envButtons = new FlowLayoutPanel { AutoSize = true };
            envButtons.Controls.Add(CreateButton("Import...", ImportButton_Click));
            envButtons.Controls.Add(CreateButton("Export...", ExportButton_Click));
            AddRow(null, envButtons);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                Padding = new Padding(8),
                FlowDirection = FlowDirection.RightToLeft
            };
            // No click handler: its DialogResult closes the modal form with Cancel, and
            // CancelButton maps Esc to it.
            Button cancelButton = CreateButton("Cancel", null);
            cancelButton.DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(cancelButton);
            // Save has no DialogResult of its own; SaveButton_Click sets the form's result only
            // after everything is stored, so a rejected rule leaves the editor open.
            buttons.Controls.Add(CreateButton("Save", SaveButton_Click));
            CancelButton = cancelButton;

            // Docking lays out the last-added control first, so the bottom strip claims its 44
            // pixels and the Fill grid takes what remains; swapping these two lines would let the
            // grid cover the buttons.
            Controls.Add(_rows);
            Controls.Add(buttons);

            // Runs after every control exists, and it also asks the service for the session state,
            // so opening the editor waits on that call.
            LoadSettings();
        }

        /// <summary>
        /// Save stores every value shown; Cancel or closing the window keeps the stored ones. Sign in
        /// and Sign out take effect at once.
        /// </summary>
        public static void ShowEditor()
        {
            // A form shown with ShowDialog is not disposed when it closes, so the using block
            // disposes it.
            using (OpenAISettingsForm form = new OpenAISettingsForm())
            {
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Asks which language to translate into, offering the stored one. True once the choice
        /// is confirmed and stored; false when the user cancels or closes the window.
        /// </summary>
        public static bool ShowTargetTranslationLanguagePrompt()
        {
            using (Form form = new Form())
            using (Label label = new Label())
            using (ComboBox languages = CreateLanguageList())
            using (FlowLayoutPanel buttons = new FlowLayoutPanel())
            using (Button okButton = new Button())
            using (Button cancelButton = new Button())
            {
                form.Text = "Power Translate";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.ClientSize = new Size(360, 130);
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                UiAssets.ApplyTo(form);

                label.Text = "Translate this document into:";
                label.Location = new Point(12, 16);
                label.AutoSize = true;
                // Preselects the stored language, adding it to the list first if it is not
                // offered.
                SelectLanguage(languages, OpenAISettingsStorage.GetTargetLanguage());
                languages.Location = new Point(12, 42);
                languages.Width = 336;

                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 44;
                buttons.Padding = new Padding(8);
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Controls.Add(cancelButton);
                buttons.Controls.Add(okButton);
                // Enter confirms and Esc cancels.
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                form.Controls.Add(label);
                form.Controls.Add(languages);
                form.Controls.Add(buttons);

                // Cancel and closing the window both return false and store nothing.
                if (form.ShowDialog() != DialogResult.OK)
                {
                    return false;
                }

                // Stores the chosen item's text as the target language.
                OpenAISettingsStorage.SetTargetLanguage(Convert.ToString(languages.SelectedItem));
                return true;
            }
        }

        /// <summary>
        /// Adds a bold section title below the rows so far; the rows added after it belong to it.
        /// </summary>
        private void AddSection(string title)
        {
            // RowCount is read before AddRow advances it, so the first heading gets a top margin
            // of 3 and later ones 14, which separates sections.
            Label heading = new Label { Text = title, AutoSize = true, Margin = new Padding(3, _rows.RowCount == 0 ? 3 : 14, 3, 3) };
            heading.Font = new Font(heading.Font, FontStyle.Bold);
            AddRow(null, heading);
        }

        /// <summary>
        /// Without a label the field spans both columns.
        /// </summary>
        private void AddRow(string label, Control field)
        {
            // Post-increment: the first call places its field in row 0 and leaves RowCount at 1.
            int row = _rows.RowCount++;
            _rows.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Left plus right anchoring stretches the field across its cell.
            field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            if (label == null)
            {
                _rows.Controls.Add(field, 0, row);
                // Headings, check boxes, the rules box and button strips take the full width.
                _rows.SetColumnSpan(field, 2);
                return;
            }

            _rows.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            _rows.Controls.Add(field, 1, row);
        }

        /// <summary>
        /// A null handler is allowed for buttons that act only through DialogResult, such as
        /// Cancel.
        /// </summary>
        private static Button CreateButton(string text, EventHandler click)
        {
            Button button = new Button { Text = text, AutoSize = true };
            if (click != null)
            {
                button.Click += click;
            }

            return button;
        }

        private static ComboBox CreateLanguageList()
        {
            // DropDownList allows picking only listed items, which is why SelectLanguage adds a
            // stored name missing from the list.
            ComboBox languages = new ComboBox { Name = "TargetLanguage", DropDownStyle = ComboBoxStyle.DropDownList };
            languages.Items.AddRange(OpenAISettingsStorage.TargetLanguages);
            return languages;
        }

        /// <summary>
        /// A stored name that is not offered (entered by hand) is added, so saving keeps it.
        /// </summary>
        private static void SelectLanguage(ComboBox languages, string language)
        {
            if (!languages.Items.Contains(language))
            {
                languages.Items.Add(language);
            }

            languages.SelectedItem = language;
        }

        private void LoadSettings()
        {
            _serviceAddress.Text = OpenAISettingsStorage.GetServiceAddress();
            ShowSignInState();
            _model.Text = OpenAISettingsStorage.GetModel();
            SelectLanguage(_targetLanguage, OpenAISettingsStorage.GetTargetLanguage());
            // Math.Min and Math.Max clamp the stored size into the control's range: a stored 0
            // shows as 1 and 5000 as 1000.
            _batchSize.Value = Math.Max(_batchSize.Minimum, Math.Min(_batchSize.Maximum, OpenAISettingsStorage.GetBatchSize()));
            _traceEnabled.Checked = OpenAISettingsStorage.GetTranslate2SelectionTraceEnabled();
            _tracePopupEnabled.Checked = OpenAISettingsStorage.GetTranslate2SelectionTracePopupEnabled();
            _traceMaxHistoryChars.Value = OpenAISettingsStorage.GetTranslate2SelectionTraceMaxHistoryChars();

            RedactSettings redactSettings;
            string loadError;
            // Rules that cannot be read are shown empty; saving then replaces them.
            if (!RedactRulesStorage.TryLoad(out redactSettings, out loadError))
            {
                MessageBox.Show(loadError, "Redaction Rules", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // Runs whether or not loading succeeded.
            ShowRedactSettings(redactSettings);
        }

        /// <summary>
        /// Asks the service when a token is kept, so a session it no longer knows shows as signed
        /// out (the editor opens for that too); a check that fails shows its reason.
        /// </summary>
        private void ShowSignInState()
        {
            try
            {
                // Blocking on the UI thread does not deadlock, because GetSessionStatusAsync and
                // SendAsync await with ConfigureAwait(false), so their continuations do not need
                // this thread.
                OpenAIClient.SessionStatus status = OpenAIClient.GetSessionStatusAsync(CancellationToken.None).GetAwaiter().GetResult();
                _signInState.Text = status.State == OpenAIClient.SessionState.SignedIn ? "Signed in." : "Not signed in.";
            }
            catch (Exception ex)
            {
                // Errors such as an unset address or an unreachable service appear in the label in
                // place of a state.
                _signInState.Text = ex.Message;
            }
        }

        /// <summary>
        /// Signs in at the address in the field, which is stored first: the session belongs to that
        /// service. The client's awaits do not need this thread, so blocking on them is safe.
        /// </summary>
        private void SignInButton_Click(object sender, EventArgs e)
        {
            // SendAsync reads the address from storage, so it is stored here, and it stays stored
            // even if the editor is later cancelled.
            OpenAISettingsStorage.SetServiceAddress(_serviceAddress.Text.Trim());
            Cursor = Cursors.WaitCursor;
            try
            {
                // The account is trimmed but the password is sent as typed; SignInAsync stores the
                // returned token.
                OpenAIClient.SignInAsync(_account.Text.Trim(), _password.Text, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Sign in", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            // Runs after success or failure, so the label reflects whatever token is now kept.
            ShowSignInState();
        }

        private void SignOutButton_Click(object sender, EventArgs e)
        {
            // With no token, GetSessionStatusAsync returns NeedsLogin without calling the service,
            // so the label updates at once.
            OpenAISettingsStorage.SetSessionToken(null);
            ShowSignInState();
        }

        private void ShowRedactSettings(RedactSettings settings)
        {
            _autoRedactEmail.Checked = settings.AutoRedactEmail;
            StringBuilder rules = new StringBuilder();
            foreach (RedactRule rule in settings.Rules)
            {
                // Writes each rule as an escaped match=replacement line ending in CRLF, the same
                // shape TryReadRedactSettings reads back from the box.
                rules.Append(RedactRulesStorage.EscapeEnvValue(rule.Match)).Append('=')
                    .Append(RedactRulesStorage.EscapeEnvValue(rule.Replacement)).Append("\r\n");
            }

            _redactRules.Text = rules.ToString();
        }

        /// <summary>
        /// The rules box is read like an imported file, so a line without '=' is reported with its
        /// line number; the check box decides the e-mail setting.
        /// </summary>
        private bool TryReadRedactSettings(out RedactSettings settings)
        {
            string error;
            // Parses the box exactly as an imported file would be parsed.
            if (!RedactEnvCodec.TryImportEnv(_redactRules.Text, out settings, out error))
            {
                MessageBox.Show(this, error, "Redaction Rules", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // The check box overrides whatever e-mail setting the parse produced.
            settings.AutoRedactEmail = _autoRedactEmail.Checked;
            return true;
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            RedactSettings redactSettings;
            string saveError;
            // Rules are parsed and stored before any other value, so a bad line or a failed save
            // returns here with nothing else stored and the editor still open.
            if (!TryReadRedactSettings(out redactSettings))
            {
                return;
            }

            if (!RedactRulesStorage.TrySave(redactSettings, out saveError))
            {
                MessageBox.Show(this, saveError, "Redaction Rules", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The address and the model are trimmed; the target language is stored as the selected
            // item's text.
            OpenAISettingsStorage.SetServiceAddress(_serviceAddress.Text.Trim());
            OpenAISettingsStorage.SetModel(_model.Text.Trim());
            OpenAISettingsStorage.SetTargetLanguage(Convert.ToString(_targetLanguage.SelectedItem));
            // Cast from decimal; the control keeps the value within 1..1000.
            OpenAISettingsStorage.SetBatchSize((int)_batchSize.Value);
            OpenAISettingsStorage.SetTranslate2SelectionTraceEnabled(_traceEnabled.Checked);
            OpenAISettingsStorage.SetTranslate2SelectionTracePopupEnabled(_tracePopupEnabled.Checked);
            OpenAISettingsStorage.SetTranslate2SelectionTraceMaxHistoryChars((int)_traceMaxHistoryChars.Value);
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// An imported file replaces what the redaction section shows; nothing is stored until
        /// Save.
        /// </summary>
        private void ImportButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = EnvFileFilter })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                RedactSettings imported;
                string error;
                // Reads the chosen file as UTF-8 and parses it with the same codec as the rules
                // box.
                if (!RedactEnvCodec.TryImportEnv(File.ReadAllText(dialog.FileName, Encoding.UTF8), out imported, out error))
                {
                    MessageBox.Show(this, error, "Redaction Rules", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Replaces both the rules box and the e-mail check box with what the file held.
                ShowRedactSettings(imported);
            }
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            RedactSettings settings;
            // Exports what the box and check box show now, not what is stored; a box with a bad
            // line is reported and nothing is written.
            if (!TryReadRedactSettings(out settings))
            {
                return;
            }

            using (SaveFileDialog dialog = new SaveFileDialog { Filter = EnvFileFilter, FileName = "redact.env" })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // UTF8Encoding(false) writes the file without a byte-order mark.
                    File.WriteAllText(dialog.FileName, RedactEnvCodec.ExportEnv(settings), new UTF8Encoding(false));
                }
            }
        }
    }
}
