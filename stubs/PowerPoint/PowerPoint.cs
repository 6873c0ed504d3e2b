// Stand-in for Microsoft PowerPoint's interop assembly (Microsoft.Office.Interop.PowerPoint): declarations of the
// members the PowerPoint add-in calls. StandIn.PowerPoint implements them in memory; charts are reached late-bound.
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSelectionType
    {
        ppSelectionNone = 0,
        ppSelectionSlides = 1,
        ppSelectionShapes = 2,
        ppSelectionText = 3
    }

    public enum PpMouseActivation
    {
        ppMouseClick = 1,
        ppMouseOver = 2
    }

    public interface Application
    {
        Presentation ActivePresentation { get; }

        DocumentWindow ActiveWindow { get; }

        string Version { get; }
    }

    public interface Presentation
    {
        string FullName { get; }

        string Name { get; }

        Slides Slides { get; }
    }

    public interface DocumentWindow
    {
        Selection Selection { get; }
    }

    /// <summary>SlideRange, ShapeRange and TextRange2 throw when nothing of that kind is selected.</summary>
    public interface Selection
    {
        PpSelectionType Type { get; }

        SlideRange SlideRange { get; }

        ShapeRange ShapeRange { get; }

        TextRange2 TextRange2 { get; }
    }

    public interface Slides
    {
        int Count { get; }

        Slide this[object Index] { get; }
    }

    /// <summary>Some slides (the selected ones, or a slide's notes page); Shapes are the first slide's.</summary>
    public interface SlideRange
    {
        int Count { get; }

        Slide this[object Index] { get; }

        Shapes Shapes { get; }
    }

    public interface Slide
    {
        int SlideIndex { get; }

        Shapes Shapes { get; }

        SlideRange NotesPage { get; }
    }

    public interface Shapes
    {
        int Count { get; }

        Shape this[object Index] { get; }
    }

    public interface GroupShapes
    {
        int Count { get; }

        Shape this[object Index] { get; }
    }

    public interface ShapeRange
    {
        int Count { get; }

        Shape this[object Index] { get; }
    }

    public interface Shape
    {
        MsoShapeType Type { get; }

        MsoTriState HasTextFrame { get; }

        TextFrame2 TextFrame2 { get; }

        MsoTriState HasTable { get; }

        Table Table { get; }

        MsoTriState HasSmartArt { get; }

        SmartArt SmartArt { get; }

        MsoTriState HasChart { get; }

        Chart Chart { get; }

        GroupShapes GroupItems { get; }
    }

    public interface Table
    {
        Rows Rows { get; }

        Columns Columns { get; }

        Cell Cell(int Row, int Column);
    }

    public interface Rows
    {
        int Count { get; }
    }

    public interface Columns
    {
        int Count { get; }
    }

    public interface Cell
    {
        Shape Shape { get; }
    }

    public interface TextFrame
    {
    }

    /// <summary>The add-in reads charts late-bound only (title, axes, series, data labels).</summary>
    public interface Chart
    {
    }
}
