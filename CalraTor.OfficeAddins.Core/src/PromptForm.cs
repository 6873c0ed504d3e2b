using System.Drawing;
using System.Windows.Forms;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// The modal editor of the user's prompt suffix (Set Prompt).
    /// </summary>
    public static class PromptForm
    {
        /// <summary>
        /// Save stores the text as typed; Cancel or closing the window keeps the stored prompt.
        /// </summary>
        public static void ShowEditor()
        {
            using (Form form = new Form())
            using (Label label = new Label())
            using (TextBox promptText = new TextBox())
            using (FlowLayoutPanel buttons = new FlowLayoutPanel())
            using (Button saveButton = new Button())
            using (Button cancelButton = new Button())
            {
                form.Text = "Set Prompt";
                form.StartPosition = FormStartPosition.CenterScreen;
                form.ClientSize = new Size(560, 340);
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                UiAssets.ApplyTo(form);

                label.Dock = DockStyle.Top;
                label.Height = 36;
                label.Padding = new Padding(12, 12, 12, 0);
                label.Text = "Instructions added to every translation request:";

                promptText.Name = "PromptText";
                promptText.Multiline = true;
                promptText.AcceptsReturn = true;
                promptText.ScrollBars = ScrollBars.Vertical;
                promptText.Dock = DockStyle.Fill;
                promptText.Text = PromptStorage.GetPrompt();

                saveButton.Text = "Save";
                saveButton.DialogResult = DialogResult.OK;
                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                buttons.Dock = DockStyle.Bottom;
                buttons.Height = 44;
                buttons.Padding = new Padding(8);
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.Controls.Add(cancelButton);
                buttons.Controls.Add(saveButton);
                form.CancelButton = cancelButton;

                // The Fill control is added first so the docked label and buttons take their
                // edges before it fills the rest.
                form.Controls.Add(promptText);
                form.Controls.Add(buttons);
                form.Controls.Add(label);

                if (form.ShowDialog() == DialogResult.OK)
                {
                    PromptStorage.SetPrompt(promptText.Text);
                }
            }
        }
    }
}
