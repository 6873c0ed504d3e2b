// Stand-in for Microsoft Excel itself: a workbook held in memory (worksheets, their cells with per-character fonts,
// fills and hyperlinks, the selection). The public properties are also the workbook's JSON form (WorkbookFile);
// Excel's interop view of each object is its explicit interface implementation, except the members the add-in
// reaches late-bound, which are public and kept out of the JSON.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using StandIn.Office;

namespace StandIn.Excel
{
    /// <summary>The Excel program with one workbook open. No cell is ever being edited and it has no window handle.</summary>
    public sealed class ExcelApplication : Application, Window
    {
        private readonly OfficeCommandBars _commandBars = new OfficeCommandBars();

        public ExcelApplication(WorkbookDocument workbook)
        {
            Workbook = workbook;
        }

        public WorkbookDocument Workbook { get; }

        /// <summary>The selected shapes (a ShapeRange) when there are any, else the selected cells.</summary>
        public object Selection => Workbook.SelectedShapeRange() ?? (object)Workbook.SelectedCells();

        Range Application.ActiveCell => ((Range)Workbook.SelectedCells())?[1, 1];

        Chart Application.ActiveChart => Workbook.SelectedShapeRange()?.SingleChart();

        object Application.ActiveSheet => Workbook.Sheet(Workbook.ActiveSheet);

        Window Application.ActiveWindow => this;

        Workbook Application.ActiveWorkbook => Workbook;

        CommandBars Application.CommandBars => _commandBars;

        int Application.Hwnd => 0;

        string Application.Version => "16.0";

        /// <summary>Points to pixels at 96 dpi, the sheet's top-left corner at the screen's.</summary>
        int Window.PointsToScreenPixelsX(int Points) => Points * 96 / 72;

        int Window.PointsToScreenPixelsY(int Points) => Points * 96 / 72;
    }

    public sealed class WorkbookDocument : Workbook
    {
        [ScriptIgnore]
        public string FullName { get; set; } = string.Empty;

        [ScriptIgnore]
        public string Name { get; set; } = string.Empty;

        public List<WorksheetDocument> Sheets { get; set; } = new List<WorksheetDocument>();

        /// <summary>1-based.</summary>
        public int ActiveSheet { get; set; } = 1;

        /// <summary>The selected cells of the active sheet, e.g. "B2:C4"; the active cell is their first.</summary>
        public string Selection { get; set; } = "A1";

        /// <summary>1-based indexes of the selected shapes on the active sheet; when there are any, they are the selection.</summary>
        public List<int> SelectedShapes { get; set; }

        Sheets Workbook.Worksheets => new SheetSet(Enumerable.Range(1, Sheets.Count).Select(Sheet).ToList());

        internal WorksheetDocument Sheet(int index)
        {
            if (index < 1 || index > Sheets.Count)
            {
                return null;
            }

            WorksheetDocument sheet = Sheets[index - 1];
            sheet.Workbook = this;
            return sheet;
        }

        internal CellRange SelectedCells()
        {
            WorksheetDocument sheet = Sheet(ActiveSheet);
            return sheet == null ? null : sheet.RangeAt(Selection);
        }

        internal ShapeSet SelectedShapeRange()
        {
            WorksheetDocument sheet = Sheet(ActiveSheet);
            if (sheet == null || SelectedShapes == null || SelectedShapes.Count == 0)
            {
                return null;
            }

            return new ShapeSet(SelectedShapes.Select(i => sheet.Shapes[i - 1]).ToList());
        }
    }

    internal sealed class SheetSet : Sheets
    {
        private readonly List<WorksheetDocument> _sheets;

        internal SheetSet(List<WorksheetDocument> sheets)
        {
            _sheets = sheets;
        }

        public IEnumerator GetEnumerator()
        {
            return _sheets.GetEnumerator();
        }
    }

    public sealed class WorksheetDocument : Worksheet
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;
        private readonly Dictionary<long, ExcelCell> _cells = new Dictionary<long, ExcelCell>();

        public string Name { get; set; } = "Sheet1";

