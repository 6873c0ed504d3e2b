using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace TeldaVex
{
    public partial class Ribbon1
    {
        private const double MaxStandardFontSize = 96;
        private const double LargeFontScaleStep = 1.2;
        private const double MaxOfficeFontSize = 4000;
        private const double FontSizeTolerance = 0.001;

        private enum GlobalFontScaleScope
        {
            Slide,
            Presentation
        }

        /// <summary>
        /// Step is +1 or -1 from the ribbon buttons. Exceptions are logged and shown to the user
        /// rather than propagated into the ribbon.
        /// </summary>
        private void ApplyGlobalFontScale(int step)
        {
            try
            {
                var application = HostContext.Application;
                var presentation = application?.ActivePresentation;
                if (presentation == null)
                {
                    MessageBox.Show("No active presentation is available for font scaling.", "CalraTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // A null scope means the dialog was cancelled or closed, so nothing is changed or
                // logged.
                var scope = PromptScope<GlobalFontScaleScope>("CalraTor Font Scaler", "Choose scope for font scaling:");
                if (scope == null)
                {
                    return;
                }

                Translate2UiLogger.Info($"Global font scaling started. Scope={scope.Value}, Step={step.ToString(CultureInfo.InvariantCulture)}");

                switch (scope.Value)
                {
                    case GlobalFontScaleScope.Slide:
                        var slide = GetCurrentSlide(application);
                        if (slide == null)
                        {
                            MessageBox.Show("No current slide is available for font scaling.", "CalraTor", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return;
                        }

                        ScaleSlideFonts(slide, step);
                        break;
                    default:
                        for (int i = 1; i <= presentation.Slides.Count; i++)
                        {
                            ScaleSlideFonts(presentation.Slides[i], step);
                        }

                        break;
                }

                Translate2UiLogger.Info($"Global font scaling completed. Scope={scope.Value}, Step={step.ToString(CultureInfo.InvariantCulture)}");
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Error("Global font scaling failed.", ex);
                MessageBox.Show(ex.Message, "CalraTor Font Scaling Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The slide shown in the window, as the selection's slide range gives it; null when
        /// nothing is selected (PowerPoint throws then).
        /// </summary>
        private static Slide GetCurrentSlide(Microsoft.Office.Interop.PowerPoint.Application application)
        {
            try
            {
                SlideRange slides = application.ActiveWindow.Selection.SlideRange;
                return slides != null && slides.Count > 0 ? slides[1] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Modal scope picker with one button per value of TScope, plus Cancel. Returns the clicked
        /// value, or null on Cancel or when the dialog is closed another way.
        /// </summary>
        private static TScope? PromptScope<TScope>(string title, string promptText) where TScope : struct, Enum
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
