/*
 * Checks Word inline shapes for charts and SmartArt, rewrites chart series category (X) values,
 * turns inline tokens back into line-break characters, and reads a range's font shading colour.
 * Most COM failures are caught and turned into false or a silent no-op.
 */
using Microsoft.Office.Interop.Word;
using System;

namespace MiraDor;

public partial class Ribbon1
{
    private static bool Translate2InlineShapeHasChart(dynamic inlineShape)
    {
        try
        {
            // Short-circuits: Chart is only read once HasChart converts to true, and any COM
            // exception yields false.
            return inlineShape != null && Translate2ToBool(inlineShape.HasChart) && inlineShape.Chart != null;
        }
        catch
        {
            return false;
        }
    }

    private static bool Translate2InlineShapeHasSmartArt(dynamic inlineShape)
    {
        try
        {
            return inlineShape != null && Translate2ToBool(inlineShape.HasSmartArt) && inlineShape.SmartArt != null;
        }
        catch
        {
            return false;
        }
    }

    private static void Translate2SetSeriesXValue(dynamic series, int index, string? value)
    {
        try
        {
            var current = series.XValues as Array;
            if (current == null)
            {
                return;
            }
            // The index is checked against the array's own bounds, which a COM array may start at
            // 1 rather than 0.
            if (index < current.GetLowerBound(0) || index > current.GetUpperBound(0))
            {
                return;
            }
            int length = current.Length;
            int lower = current.GetLowerBound(0);
            // Copies into a zero-based array, so with lower bound 1 and index 3 the value lands in
            // copy[2].
            var copy = new object[length];
            for (int i = 0; i < length; i++)
            {
                copy[i] = current.GetValue(lower + i);
            }
            // A null value is written as an empty string.
            copy[index - lower] = value ?? string.Empty;
            series.XValues = copy;
        }
        catch
        {
        }
    }

    private static void Translate2SetSeriesXValues(dynamic series, string? value)
    {
        try
        {
            // Assigns one string to the whole XValues property rather than to a single element.
            series.XValues = value ?? string.Empty;
        }
        catch
        {
        }
    }

    private static string DecodeTranslate2InlineSelectionText(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }
        // Each inline token is replaced by its control character: carriage return, line feed,
        // vertical tab.
        return text
            .Replace(InlineTokenCr13, "\r")
            .Replace(InlineTokenLf10, "\n")
            .Replace(InlineTokenVt11, "\v");
    }

    private static string NormalizeTranslate2ParagraphChunk(string text)
    {
        return NormalizeTranslate2Chunk(text, false);
    }

    private static bool IsWordMixed(object value)
    {
        // 9999999 is Word's wdUndefined value, which Word returns when a property differs across
        // the range.
        return TryConvertInt32(value, out int state) && state == 9999999;
    }

    private static bool TryReadWordShadingRgb(Range range, out int rgb)
    {
        // rgb stays 0 whenever the method returns false.
        rgb = 0;
        if (range == null)
        {
            return false;
        }
        try
        {
            if (TryReadWordBackgroundRgbFromShading(range.Font?.Shading, out rgb))
            {
                return true;
            }
        }
        catch
        {
        }
        return false;
    }
}