        /// <summary>The cells in use: holding a value, text, formula, fill or hyperlink.</summary>
        public List<ExcelCell> Cells
        {
            get => _cells.Values.Where(c => c.IsUsed).OrderBy(c => c.Row).ThenBy(c => c.Column).ToList();
            set
            {
                _cells.Clear();
                foreach (ExcelCell cell in value ?? new List<ExcelCell>())
                {
                    _cells[Key(cell.Row, cell.Column)] = cell;
                }
            }
        }

        public List<SheetShape> Shapes { get; set; } = new List<SheetShape>();

        internal WorkbookDocument Workbook { get; set; }

        Range Worksheet.Cells => new CellRange(this, 1, 1, MaxRows, MaxColumns);

        Range Worksheet.Rows => new CellRange(this, 1, 1, MaxRows, MaxColumns, CellRange.Counting.Rows);

        Range Worksheet.Columns => new CellRange(this, 1, 1, MaxRows, MaxColumns, CellRange.Counting.Columns);

        int Worksheet.Index => Workbook.Sheets.IndexOf(this) + 1;

        /// <summary>Range[Cell1] or Range[Cell1, Cell2], each an A1 address.</summary>
        IndexedProperty<Range> Worksheet.Range => new IndexedProperty<Range>((cell1, cell2, unused) =>
        {
            CellRange first = RangeAt(Convert.ToString(cell1, CultureInfo.InvariantCulture));
            if (cell2 == null)
            {
                return first;
            }

            CellRange last = RangeAt(Convert.ToString(cell2, CultureInfo.InvariantCulture));
            return new CellRange(this, first.Row, first.Column, last.Row + last.Rows - first.Row, last.Column + last.Columns - first.Column);
        });

        Shapes Worksheet.Shapes => new ShapeSet(Shapes);

        /// <summary>From the first to the last row and column in use; A1 on an empty sheet.</summary>
        Range Worksheet.UsedRange
        {
            get
            {
                List<ExcelCell> used = Cells;
                if (used.Count == 0)
                {
                    return new CellRange(this, 1, 1, 1, 1);
                }

                int top = used.Min(c => c.Row);
                int left = used.Min(c => c.Column);
                return new CellRange(this, top, left, used.Max(c => c.Row) - top + 1, used.Max(c => c.Column) - left + 1);
            }
        }

        /// <summary>The cell at a position; create adds an empty one when there is none.</summary>
        internal ExcelCell CellAt(int row, int column, bool create)
        {
            ExcelCell cell;
            if (!_cells.TryGetValue(Key(row, column), out cell) && create)
            {
                cell = new ExcelCell { Address = CellAddress.Format(row, column, false, false) };
                _cells[Key(row, column)] = cell;
            }

            return cell;
        }

        internal CellRange RangeAt(string address)
        {
            string[] corners = (address ?? string.Empty).Replace("$", string.Empty).Split(':');
            int[] first = CellAddress.Parse(corners[0]);
            int[] last = corners.Length > 1 ? CellAddress.Parse(corners[1]) : first;
            return new CellRange(this, first[0], first[1], last[0] - first[0] + 1, last[1] - first[1] + 1);
        }

