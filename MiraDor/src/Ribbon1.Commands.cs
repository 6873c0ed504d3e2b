/*
 * Carries out the Word ribbon commands: each internal Handle method forwards to a click-style
 * method with null event arguments. The two font-scaling buttons share ApplyGlobalFontScale, which
 * asks for a scope and then walks either the selection or every story of the active document. Text
 * ranges go through ScaleWordRangeFonts, which scales runs and then inline shapes, while floating
 * shapes go through ScaleWordShapeFonts, which recurses into groups and text boxes. A failure
 * inside a shape's text is logged and skipped, while any other exception ends the whole operation
 * with an error message box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using CalraTor.OfficeAddins.Core;
using Microsoft.Office.Tools.Ribbon;
using Word = Microsoft.Office.Interop.Word;

namespace MiraDor
{
    public partial class Ribbon1
    {
        private const string Translate2RegistryTracePath = @"Software\CalraTor\Support\OfficeAddins\DOCX\Translate2";

        private enum Translate2UnitKind
        {
            Paragraph,
            InlineSelection,
            ObjectText,
            Full
        }

        private enum Translate2SemanticKind
        {
            None,
            Superscript,
            Subscript
        }

        /// <summary>
        /// ScopePrompt.Show returns a nullable of this enum, and null means the prompt was
        /// dismissed.
        /// </summary>
        private enum GlobalFontScaleScope
        {
            Selection,
            Document
        }

        #region Ribbon handlers

        internal void HandleRibbonLoad()
        {
            // Passes null event arguments; Ribbon1_Load reads neither of them.
            Ribbon1_Load(this, null);
        }

        internal void HandlePowerTranslate()
        {
            Translate2Button_Click(this, null);
        }

        internal void HandleSetPrompt()
        {
            SetPromptButton_Click(this, null);
        }

        internal void HandleSettings()
        {
            OpenAiSettingsButton_Click(this, null);
        }

        internal void HandleGlobalFontScaleUp()
        {
            GlobalFontScaleUpButton_Click(this, null);
        }

        internal void HandleGlobalFontScaleDown()
        {
            GlobalFontScaleDownButton_Click(this, null);
        }
#endregion

        private void Ribbon1_Load(object sender, RibbonUIEventArgs e)
        {
            // The logo is read only so that its getter runs; the value is discarded.
            _ = UiAssets.RibbonLogoImage;
        }

        private void SetPromptButton_Click(object sender, RibbonControlEventArgs e)
        {
            PromptForm.ShowEditor();
        }

        private void OpenAiSettingsButton_Click(object sender, RibbonControlEventArgs e)
        {
            OpenAISettingsForm.ShowEditor();
        }

        private void GlobalFontScaleUpButton_Click(object sender, RibbonControlEventArgs e)
        {
            // The sign picks the direction: +1 for the up button, -1 for the down button, and
            // every scaled font is stepped by it.
            ApplyGlobalFontScale(+1);
        }

        private void GlobalFontScaleDownButton_Click(object sender, RibbonControlEventArgs e)
        {
            ApplyGlobalFontScale(-1);
        }

        private void ApplyGlobalFontScale(int step)
        {
            try
            {
                var application = HostContext.Application;
                // A null HostContext.Application also yields a null document through ?., so it
                // gets the same information box.
                var document = application?.ActiveDocument;
                if (document == null)
                {
                    MessageBox.Show("No active document is available for font scaling.", "PowerBun", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var scope = ScopePrompt.Show<GlobalFontScaleScope>("PowerBun Font Scaler", "Choose scope for font scaling:");
                if (scope == null)
                {
                    // Dismissing the prompt changes nothing and writes no log entry.
                    return;
                }

                Translate2UiLogger.Info($"Global font scaling started. Scope={scope.Value}, Step={step.ToString(CultureInfo.InvariantCulture)}");

                if (scope.Value == GlobalFontScaleScope.Selection)
                {
                    Word.Selection selection = application.Selection;
                    // Selection.Range holds the selected text only, so the selected floating
                    // shapes are scaled separately in the loop below.
                    ScaleWordRangeFonts(selection.Range, step, "Selection");
                    foreach (Word.Shape shape in selection.ShapeRange)
                    {
                        ScaleWordShapeFonts(shape, step, BuildTranslate2ShapePath(shape, "Selection.Shape"));
                    }
                }
                else
                {
                    ScaleWordDocumentFonts(document, step);
                }

                Translate2UiLogger.Info($"Global font scaling completed. Scope={scope.Value}, Step={step.ToString(CultureInfo.InvariantCulture)}");
            }
            catch (Exception ex)
            {
                Translate2UiLogger.Error("Global font scaling failed.", ex);
                MessageBox.Show(ex.Message, "PowerBun Font Scaling Failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Walks every story along NextStoryRange, as Translate does. Text frame stories are
        /// scaled through their text boxes among the floating shapes, so no text box is scaled
        /// twice.
        /// </summary>
        private void ScaleWordDocumentFonts(Word.Document document, int step)
        {
            // Keys come from BuildTranslate2RangeKey. Add returns false for a range already seen,
            // which ends that chain, so a range reached again is not scaled twice.
            HashSet<string> visitedStories = new HashSet<string>(StringComparer.Ordinal);
            foreach (Word.Range story in document.StoryRanges)
            {
                for (Word.Range storyRange = story; storyRange != null && visitedStories.Add(BuildTranslate2RangeKey(storyRange)); storyRange = storyRange.NextStoryRange)
                {
                    string path = "Story[" + GetTranslate2StoryTypeLabel(storyRange) + "]";
                    // Text frame stories are skipped here; their text is scaled through the text
                    // box shapes below.
                    if (storyRange.StoryType != Word.WdStoryType.wdTextFrameStory)
                    {
                        ScaleWordRangeFonts(storyRange, step, path);
                    }

                    foreach (Word.Shape shape in storyRange.ShapeRange)
                    {
                        ScaleWordShapeFonts(shape, step, BuildTranslate2ShapePath(shape, path + ".Shape"));
                    }
                }
            }
        }

        /// <summary>
        /// The text of the range run by run (table cells included), then its inline charts and
        /// SmartArt.
        /// </summary>
        private void ScaleWordRangeFonts(Word.Range range, int step, string path)
        {
            ScaleWordRunFonts(range, step);
            Word.InlineShapes inlineShapes = range.InlineShapes;
            // Word collections are 1-based, so i runs from 1 to Count inclusive.
            for (int i = 1; i <= inlineShapes.Count; i++)
            {
                ScaleWordInlineShapeFonts(inlineShapes[i], step, path + ".InlineShape[" + i.ToString(CultureInfo.InvariantCulture) + "]");
            }
        }

        /// <summary>
        /// Word reads a size that differs across a range as 9999999 (wdUndefined), which must never
        /// be taken for a size: a mixed range is scaled word by word, and a mixed word character by
        /// character, so each run steps from its own size.
        /// </summary>
        private static void ScaleWordRunFonts(Word.Range range, int step)
        {
            // A range that is all 12 pt reads 12 and is scaled in one call. A mix of 10 and 14 pt
            // reads 9999999 and falls through to the split below.
            if (!IsWordMixed(range.Font.Size))
            {
                TryScaleWordFontObject(range.Font, step);
                return;
            }

            Word.Words words = range.Words;
            // A range of one word that is still mixed skips this loop and is scaled character by
            // character.
            if (words.Count > 1)
            {
                for (int i = 1; i <= words.Count; i++)
                {
                    ScaleWordRunFonts(words[i], step);
                }

                return;
            }

            Word.Characters characters = range.Characters;
            for (int i = 1; i <= characters.Count; i++)
            {
                TryScaleWordFontObject(characters[i].Font, step);
            }
        }

        /// <summary>
        /// A floating shape: each member of a group, a text box's text, then a chart or SmartArt,
        /// which ScaleWordInlineShapeFonts reaches late-bound on any shape.
        /// </summary>
        private void ScaleWordShapeFonts(Word.Shape shape, int step, string path)
        {
            try
            {
                // A group scales each member and returns, so the group itself gets no text frame
                // pass and no inline-shape pass.
                if (shape.Type == Microsoft.Office.Core.MsoShapeType.msoGroup)
                {
                    foreach (Word.Shape item in shape.GroupItems)
                    {
                        ScaleWordShapeFonts(item, step, BuildTranslate2ShapePath(item, path + ".GroupItem"));
                    }

                    return;
                }

                // HasText is an int here, so any nonzero value counts as having text.
                if (shape.TextFrame.HasText != 0)
                {
                    ScaleWordRangeFonts(shape.TextFrame.TextRange, step, path + ".TextFrame");
                }
            }
            catch (Exception ex)
            {
                // Only the frame text is skipped; the call after the try still runs for this
                // shape.
                Translate2UiLogger.Warning("Shape text scaling skipped (" + path + "): " + ex.Message);
            }

            // Outside the try, so an exception from this call is not caught here and reaches
            // ApplyGlobalFontScale's handler.
            ScaleWordInlineShapeFonts(shape, step, path);
        }
    }
}
