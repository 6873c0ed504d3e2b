/*
 * Copies a text run's font formatting into a Translate2CharacterStyle, reading each attribute in
 * its own try so one failed read is logged and leaves that field at its default while the others
 * are still read. A null run or an unreadable font returns the default style.
 */
using System;

namespace RentaZa {

	public partial class Ribbon1 {
		private static Translate2CharacterStyle Translate2ReadObjectCharacterStyle(Microsoft.Office.Core.TextRange2 runRange) {
			Translate2CharacterStyle style = new Translate2CharacterStyle();
			if (runRange == null) {
				return style;
			}

			// Held as dynamic so members resolve at run time; a member the font lacks throws into
			// that read's catch.
			dynamic objFont = null;
			try {
				objFont = runRange.Font;
			} catch (Exception ex) {
				Translate2LogBestEffortFailure("Pass2.SourceRun.Object font-read", ex);
				objFont = null;
			}
			if (objFont == null) {
				return style;
			}

			try { style.Bold = Translate2GetBoolVariant(objFont.Bold); } catch (Exception ex) { Translate2LogBestEffortFailure("Pass2.SourceRun.Object bold-read", ex); }
			try { style.Italic = Translate2GetBoolVariant(objFont.Italic); } catch (Exception ex) { Translate2LogBestEffortFailure("Pass2.SourceRun.Object italic-read", ex); }
			// Underline is read from UnderlineStyle first; the plain Underline flag is read only
			// when that read threw.
			bool hasUnderlineStyle = false;
			try {
				style.Underline = Translate2IsOfficeUnderlineEnabled(objFont.UnderlineStyle);
				hasUnderlineStyle = true;
			} catch (Exception ex) { Translate2LogBestEffortFailure("Pass2.SourceRun.Object underline-style-read", ex); }
			if (!hasUnderlineStyle) {
				try { style.Underline = Translate2GetBoolVariant(objFont.Underline); } catch (Exception ex) { Translate2LogBestEffortFailure("Pass2.SourceRun.Object underline-read", ex); }
			}
			try {
				// Reads short-circuit left to right, so the first true stops further reads; any
				// throw sets false unlogged.
				style.Strike = Translate2GetBoolVariant(objFont.Strike) || Translate2GetBoolVariant(objFont.Strikethrough) || Translate2GetBoolVariant(objFont.StrikeThrough);
			} catch {
				style.Strike = false;
			}
			try { style.FontSizePt = Translate2TryGetDouble(objFont.Size); } catch (Exception ex) { Translate2LogBestEffortFailure("Pass2.SourceRun.Object size-read", ex); }
			try {
				// If Fill or ForeColor is null, null is formatted; only a throw falls back to
				// Color.
				dynamic colorObj = (objFont.Fill != null && objFont.Fill.ForeColor != null)
					? objFont.Fill.ForeColor.RGB
					: null;
				style.FontColorHex = Translate2TryFormatOleColorHex(colorObj);
			} catch {
				try { style.FontColorHex = Translate2TryFormatOleColorHex(objFont.Color); } catch (Exception ex) { Translate2LogBestEffortFailure("Pass2.SourceRun.Object color-read-fallback", ex); }
			}

			return style;
		}
	}
}
