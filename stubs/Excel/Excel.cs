// Stand-in for Microsoft Excel's interop assembly (Microsoft.Office.Interop.Excel): declarations of the members the
// Excel add-in calls, statically or late-bound. StandIn.Excel implements them in memory. VARIANT values are object
// (dynamic where the add-in does arithmetic with them); COM indexed properties are IndexedProperty accessors.
using System;
using System.Collections;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public enum XlAxisGroup
    {
        xlPrimary = 1,
        xlSecondary = 2
    }

    public enum XlAxisType
    {
        xlCategory = 1,
        xlValue = 2,
        xlSeriesAxis = 3
    }

    public enum XlConstants
    {
        xlMixed = 2
    }

    public enum XlReferenceStyle
    {
        xlA1 = 1
    }

    public enum XlUnderlineStyle
    {
        xlUnderlineStyleNone = -4142,
        xlUnderlineStyleSingle = 2
    }

    /// <summary>
    /// A COM indexed property, which C# cannot declare: <c>X[a]</c>, <c>X[a, b]</c> or <c>X[a, b, c]</c>; an
    /// argument left out arrives as null.
    /// </summary>
    public sealed class IndexedProperty<T>
    {
        private readonly Func<object, object, object, T> _get;

        public IndexedProperty(Func<object, object, object, T> get)
        {
            _get = get;
        }

        public T this[object Index1, object Index2 = null, object Index3 = null] => _get(Index1, Index2, Index3);
    }

    public interface Application
    {
        Range ActiveCell { get; }

        Chart ActiveChart { get; }

        object ActiveSheet { get; }

        Window ActiveWindow { get; }

        Workbook ActiveWorkbook { get; }

        CommandBars CommandBars { get; }

        int Hwnd { get; }

        /// <summary>A Range, or the ShapeRange of the selected shapes.</summary>
        object Selection { get; }

        string Version { get; }
    }

    public interface Window
    {
        int PointsToScreenPixelsX(int Points);

        int PointsToScreenPixelsY(int Points);
    }

    public interface Workbook
    {
        string FullName { get; }

        string Name { get; }

        Sheets Worksheets { get; }
    }

    public interface Sheets : IEnumerable
    {
    }

    public interface Worksheet
    {
        Range Cells { get; }

        Range Rows { get; }

        Range Columns { get; }

        int Index { get; }

        string Name { get; set; }

        /// <summary>Range[address], e.g. "A1" or "$B$2:C4".</summary>
        IndexedProperty<Range> Range { get; }

        Shapes Shapes { get; }

        Range UsedRange { get; }
    }

    /// <summary>Rows and columns count from 1; a range's [row, column] counts from its own top-left cell.</summary>
    public interface Range
    {
        Range this[object RowIndex, object ColumnIndex = null] { get; }

        /// <summary>One cell: string, double, bool or null; several: a 1-based object[,].</summary>
        object Value2 { get; set; }

        /// <summary>True, false, or null when only some of the cells hold a formula.</summary>
        object HasFormula { get; }

        Worksheet Worksheet { get; }

        int Row { get; }

        int Column { get; }

        Range Rows { get; }

        Range Columns { get; }

        Range Cells { get; }

        int Count { get; }

        dynamic CountLarge { get; }

        Areas Areas { get; }

        /// <summary>Address[RowAbsolute, ColumnAbsolute, ReferenceStyle].</summary>
        IndexedProperty<string> Address { get; }

        string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1);

        /// <summary>Characters[Start, Length] of the first cell's text, from 1.</summary>
        IndexedProperty<Characters> Characters { get; }

        Font Font { get; }

        Interior Interior { get; }

        Hyperlinks Hyperlinks { get; }

        object Select();

        dynamic Left { get; }

        dynamic Top { get; }

        dynamic Width { get; }

        dynamic Height { get; }
    }

    public interface Areas
    {
        int Count { get; }
    }

    public interface Characters
    {
        Font Font { get; }
    }

    /// <summary>Each member is null when the characters differ in it. Color is 0x00BBGGRR.</summary>
    public interface Font
    {
        object Bold { get; set; }

        object Italic { get; set; }

        object Underline { get; set; }

        object Strikethrough { get; set; }

        object Superscript { get; set; }

        object Subscript { get; set; }

        object Color { get; set; }

        object Size { get; set; }
    }

    public interface Interior
    {
        object Color { get; set; }

        object ColorIndex { get; }
    }

    public interface Hyperlinks
    {
        int Count { get; }

        Hyperlink this[object Index] { get; }

        object Add(object Anchor, string Address, object SubAddress = null, object ScreenTip = null, object TextToDisplay = null);

        void Delete();
    }

    public interface Hyperlink
    {
        string Address { get; }

        string SubAddress { get; }
    }

    public interface Shapes
    {
        int Count { get; }

        Shape Item(object Index);
    }

    public interface ShapeRange
    {
        int Count { get; }

        Shape Item(object Index);
    }

    public interface GroupShapes
    {
        int Count { get; }

        Shape Item(object Index);
    }

    public interface Shape
    {
        MsoShapeType Type { get; }

        TextFrame2 TextFrame2 { get; }

        MsoTriState HasSmartArt { get; }

        SmartArt SmartArt { get; }

        MsoTriState HasChart { get; }

        Chart Chart { get; }

        GroupShapes GroupItems { get; }
    }

    public interface ChartObject
    {
        Chart Chart { get; }
    }

    public interface Chart
    {
        bool HasTitle { get; }

        ChartTitle ChartTitle { get; }

        /// <summary>HasAxis[Index1 (XlAxisType), Index2 (XlAxisGroup)].</summary>
        IndexedProperty<object> HasAxis { get; }

        object get_HasAxis(object Index1, object Index2);

        /// <summary>The Axis; Excel throws for an axis the chart lacks.</summary>
        object Axes(object Type, object AxisGroup);

        /// <summary>Without an index the SeriesCollection, else that Series.</summary>
        object SeriesCollection(object Index = null);
    }

    public interface ChartTitle
    {
        string Text { get; set; }
    }

    public interface Axis
    {
        bool HasTitle { get; }

        AxisTitle AxisTitle { get; }
    }

    public interface AxisTitle
    {
        string Text { get; set; }
    }

    public interface SeriesCollection
    {
        int Count { get; }

        Series Item(object Index);
    }

    public interface Series
    {
        string Name { get; set; }

        /// <summary>The categories: a 1-based object[]; set an array or one value.</summary>
        object XValues { get; set; }

        bool HasDataLabels { get; }

        /// <summary>Without an index the Points, else that Point.</summary>
        object Points(object Index = null);
    }

    public interface Points
    {
        int Count { get; }

        Point Item(int Index);
    }

    public interface Point
    {
        DataLabel DataLabel { get; }
    }

    public interface DataLabel
    {
        string Text { get; set; }
    }
}
