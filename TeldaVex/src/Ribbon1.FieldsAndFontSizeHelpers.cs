/*
 * Font-size ladder stepping and late-bound helpers that read text ranges and fonts from Office
 * objects and change font sizes, turning any COM or binding error into null, zero, false or an
 * unchanged size. TryScaleDynamicFont reads a font's Size, validates it with TryReadFontSize, asks
 * GetScaledFontSize for the next size and writes it back only when it differs. GetTextRange2 uses
 * GetDynamicTextRangeLength and SafeToInt so that it only hands out text ranges with at least one
 * character. Nested result types carry per-batch outcomes, and static fields hold a lock, a
 * case-insensitive set of presentation names and a logger.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Core;
using CalraTor.OfficeAddins.Core;

namespace TeldaVex
{
    public partial class Ribbon1
    {
        private static readonly object Translate2TargetLanguagePromptSync = new object();
        /// <summary>
        /// Names are compared ordinally and without case, so two spellings that differ only in
        /// letter case are one entry.
        /// </summary>
        private static readonly HashSet<string> Translate2TargetLanguagePromptedPresentations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly ComFileLogger Translate2UiLogger = new ComFileLogger("PPTX");

        // A set of common standard font sizes for normal presentation reading/editing.
        // This array is used as a reliable ladder for font size decrease / increase buttons.
        // Example:
        // click decrease repeatedly:
        // 28 -> 24 -> 20 -> 18 -> ...
        //
        // click increase repeatedly:
        // 18 -> 20 -> 24 -> 28 -> ...
        /// <summary>
        /// Ascending order is required. GetScaledFontSize moves by index, so the next entry must be
        /// the next larger size.
        /// </summary>
        private static readonly double[] StandardFontSizes = new double[]
        {
            4, 5, 6, 7, 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 24,
            28, 32, 36, 40, 44, 48, 54, 60, 66, 72, 80, 88, 96
        };

        /// <summary>
        /// Pairs a BatchResult with the integer index it was produced for.
        /// </summary>
        private sealed class IndexedBatchResult
        {
            internal IndexedBatchResult(int index, BatchResult result)
            {
                Index = index;
                Result = result;
            }

            internal int Index { get; }
            internal BatchResult Result { get; }
        }

        /// <summary>
        /// Built only through the three factories: success, skipped, or failure (neither Success
        /// nor Skipped, with ErrorMessage set). Skipped and failure keep the empty Updates from the
        /// constructor, so Updates is never null.
        /// </summary>
        private sealed class BatchResult
        {
            private BatchResult()
            {
                Updates = new Dictionary<int, string>();
            }

            internal bool Success { get; private set; }
            internal bool BestEffort { get; private set; }
            internal bool Skipped { get; private set; }
            internal string ErrorMessage { get; private set; }
            internal Dictionary<int, string> Updates { get; private set; }

            internal static BatchResult SuccessResult(Dictionary<int, string> updates, bool bestEffort)
            {
                return new BatchResult { Success = true, BestEffort = bestEffort, Updates = updates ?? new Dictionary<int, string>() };
            }

            internal static BatchResult SkippedResult()
            {
                return new BatchResult { Skipped = true };
            }

            internal static BatchResult FailureResult(string error)
            {
                return new BatchResult { ErrorMessage = error };
            }
        }

        /// <summary>
        /// Steps through StandardFontSizes one rung per unit of step, clamped to the ladder's ends,
        /// and switches to proportional scaling for large sizes. Example: 28 with step -1 finds
        /// rung 28 at index 15 and returns index 14, which is 24.
        /// </summary>
        private static double GetScaledFontSize(double currentFontSize, int step)
        {
            if (step == 0)
                return currentFontSize;

            // Large display text, such as hero titles, chart values, or KPI
            // numbers, should not suddenly collapse below 96pt. Once the text
            // is above 96pt, switch to proportional 20% stepping.
            if (currentFontSize > MaxStandardFontSize || Math.Abs(currentFontSize - MaxStandardFontSize) < FontSizeTolerance && step > 0)
            {
                double target = currentFontSize;

                // Each pass multiplies or divides once, so step -2 divides twice, never dropping
                // below MaxStandardFontSize or exceeding MaxOfficeFontSize.
                for (int i = 0; i < Math.Abs(step); i++)
                {
                    if (step > 0)
                        target = Math.Min(MaxOfficeFontSize, target * LargeFontScaleStep);
                    else
                        target = Math.Max(MaxStandardFontSize, target / LargeFontScaleStep);
                }

                return Math.Round(target, 0, MidpointRounding.AwayFromZero);
            }

            // Find the closest predefined size to the current text size.
            double nearestSize = StandardFontSizes
                .OrderBy(size => Math.Abs(size - currentFontSize))
                .First();

            // nearestSize comes from the array itself, so IndexOf always finds it.
            int currentIndex = Array.IndexOf(StandardFontSizes, nearestSize);
            int targetIndex = Math.Max(0, Math.Min(StandardFontSizes.Length - 1, currentIndex + step));

            // Force real movement even when current size is between two standard values.
            if (step > 0 && StandardFontSizes[targetIndex] <= currentFontSize)
                targetIndex = Math.Min(StandardFontSizes.Length - 1, targetIndex + 1);

            // Just above a rung, that rung is the first step down. From 19, the nearest rung is 18,
            // because OrderBy is stable and keeps the earlier of two equal distances. Step -1 then
            // gives 18, and step +1 gives 20.
            if (step < 0 && nearestSize < currentFontSize - FontSizeTolerance)
                targetIndex = Math.Max(0, currentIndex + step + 1);

            // At the bottom rung this cannot move, so 4 stepping down stays 4.
            if (step < 0 && StandardFontSizes[targetIndex] >= currentFontSize)
                targetIndex = Math.Max(0, targetIndex - 1);

            return StandardFontSizes[targetIndex];
        }

        /// <summary>
        /// Dynamic access late-binds the frame's TextRange property. A missing frame, a failed call
        /// or an empty range all give null.
        /// </summary>
        private static TextRange2 GetTextRange2(object textFrame2)
        {
            if (textFrame2 == null)
                return null;

            try
            {
                dynamic frame = textFrame2;
                TextRange2 textRange = frame.TextRange as TextRange2;
                if (textRange != null && SafeToInt(GetDynamicTextRangeLength(textRange)) > 0)
                    return textRange;
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// On failure this returns a boxed 0, which SafeToInt reads as an empty range.
        /// </summary>
        private static object GetDynamicTextRangeLength(TextRange2 textRange)
        {
            try
            {
                dynamic range = textRange;
                return range.Length;
            }
            catch
            {
                return 0;
            }
        }

        private static object GetDynamicFont(object targetObject)
        {
            if (targetObject == null)
                return null;

            try
            {
                dynamic target = targetObject;
                return target.Font;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false only when the font or its size cannot be used. It returns true when the
        /// size was written, or when the target equals the current size and nothing needs to
        /// change.
        /// </summary>
        private static bool TryScaleDynamicFont(object fontObject, int step)
        {
            if (fontObject == null || step == 0)
                return false;

            try
            {
                dynamic font = fontObject;
                object sizeValue = font.Size;

                if (!TryReadFontSize(sizeValue, out double currentFontSize) || currentFontSize <= 0)
                    return false;

                double targetFontSize = GetScaledFontSize(currentFontSize, step);
                // At the bottom rung with a negative step the target equals the current size, so
                // the write is skipped and the call still reports success.
                if (Math.Abs(targetFontSize - currentFontSize) < FontSizeTolerance)
                    return true;

                font.Size = targetFontSize;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryReadFontSize(object value, out double fontSize)
        {
            fontSize = 0;

            if (value == null)
                return false;

            try
            {
                // InvariantCulture makes string values parse with '.' as the decimal separator
                // whatever the user's locale is.
                fontSize = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // NaN, infinity, zero and negative sizes count as unreadable, so callers never
                // scale from them.
                return !double.IsNaN(fontSize) && !double.IsInfinity(fontSize) && fontSize > 0;
            }
            catch
            {
                return false;
            }
        }

        private static int SafeToInt(object value)
        {
            if (value == null)
                return 0;

            try
            {
                // Fractional values round to the nearest integer, with ties going to the even
                // number (2.5 becomes 2). Overflow or non-numeric input throws and falls into the
                // catch, which returns 0.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0;
            }
        }

        private static bool SafeToBool(object value)
        {
            if (value == null)
                return false;

            try
            {
                // Non-zero numbers become true. Text is accepted only as "True" or "False" in any
                // letter case, and any other input yields false.
                return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }
    }
}
