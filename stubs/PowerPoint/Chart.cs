// Stand-in for Microsoft PowerPoint itself: a chart held in memory, with the members the add-in reaches late-bound
// (HasTitle, ChartTitle, Legend, Axes(type, group), SeriesCollection(), series Name, XValues, HasDataLabels,
// Points(), DataLabel()). Its texts are text frames, so their fonts scale like any other text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Office.Interop.PowerPoint;
using StandIn.Office;

namespace StandIn.PowerPoint
{
    public sealed class ChartData : Chart
    {
        private ChartText _title;

        /// <summary>The title's text (null: the chart has no title).</summary>
        public List<TextSpan> Title
        {
            get => _title?.Frame.GetSpans();
            set => _title = value == null ? null : new ChartText(value);
        }

        public ChartFontHolder Legend { get; set; }

        public List<ChartAxis> AxisList { get; set; } = new List<ChartAxis>();

        public List<ChartSeries> SeriesList { get; set; } = new List<ChartSeries>();

        [ScriptIgnore]
        public bool HasTitle => _title != null;

        [ScriptIgnore]
        public ChartText ChartTitle => _title ?? throw new InvalidOperationException("The chart has no title.");

        /// <summary>Type 1 category, 2 value, 3 series; AxisGroup 1 primary, 2 secondary. A missing axis throws.</summary>
        public ChartAxis Axes(int Type, int AxisGroup = 1)
        {
            return AxisList.FirstOrDefault(a => a.Type == Type && a.AxisGroup == AxisGroup) ?? throw new InvalidOperationException("The chart has no such axis.");
        }

        public ChartItems<ChartSeries> SeriesCollection()
        {
            return new ChartItems<ChartSeries>(SeriesList);
        }
    }

    public sealed class ChartAxis
    {
        private ChartText _title;

        public int Type { get; set; }

        public int AxisGroup { get; set; } = 1;

        public List<TextSpan> Title
        {
            get => _title?.Frame.GetSpans();
            set => _title = value == null ? null : new ChartText(value);
        }

        public ChartFontHolder TickLabels { get; set; }

        [ScriptIgnore]
        public bool HasTitle => _title != null;

        [ScriptIgnore]
        public ChartText AxisTitle => _title ?? throw new InvalidOperationException("The axis has no title.");
    }

    /// <summary>A series: its name, its categories (XValues, read as a 1-based array) and its data labels (null: none shown).</summary>
    public sealed class ChartSeries
    {
        private List<ChartText> _labels;

        public string Name { get; set; } = string.Empty;

        public List<object> Categories { get; set; } = new List<object>();

        public List<List<TextSpan>> DataLabels
        {
            get => _labels?.Select(label => label.Frame.GetSpans()).ToList();
            set => _labels = value?.Select(spans => new ChartText(spans)).ToList();
        }

        /// <summary>An array replaces the categories; a single string becomes the only category.</summary>
        [ScriptIgnore]
        public object XValues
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
            set => Categories = value is Array array ? array.Cast<object>().ToList() : new List<object> { value };
        }

        [ScriptIgnore]
        public bool HasDataLabels => _labels != null;

        public ChartItems<ChartPoint> Points()
        {
            return new ChartItems<ChartPoint>((_labels ?? new List<ChartText>()).Select(label => new ChartPoint(label)).ToList());
        }
    }

    public sealed class ChartPoint
    {
        private readonly ChartText _label;

        internal ChartPoint(ChartText label)
        {
            _label = label;
        }

        public ChartText DataLabel()
        {
            return _label;
        }
    }

    /// <summary>A chart collection: Count and Item(index from 1).</summary>
    public sealed class ChartItems<T>
    {
        private readonly List<T> _items;

        internal ChartItems(List<T> items)
        {
            _items = items;
        }

        public int Count => _items.Count;

        public T Item(int Index)
        {
            return _items[Index - 1];
        }
    }

    /// <summary>A title or data label: Text, and its frame under Format.TextFrame2 as Office gives it.</summary>
    public sealed class ChartText
    {
        internal ChartText(List<TextSpan> spans)
        {
            Frame = new FormattedTextFrame(spans);
        }

        internal FormattedTextFrame Frame { get; }

        public string Text
        {
            get => Frame.Text;
            set => Frame.TextRange.Text = value;
        }

        public ChartTextFormat Format => new ChartTextFormat(Frame);
    }

    public sealed class ChartTextFormat
    {
        internal ChartTextFormat(FormattedTextFrame frame)
        {
            TextFrame2 = frame;
        }

        public Microsoft.Office.Core.TextFrame2 TextFrame2 { get; }
    }

    /// <summary>A legend or tick labels: only a font.</summary>
    public sealed class ChartFontHolder
    {
        public ChartFont Font { get; set; } = new ChartFont();
    }

    public sealed class ChartFont
    {
        public double Size { get; set; } = 10;
    }
}
