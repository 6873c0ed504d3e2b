// Stand-in for Microsoft Excel itself: the shapes on a worksheet (text boxes, groups, SmartArt, charts) held in memory.
// As in Workbook.cs the public properties are the JSON form, and what the add-in reaches late-bound is public too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using StandIn.Office;

namespace StandIn.Excel
{
    /// <summary>A text box (Text), a group (Group), SmartArt (one text per node) or a chart. Text is the frame's runs.</summary>
    public sealed class SheetShape : Shape
    {
        private FormattedTextFrame _frame;
        private SmartArtDiagram _smartArt;

        public string Name { get; set; }

        public List<TextSpan> Text
        {
            get => _frame?.GetSpans();
            set => _frame = value == null ? null : new FormattedTextFrame(value);
        }

        public List<SheetShape> Group { get; set; }

        public List<List<TextSpan>> SmartArt
        {
            get => _smartArt?.Nodes.Select(node => node.Frame.GetSpans()).ToList();
            set
            {
                _smartArt = value == null ? null : new SmartArtDiagram();
                foreach (List<TextSpan> node in value ?? new List<List<TextSpan>>())
                {
                    _smartArt.Nodes.Add(new SmartArtDiagramNode(new FormattedTextFrame(node)));
                }
            }
        }

        public ChartData Chart { get; set; }

        MsoShapeType Shape.Type => Group != null ? MsoShapeType.msoGroup : MsoShapeType.msoAutoShape;

        TextFrame2 Shape.TextFrame2 => _frame ?? throw new InvalidOperationException("This shape has no text frame.");

        MsoTriState Shape.HasSmartArt => _smartArt != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        SmartArt Shape.SmartArt => _smartArt ?? throw new InvalidOperationException("This shape has no SmartArt.");

        MsoTriState Shape.HasChart => Chart != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        Chart Shape.Chart => Chart ?? throw new InvalidOperationException("This shape has no chart.");

        GroupShapes Shape.GroupItems => Group != null ? new ShapeSet(Group) : throw new InvalidOperationException("This shape is not a group.");
    }

    /// <summary>A sheet's shapes, a group's items or the selected shapes.</summary>
    public sealed class ShapeSet : Shapes, ShapeRange, GroupShapes
    {
        private readonly List<SheetShape> _shapes;

        internal ShapeSet(List<SheetShape> shapes)
        {
            _shapes = shapes;
        }

        public int Count => _shapes.Count;

        public Shape Item(object Index)
        {
            return _shapes[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];
        }

        /// <summary>Excel's active chart: the chart of the one selected shape, if it is one.</summary>
        internal Chart SingleChart()
        {
            return _shapes.Count == 1 ? _shapes[0].Chart : null;
        }
    }

    /// <summary>
    /// A chart: its title (null: none), legend font (null: no legend), axes, and series. Excel throws when a part
    /// the chart lacks is asked for, so those members throw here too.
    /// </summary>
    public sealed class ChartData : Chart
    {
        private FormattedTextFrame _title;

        public List<TextSpan> Title
        {
            get => _title?.GetSpans();
            set => _title = value == null ? null : new FormattedTextFrame(value);
        }

        public CharacterFormat LegendFont { get; set; }

        public List<AxisData> ChartAxes { get; set; } = new List<AxisData>();

        public List<SeriesData> Series { get; set; } = new List<SeriesData>();

        [ScriptIgnore]
        public ChartTitle ChartTitle => _title != null ? new ChartText(_title) : throw new InvalidOperationException("The chart has no title.");

        [ScriptIgnore]
        public FontPart Legend => LegendFont != null ? new FontPart(LegendFont) : throw new InvalidOperationException("The chart has no legend.");

        bool Chart.HasTitle => _title != null;

        IndexedProperty<object> Chart.HasAxis => new IndexedProperty<object>((type, group, unused) => FindAxis(type, group) != null);

        object Chart.get_HasAxis(object Index1, object Index2) => FindAxis(Index1, Index2) != null;

        public object Axes(object Type, object AxisGroup)
        {
            return FindAxis(Type, AxisGroup) ?? throw new InvalidOperationException("The chart has no such axis.");
        }

        public object SeriesCollection(object Index = null)
        {
            if (Index == null || Index is Missing)
            {
                return new SeriesSet(Series);
            }

            return Series[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];
        }

        private AxisData FindAxis(object type, object group)
        {
            int axisType = Convert.ToInt32(type, CultureInfo.InvariantCulture);
            int axisGroup = group == null || group is Missing ? 1 : Convert.ToInt32(group, CultureInfo.InvariantCulture);
            return ChartAxes.FirstOrDefault(a => a.Type == axisType && a.Group == axisGroup);
        }
    }