        private static long Key(int row, int column)
        {
            return ((long)row << 16) | (uint)column;
        }
    }

    /// <summary>A1 addresses: column letters then the row, both from 1.</summary>
    internal static class CellAddress
    {
        internal static int[] Parse(string address)
        {
            int column = 0;
            int i = 0;
            string text = address.Trim().ToUpperInvariant();
            for (; i < text.Length && char.IsLetter(text[i]); i++)
            {
                column = column * 26 + (text[i] - 'A' + 1);
            }

            int row = int.Parse(text.Substring(i), CultureInfo.InvariantCulture);
            if (column < 1 || row < 1)
            {
                throw new ArgumentException("Not an A1 address: " + address);
            }

            return new[] { row, column };
        }

        internal static string Format(int row, int column, bool rowAbsolute, bool columnAbsolute)
        {
            string letters = string.Empty;
            for (int n = column; n > 0; n = (n - 1) / 26)
            {
                letters = (char)('A' + (n - 1) % 26) + letters;
            }

            return (columnAbsolute ? "$" : string.Empty) + letters + (rowAbsolute ? "$" : string.Empty) + row.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One cell. Text holds a text value with each character's font; Value a number or true/false; Formula a formula
    /// whose last result is Value. Font is the cell's own font (by default its first character's, else Calibri's
    /// 11 pt), which an empty cell shows and a written value takes. Fill is the interior colour (0x00BBGGRR, null
    /// for none).
    /// </summary>
    public sealed class ExcelCell
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly List<CharacterFormat> _formats = new List<CharacterFormat>();
        private object _value;
        private CharacterFormat _font;

        public string Address
        {
            get => CellAddress.Format(Row, Column, false, false);
            set
            {
                int[] position = CellAddress.Parse(value);
                Row = position[0];
                Column = position[1];
            }
        }

        public List<TextSpan> Text
        {
            get
            {
                List<TextSpan> spans = new List<TextSpan>();
                for (int i = 0; i < _text.Length; i++)
                {
                    if (i > 0 && _formats[i].SameAs(_formats[i - 1]))
                    {
                        spans[spans.Count - 1].Text += _text[i];
                    }
                    else
                    {
                        spans.Add(new TextSpan(_text[i].ToString(), _formats[i].Clone()));
                    }
                }

                return spans.Count == 0 ? null : spans;
            }
            set
            {
                _text.Clear();
                _formats.Clear();
                foreach (TextSpan span in value ?? new List<TextSpan>())
                {
                    foreach (char c in span.Text ?? string.Empty)
                    {
                        _text.Append(c);
                        _formats.Add((span.Format ?? Font).Clone());
                    }
                }
            }
        }

        /// <summary>Numbers are kept as Excel keeps them, as double.</summary>
        public object Value
        {
            get => _value;
            set => _value = value == null || value is string || value is bool ? value : Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public string Formula { get; set; }

        public CharacterFormat Font
        {
            get => _font ?? (_font = _formats.Count > 0 ? _formats[0].Clone() : new CharacterFormat { Size = 11 });
            set => _font = value;
        }

        public int? Fill { get; set; }

        public List<CellHyperlink> Hyperlinks { get; set; } = new List<CellHyperlink>();

        internal int Row { get; private set; } = 1;

        internal int Column { get; private set; } = 1;

        internal bool IsUsed => _text.Length > 0 || _value != null || Formula != null || Fill != null || Hyperlinks.Count > 0;

        internal string PlainText => _text.ToString();

        /// <summary>
        /// What Value2 reads: a formula's result, the text, or the value. Writing one clears the formula and the
        /// characters' own formats: written text shows in the cell's font; an empty string empties the cell.
        /// </summary>
        internal object Value2
        {
            get => Formula != null ? _value : _text.Length > 0 ? _text.ToString() : _value;
            set
            {
                Formula = null;
                string text = value as string;
                CharacterFormat format = Font;
                _text.Clear();
                _formats.Clear();
                Value = text == null ? value : null;
                if (!string.IsNullOrEmpty(text))
                {
                    _text.Append(text);
                    _formats.AddRange(text.Select(c => format.Clone()));
                }
            }
        }

        /// <summary>The formats a font reads: of the characters start to start+length-1, or the cell's font when it has no text.</summary>
        internal List<CharacterFormat> FormatsToRead(int start, int length)
        {
            return _text.Length == 0 ? new List<CharacterFormat> { Font } : Slice(start, length);
        }

        /// <summary>The formats a font writes: those characters, and the cell's font when the whole cell is meant.</summary>
        internal List<CharacterFormat> FormatsToWrite(int start, int length, bool wholeCell)
        {
            List<CharacterFormat> formats = Slice(start, length);
            if (wholeCell)
            {
                formats.Add(Font);
            }

            return formats;
        }

        private List<CharacterFormat> Slice(int start, int length)
        {
            int from = Math.Max(0, Math.Min(start, _formats.Count));
            return _formats.GetRange(from, Math.Max(0, Math.Min(length, _formats.Count - from)));
        }
    }

    public sealed class CellHyperlink : Hyperlink
    {
        public string Address { get; set; } = string.Empty;

        public string SubAddress { get; set; } = string.Empty;

        public string ScreenTip { get; set; }
    }

    /// <summary>
    /// A block of cells from (Row, Column), Rows high and Columns wide. Counting says what Count counts: cells, or
    /// rows and columns for the Rows and Columns of a range. As Characters it is some characters of one cell, from
    /// the 0-based characterStart.
    /// </summary>
    public sealed class CellRange : Range, Areas, Characters
    {
        private readonly WorksheetDocument _sheet;
        private readonly Counting _counting;
        private readonly int? _characterStart;
        private readonly int _characterLength;

        internal CellRange(WorksheetDocument sheet, int row, int column, int rows, int columns, Counting counting = Counting.Cells, int? characterStart = null, int characterLength = int.MaxValue)
        {
            _sheet = sheet;
            Row = row;
            Column = column;
            Rows = rows;
            Columns = columns;
            _counting = counting;
            _characterStart = characterStart;
            _characterLength = characterLength;
        }

        internal enum Counting
        {
            Cells,
            Rows,
            Columns
        }

        public int Row { get; }

        public int Column { get; }

        /// <summary>Excel's Range.Font; public because the add-in reads it late-bound.</summary>
        public Font Font => new ExcelFont(
            () => Cells(false).SelectMany(c => c == null ? new List<CharacterFormat> { new ExcelCell().Font } : c.FormatsToRead(_characterStart ?? 0, _characterLength)).ToList(),
            () => Cells(true).SelectMany(c => c.FormatsToWrite(_characterStart ?? 0, _characterLength, _characterStart == null)).ToList());

        internal int Rows { get; }

        internal int Columns { get; }

        Range Range.this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int index = Convert.ToInt32(RowIndex, CultureInfo.InvariantCulture);
                if (ColumnIndex == null)
                {
                    return new CellRange(_sheet, Row + (index - 1) / Columns, Column + (index - 1) % Columns, 1, 1);
                }

                return new CellRange(_sheet, Row + index - 1, Column + Convert.ToInt32(ColumnIndex, CultureInfo.InvariantCulture) - 1, 1, 1);
            }
        }

        object Range.Value2
        {
            get
            {
                if (Rows == 1 && Columns == 1)
                {
                    return _sheet.CellAt(Row, Column, false)?.Value2;
                }

                object[,] values = (object[,])Array.CreateInstance(typeof(object), new[] { Rows, Columns }, new[] { 1, 1 });
                for (int r = 0; r < Rows; r++)
                {
                    for (int c = 0; c < Columns; c++)
                    {
                        values[r + 1, c + 1] = _sheet.CellAt(Row + r, Column + c, false)?.Value2;
                    }
                }

                return values;
            }
            set
            {
                foreach (ExcelCell cell in Cells(true))
                {
                    cell.Value2 = value;
                }
            }
        }

        object Range.HasFormula
        {
            get
            {
                List<bool> formulas = Cells(false).Select(c => c?.Formula != null).Distinct().ToList();
                return formulas.Count == 1 ? (object)formulas[0] : null;
            }
        }

        Worksheet Range.Worksheet => _sheet;

        Range Range.Rows => new CellRange(_sheet, Row, Column, Rows, Columns, Counting.Rows);

        Range Range.Columns => new CellRange(_sheet, Row, Column, Rows, Columns, Counting.Columns);

        Range Range.Cells => new CellRange(_sheet, Row, Column, Rows, Columns);

        int Range.Count => _counting == Counting.Rows ? Rows : _counting == Counting.Columns ? Columns : Rows * Columns;

        dynamic Range.CountLarge => (double)Rows * Columns;

        Areas Range.Areas => this;

        int Areas.Count => 1;

        IndexedProperty<string> Range.Address => new IndexedProperty<string>((rowAbsolute, columnAbsolute, unused) => ((Range)this).get_Address(rowAbsolute, columnAbsolute));

        /// <summary>Absolute unless told otherwise, e.g. "$A$1" or "A1:B2".</summary>
        string Range.get_Address(object RowAbsolute, object ColumnAbsolute, XlReferenceStyle ReferenceStyle)
        {
            bool rowAbsolute = RowAbsolute == null || RowAbsolute is Missing || Convert.ToBoolean(RowAbsolute, CultureInfo.InvariantCulture);
            bool columnAbsolute = ColumnAbsolute == null || ColumnAbsolute is Missing || Convert.ToBoolean(ColumnAbsolute, CultureInfo.InvariantCulture);
            string address = CellAddress.Format(Row, Column, rowAbsolute, columnAbsolute);
            return Rows == 1 && Columns == 1 ? address : address + ":" + CellAddress.Format(Row + Rows - 1, Column + Columns - 1, rowAbsolute, columnAbsolute);
        }

        /// <summary>Characters[Start, Length] of the first cell: Start from 1, Length to the end when left out.</summary>
        IndexedProperty<Characters> Range.Characters => new IndexedProperty<Characters>((start, length, unused) =>
            new CellRange(_sheet, Row, Column, 1, 1, Counting.Cells,
                start == null ? 0 : Convert.ToInt32(start, CultureInfo.InvariantCulture) - 1,
                length == null ? int.MaxValue : Convert.ToInt32(length, CultureInfo.InvariantCulture)));

        Interior Range.Interior => new CellInterior(Cells(true));

        Hyperlinks Range.Hyperlinks => new CellHyperlinks(Cells(true));

        object Range.Select()
        {
            WorkbookDocument workbook = _sheet.Workbook;
            workbook.ActiveSheet = workbook.Sheets.IndexOf(_sheet) + 1;
            workbook.Selection = ((Range)this).get_Address(false, false);
            workbook.SelectedShapes = null;
            return true;
        }

        /// <summary>Columns 48 points wide and rows 15 points high, Excel's defaults.</summary>
        dynamic Range.Left => (Column - 1) * 48d;

        dynamic Range.Top => (Row - 1) * 15d;

        dynamic Range.Width => Columns * 48d;

        dynamic Range.Height => Rows * 15d;

        /// <summary>The cells row by row; without create, a cell not in use is null.</summary>
        internal List<ExcelCell> Cells(bool create)
        {
            List<ExcelCell> cells = new List<ExcelCell>();
            for (int r = 0; r < Rows; r++)
            {
                for (int c = 0; c < Columns; c++)
                {
                    cells.Add(_sheet.CellAt(Row + r, Column + c, create));
                }
            }

            return cells;
        }
    }

    /// <summary>
    /// Excel's Font over some characters' formats: each member reads null when they differ. Underline reads
    /// xlUnderlineStyleNone (-4142) for none; Superscript and Subscript are a raised or lowered baseline.
    /// </summary>
    public sealed class ExcelFont : Font
    {
        private const int UnderlineNone = (int)XlUnderlineStyle.xlUnderlineStyleNone;
        private readonly Func<List<CharacterFormat>> _read;
        private readonly Func<List<CharacterFormat>> _write;

        internal ExcelFont(Func<List<CharacterFormat>> read, Func<List<CharacterFormat>> write)
        {
            _read = read;
            _write = write;
        }

        internal ExcelFont(CharacterFormat format)
            : this(() => new List<CharacterFormat> { format }, () => new List<CharacterFormat> { format })
        {
        }

        public object Bold
        {
            get => Read(f => f.Bold);
            set => Write(f => f.Bold = Convert.ToBoolean(value, CultureInfo.InvariantCulture));
        }

        public object Italic
        {
            get => Read(f => f.Italic);
            set => Write(f => f.Italic = Convert.ToBoolean(value, CultureInfo.InvariantCulture));
        }

        public object Underline
        {
            get => Read(f => f.UnderlineStyle == 0 ? UnderlineNone : f.UnderlineStyle);
            set
            {
                int style = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                Write(f => f.UnderlineStyle = style == UnderlineNone ? 0 : style);
            }
        }

        public object Strikethrough
        {
            get => Read(f => f.Strike);
            set => Write(f => f.Strike = Convert.ToBoolean(value, CultureInfo.InvariantCulture));
        }

        public object Superscript
        {
            get => Read(f => f.BaselineOffset > 0);
            set => Write(f => f.BaselineOffset = Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? 0.3 : Math.Min(0, f.BaselineOffset));
        }

        public object Subscript
        {
            get => Read(f => f.BaselineOffset < 0);
            set => Write(f => f.BaselineOffset = Convert.ToBoolean(value, CultureInfo.InvariantCulture) ? -0.25 : Math.Max(0, f.BaselineOffset));
        }

        /// <summary>Excel reads colours as double.</summary>
        public object Color
        {
            get => Read(f => (double)f.Color);
            set => Write(f => f.Color = Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }

        public object Size
        {
            get => Read(f => f.Size);
            set => Write(f => f.Size = Convert.ToDouble(value, CultureInfo.InvariantCulture));
        }

        private object Read<T>(Func<CharacterFormat, T> get)
        {
            List<T> values = _read().Select(get).Distinct().ToList();
            return values.Count == 1 ? (object)values[0] : null;
        }

        private void Write(Action<CharacterFormat> change)
        {
            _write().ForEach(change);
        }
    }

    /// <summary>
    /// The fill of some cells. An unfilled cell reads white with ColorIndex xlColorIndexNone (-4142); the colour
    /// palette behind ColorIndex is not kept, so a filled cell reads ColorIndex 0.
    /// </summary>
    internal sealed class CellInterior : Interior
    {
        private readonly List<ExcelCell> _cells;

        internal CellInterior(List<ExcelCell> cells)
        {
            _cells = cells;
        }

        public object Color
        {
            get
            {
                List<int> colors = _cells.Select(c => c.Fill ?? 0xFFFFFF).Distinct().ToList();
                return colors.Count == 1 ? (object)(double)colors[0] : null;
            }
            set => _cells.ForEach(c => c.Fill = Convert.ToInt32(value, CultureInfo.InvariantCulture));
        }

        public object ColorIndex
        {
            get
            {
                List<int> indexes = _cells.Select(c => c.Fill == null ? -4142 : 0).Distinct().ToList();
                return indexes.Count == 1 ? (object)indexes[0] : null;
            }
        }
    }

    /// <summary>The hyperlinks of some cells; Excel anchors each hyperlink to whole cells.</summary>
    internal sealed class CellHyperlinks : Hyperlinks
    {
        private readonly List<ExcelCell> _cells;

        internal CellHyperlinks(List<ExcelCell> cells)
        {
            _cells = cells;
        }

        public int Count => _cells.Sum(c => c.Hyperlinks.Count);

        public Hyperlink this[object Index] => _cells.SelectMany(c => c.Hyperlinks).ElementAt(Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1);

        /// <summary>Replaces the anchor cells' hyperlinks; TextToDisplay, when given, becomes their text.</summary>
        public object Add(object Anchor, string Address, object SubAddress, object ScreenTip, object TextToDisplay)
        {
            CellHyperlink hyperlink = null;
            foreach (ExcelCell cell in ((CellRange)Anchor).Cells(true))
            {
                hyperlink = new CellHyperlink { Address = Address ?? string.Empty, SubAddress = Given(SubAddress) ?? string.Empty, ScreenTip = Given(ScreenTip) };
                cell.Hyperlinks = new List<CellHyperlink> { hyperlink };
                string text = Given(TextToDisplay);
                if (text != null && text != cell.PlainText)
                {
                    cell.Value2 = text;
                }
            }

            return hyperlink;
        }

        public void Delete()
        {
            _cells.ForEach(c => c.Hyperlinks.Clear());
        }

        private static string Given(object value)
        {
            return value == null || value is Missing ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
