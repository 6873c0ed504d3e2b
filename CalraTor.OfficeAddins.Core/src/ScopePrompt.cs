using System;
using System.Linq;
using System.Windows.Forms;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// The scope dialog the Word and PowerPoint add-ins show before scaling or translating.
    /// </summary>
    public static class ScopePrompt
    {
        /// <summary>
        /// Modal scope picker with one button per value of TScope, plus Cancel. Returns the clicked
        /// value, or null on Cancel or when the dialog is closed another way.
        /// </summary>
        public static TScope? Show<TScope>(string title, string promptText) where TScope : struct, Enum
        {
            using (var form = new Form())
            using (var prompt = new Label())
            using (var buttons = new FlowLayoutPanel())
            using (var cancelButton = new Button())
            {
                form.Text = title;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new System.Drawing.Size(360, 105);
                UiAssets.ApplyTo(form);

                prompt.Dock = DockStyle.Top;
                prompt.Height = 42;
                prompt.Padding = new Padding(12, 12, 12, 0);
                prompt.Text = promptText;
                prompt.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

                buttons.Dock = DockStyle.Fill;
                buttons.FlowDirection = FlowDirection.LeftToRight;
                buttons.WrapContents = false;
                buttons.Padding = new Padding(12, 6, 12, 12);

                // The chosen scope travels back through form.Tag.
                foreach (TScope value in Enum.GetValues(typeof(TScope)).Cast<TScope>())
                {
                    var scopeButton = new Button { Text = value.ToString(), AutoSize = true, Tag = value };
                    scopeButton.Click += (s, _) =>
                    {
                        form.Tag = ((Button)s).Tag;
                        form.DialogResult = DialogResult.OK;
                    };
                    buttons.Controls.Add(scopeButton);
                }

                cancelButton.Text = "Cancel";
                cancelButton.AutoSize = true;
                cancelButton.DialogResult = DialogResult.Cancel;
                buttons.Controls.Add(cancelButton);
                form.CancelButton = cancelButton;

                // Buttons are added before the prompt so that, with docking, the Top-docked label
                // takes its strip first and the Fill panel gets the remainder.
                form.Controls.Add(buttons);
                form.Controls.Add(prompt);

                if (form.ShowDialog() != DialogResult.OK || !(form.Tag is TScope))
                {
                    return null;
                }

                return (TScope)form.Tag;
            }
        }
    }
}