    /// <summary>Type: 1 category, 2 value, 3 series; Group: 1 primary, 2 secondary.</summary>
    public sealed class AxisData : Axis
    {
        private FormattedTextFrame _title;

        public int Type { get; set; } = 1;

        public int Group { get; set; } = 1;

        public List<TextSpan> Title
        {
            get => _title?.GetSpans();
            set => _title = value == null ? null : new FormattedTextFrame(value);
        }

        public CharacterFormat TickLabelFont { get; set; }

        bool Axis.HasTitle => _title != null;

        [ScriptIgnore]
        public AxisTitle AxisTitle => _title != null ? new ChartText(_title) : throw new InvalidOperationException("The axis has no title.");

        [ScriptIgnore]
        public FontPart TickLabels => TickLabelFont != null ? new FontPart(TickLabelFont) : throw new InvalidOperationException("The axis has no tick labels.");
    }

    /// <summary>A series: its name, categories and one data label per point (null: that point shows none).</summary>
    public sealed class SeriesData : Series
    {
        private List<FormattedTextFrame> _labels = new List<FormattedTextFrame>();

        public string Name { get; set; } = string.Empty;

        public List<object> Categories { get; set; } = new List<object>();

        public List<List<TextSpan>> Labels
        {
            get => _labels.Select(label => label?.GetSpans()).ToList();
            set => _labels = (value ?? new List<List<TextSpan>>()).Select(label => label == null ? null : new FormattedTextFrame(label)).ToList();
        }

        [ScriptIgnore]
        public bool HasDataLabels => _labels.Any(label => label != null);

        /// <summary>Excel gives the categories as a 1-based array; an array or a single value can be set.</summary>
        object Series.XValues
        {
            get
            {
                Array values = Array.CreateInstance(typeof(object), new[] { Categories.Count }, new[] { 1 });
                for (int i = 0; i < Categories.Count; i++)
                {
                    values.SetValue(Categories[i], i + 1);
                }

                return values;
            }
            set => Categories = value is Array values ? values.Cast<object>().ToList() : new List<object> { value };
        }

        public object Points(object Index = null)
        {
            if (Index == null || Index is Missing)
            {
                return new PointSet(_labels);
            }

            return new PointSet(_labels).Item(Convert.ToInt32(Index, CultureInfo.InvariantCulture));
        }
    }

    public sealed class SeriesSet : SeriesCollection
    {
        private readonly List<SeriesData> _series;

        internal SeriesSet(List<SeriesData> series)
        {
            _series = series;
        }

        public int Count => _series.Count;

        public Series Item(object Index)
        {
            return _series[Convert.ToInt32(Index, CultureInfo.InvariantCulture) - 1];
        }
    }

    public sealed class PointSet : Points
    {
        private readonly List<FormattedTextFrame> _labels;

        internal PointSet(List<FormattedTextFrame> labels)
        {
            _labels = labels;
        }

        public int Count => _labels.Count;

        public Point Item(int Index)
        {
            return new DataPoint(_labels[Index - 1]);
        }
    }

    public sealed class DataPoint : Point
    {
        private readonly FormattedTextFrame _label;

        internal DataPoint(FormattedTextFrame label)
        {
            _label = label;
        }

        public DataLabel DataLabel => _label != null ? new ChartText(_label) : throw new InvalidOperationException("The point has no data label.");
    }

    /// <summary>A chart title, axis title or data label: its text, and through Format.TextFrame2 its runs and fonts.</summary>
    public sealed class ChartText : ChartTitle, AxisTitle, DataLabel
    {
        private readonly FormattedTextFrame _frame;

        internal ChartText(FormattedTextFrame frame)
        {
            _frame = frame;
        }

        public string Text
        {
            get => _frame.Text;
            set => _frame.TextRange.Text = value ?? string.Empty;
        }

        public ChartTextFormat Format => new ChartTextFormat(_frame);
    }

    public sealed class ChartTextFormat
    {
        internal ChartTextFormat(FormattedTextFrame frame)
        {
            TextFrame2 = frame;
        }

        public TextFrame2 TextFrame2 { get; }
    }

    /// <summary>A chart part with one font and no text of its own: the legend, an axis's tick labels.</summary>
    public sealed class FontPart
    {
        internal FontPart(CharacterFormat format)
        {
            Font = new ExcelFont(format);
        }

        public Font Font { get; }
    }
}
