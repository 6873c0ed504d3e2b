// Stand-in for Microsoft Word's interop assembly (Microsoft.Office.Interop.Word): declarations of the members the
// Word add-in calls, statically or late-bound. StandIn.Word implements them in memory. Word's conventions hold:
// collections count from 1, true is -1, a value that differs across a range reads 9999999 (wdUndefined), colours
// are 0x00BBGGRR.
using System.Collections;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdStoryType
    {
        wdMainTextStory = 1,
        wdTextFrameStory = 5
    }

    public enum WdColor
    {
        wdColorAutomatic = -16777216
    }

    public enum WdColorIndex
    {
        wdAuto = 0,
        wdBlack = 1,
        wdBlue = 2,
        wdTurquoise = 3,
        wdBrightGreen = 4,
        wdPink = 5,
        wdRed = 6,
        wdYellow = 7,
        wdDarkBlue = 9,
        wdTeal = 10,
        wdGreen = 11,
        wdViolet = 12,
        wdDarkRed = 13,
        wdDarkYellow = 14,
        wdGray50 = 15,
        wdGray25 = 16
    }

    public enum WdUnderline
    {
        wdUnderlineNone = 0,
        wdUnderlineSingle = 1
    }

    public enum WdConstants
    {
        wdUndefined = 9999999
    }

    public interface Application
    {
        Document ActiveDocument { get; }

        Selection Selection { get; }

        string Version { get; }
    }

    public interface Document
    {
        string FullName { get; }

        string Name { get; }

        StoryRanges StoryRanges { get; }

        Range Content { get; }

        Hyperlinks Hyperlinks { get; }
    }

    /// <summary>The first range of each story type in the document; NextStoryRange leads to the others.</summary>
    public interface StoryRanges : IEnumerable
    {
    }

    /// <summary>ChildShapeRange (shapes picked inside a group) is read late-bound.</summary>
    public interface Selection
    {
        Range Range { get; }

        WdSelectionType Type { get; }

        ShapeRange ShapeRange { get; }
    }

    /// <summary>
    /// Start and End count characters from 0 in the range's story, End exclusive. A paragraph's text ends with
    /// "\r", a table cell's with "\r\a". Setting Text replaces the range's text and the range then spans the new
    /// text; every other range of the story moves with the edit.
    /// </summary>
    public interface Range
    {
        int Start { get; }

        int End { get; set; }

        string Text { get; set; }

        Font Font { get; }

        WdStoryType StoryType { get; }

        Range Duplicate { get; }

        Characters Characters { get; }

        Words Words { get; }

        Paragraphs Paragraphs { get; }

        Cells Cells { get; }

        InlineShapes InlineShapes { get; }

        ShapeRange ShapeRange { get; }

        Hyperlinks Hyperlinks { get; }

        WdColorIndex HighlightColorIndex { get; set; }

        Shading Shading { get; }

        Range NextStoryRange { get; }

        Document Document { get; }

        void SetRange(int Start, int End);
    }

    public interface Characters
    {
        int Count { get; }

        Range this[int Index] { get; }
    }

    public interface Paragraphs : IEnumerable
    {
    }

    public interface Paragraph
    {
        Range Range { get; }
    }

    public interface Cells
    {
        int Count { get; }

        Cell this[int Index] { get; }
    }

    public interface Cell
    {
        Range Range { get; }
    }

    /// <summary>Items are read late-bound: HasChart, Chart, HasSmartArt, SmartArt.</summary>
    public interface InlineShapes
    {
        int Count { get; }

        InlineShape this[int Index] { get; }
    }

    public interface InlineShape
    {
    }

    public interface ShapeRange : IEnumerable
    {
        int Count { get; }
    }

    /// <summary>HasChart, Chart, HasSmartArt and SmartArt are read late-bound, as on an inline shape.</summary>
    public interface Shape
    {
        string Name { get; }

        MsoShapeType Type { get; }

        GroupShapes GroupItems { get; }

        TextFrame TextFrame { get; }
    }

    public interface GroupShapes : IEnumerable
    {
    }

    /// <summary>A text box's text: HasText is -1 or 0, TextRange is its part of the wdTextFrameStory.</summary>
    public interface TextFrame
    {
        int HasText { get; }

        Range TextRange { get; }
    }

    /// <summary>Flags read 0, -1 (true) or 9999999 (mixed) and take 0 or -1.</summary>
    public interface Font
    {
        int Bold { get; set; }

        int Italic { get; set; }

        WdUnderline Underline { get; set; }

        int StrikeThrough { get; set; }

        int DoubleStrikeThrough { get; set; }

        int Superscript { get; set; }

        int Subscript { get; set; }

        float Size { get; set; }

        WdColor Color { get; set; }

        Shading Shading { get; }
    }

    public interface Shading
    {
        WdTextureIndex Texture { get; set; }

        WdColor BackgroundPatternColor { get; set; }

        WdColorIndex BackgroundPatternColorIndex { get; set; }

        WdColor ForegroundPatternColor { get; }

        WdColorIndex ForegroundPatternColorIndex { get; set; }
    }

    /// <summary>The hyperlinks of a document, or those that overlap a range.</summary>
    public interface Hyperlinks : IEnumerable
    {
        Hyperlink Add(object Anchor, ref object Address, ref object SubAddress, ref object ScreenTip, ref object TextToDisplay, ref object Target);
    }

    public interface Hyperlink
    {
        string Address { get; }

        string SubAddress { get; }

        Range Range { get; }
    }
}
