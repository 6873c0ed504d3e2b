/*
 * Scales the fonts of the current slide, or of every slide in the active presentation, by a step
 * after asking the user for the scope. ApplyGlobalFontScale checks for a presentation, takes the
 * scope, resolves the slide through GetCurrentSlide when needed, and hands each slide to
 * ScaleSlideFonts, logging the start and the end.
 */
using System;
using System.Globalization;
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

        /// <summary>
        /// The choices offered by the scope prompt; any value other than Slide takes the
        /// whole-presentation branch.
        /// </summary>
        private enum GlobalFontScaleScope
        {
            Slide,
            Presentation
        }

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

                // A null result means the prompt gave no choice, and the method returns without
                // logging or changing anything.
                var scope = ScopePrompt.Show<GlobalFontScaleScope>("CalraTor Font Scaler", "Choose scope for font scaling:");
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
                        // Slides are indexed from 1 to Count, so the loop covers every slide once.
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
                // Any exception, from the prompt or from a slide, is logged and shown; slides
                // already scaled before the failure stay changed.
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
                // Index 1 is the first slide of the range, since PowerPoint collections count from
                // 1; with several slides selected only the first is used.
                return slides != null && slides.Count > 0 ? slides[1] : null;
            }
            catch
            {
                // Any other failure while reading the selection also ends as null.
                return null;
            }
        }
    }
}
