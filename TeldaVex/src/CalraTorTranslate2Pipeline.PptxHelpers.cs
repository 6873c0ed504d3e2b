/*
 * Compares run formatting and reads font settings from late-bound objects, turning any failed
 * property read into a default (false, 0 or null) instead of an exception. The readers build on
 * SafeToInt and SafeToDouble, and ReadUnderline falls back on ReadBoolLikeProperty.
 */
using System;
using System.Drawing;

namespace TeldaVex
{
    internal sealed partial class CalraTorTranslate2Pipeline
    {
        #region Comparison / formatting

        /// <summary>
        /// Two nulls are equal through ReferenceEquals, but one null is not. Otherwise the five
        /// style flags must match and SpanStyle is compared ordinally, with null treated as empty.
        /// </summary>
        private static bool RunFormattingEquals(RunFormattingInfo left, RunFormattingInfo right) {
            if (ReferenceEquals(left, right)) { return true; }
            if (left == null || right == null) { return false; }
            if (left.Bold != right.Bold) {
                return false;
            }
            if (left.Italic != right.Italic) {
                return false;
            }
            if (left.Underline != right.Underline) {
                return false;
            }
            if (left.Strike != right.Strike) {
                return false;
            }
            if (left.DoubleStrike != right.DoubleStrike) {
                return false;
            }
            return string.Equals(left.SpanStyle ?? string.Empty, right.SpanStyle ?? string.Empty, StringComparison.Ordinal);
        }
        private bool ReadBoolLikeProperty(dynamic obj, string propertyName) {
            if (obj == null) {
                return false;
            }
            try {
                object target = obj;
                // The property is looked up by its name string through reflection. A missing or
                // failing member throws, which the catch turns into false.
                object value = target.GetType().InvokeMember(propertyName, System.Reflection.BindingFlags.GetProperty, null, target, null);
                if (value is bool b) {
                    return b;
                }
                // Non-bool values count as true when SafeToInt gives nonzero, so -1 yields true.
                return SafeToInt(value) != 0;
            }
            catch {
                return false;
            }
        }
        private double ReadDoubleProperty(dynamic obj, string propertyName) {
            if (obj == null) {
                return 0d;
            }
            try {
                object target = obj;
                object value = target.GetType().InvokeMember(propertyName, System.Reflection.BindingFlags.GetProperty, null, target, null);
                return SafeToDouble(value);
            }
            catch {
                return 0d;
            }
        }
        private bool ReadUnderline(dynamic font) {
            if (font == null) {
                return false;
            }
            try {
                // Any nonzero UnderlineStyle counts as underlined. If reading it throws, the plain
                // Underline property is tried instead.
                var underlineStyle = font.UnderlineStyle;
                return SafeToInt(underlineStyle) != 0;
            }
            catch {
                return ReadBoolLikeProperty(font, "Underline");
            }
        }
        private string ReadFontColorHex(dynamic font) {
            try {
                var fill = font.Fill;
                var foreColor = fill.ForeColor;
                int raw = SafeToInt(foreColor.RGB);
                // A zero RGB value returns null, just like a failed read.
                if (raw == 0) {
                    return null;
                }
                // FromOle converts the OLE color integer into a Color, which is then formatted as
                // uppercase #RRGGBB.
                var color = ColorTranslator.FromOle(raw);
                return $"#{color.R:X2}{color.G:X2}{color.B:X2}";
            }
            catch {
                return null;
            }
        }

        #endregion
    }
}
