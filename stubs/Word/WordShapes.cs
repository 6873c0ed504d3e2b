// Stand-in for Microsoft Word itself: inline and floating shapes of the in-memory document (text boxes, groups,
// charts, SmartArt) and the charts' text, which Office keeps in text frames (StandIn.Office.FormattedTextFrame).
// Charts are reached late-bound, as Word's chart object model is.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using StandIn.Office;

namespace StandIn.Word
{
    /// <summary>What a shape may hold besides text: a chart or a SmartArt diagram.</summary>
    public abstract class WordGraphic
    {
        internal WordChart ChartData { get; set; }

        internal SmartArtDiagram Diagram { get; set; }

        public MsoTriState HasChart => ChartData != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public object Chart => ChartData ?? throw new InvalidOperationException("The shape has no chart.");

        public MsoTriState HasSmartArt => Diagram != null ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public SmartArt SmartArt => Diagram ?? throw new InvalidOperationException("The shape has no SmartArt.");
    }

    /// <summary>A shape in the text flow, on its own "/" character.</summary>
    public sealed class WordInlineShape : WordGraphic, InlineShape
    {
        internal WordInlineShape(WordRange anchor)
        {
            Anchor = anchor;
        }

        internal WordRange Anchor { get; }
    }

    /// <summary>
    /// A floating shape anchored at a paragraph's start: a text box (its text is its part of the text frame
    /// story), a chart, a SmartArt diagram, or a group of shapes.
    /// </summary>
    public sealed class WordShape : WordGraphic, Shape
    {
        internal WordShape(string name, WordRange anchor)
        {
            Name = name ?? string.Empty;
            Anchor = anchor;
        }

        public string Name { get; }

        internal WordRange Anchor { get; }

        /// <summary>The text box's text, or null.</summary>
        internal WordRange Text { get; set; }

        internal List<WordShape> Items { get; } = new List<WordShape>();

        public MsoShapeType Type => Items.Count > 0 ? MsoShapeType.msoGroup : MsoShapeType.msoAutoShape;

        public GroupShapes GroupItems => Items.Count > 0 ? new WordGroupShapes(Items) : throw new InvalidOperationException("The shape is not a group.");

        public TextFrame TextFrame => new WordTextFrame(Text);
    }

    public sealed class WordTextFrame : TextFrame
    {
        private readonly WordRange _text;

        internal WordTextFrame(WordRange text)
        {
            _text = text;
        }

        public int HasText => _text != null && _text.Text.Trim('\r').Length > 0 ? -1 : 0;

        public Range TextRange => _text?.Duplicate ?? throw new InvalidOperationException("The shape has no text frame.");
    }

    public sealed class WordInlineShapes : InlineShapes
    {
        private readonly List<WordInlineShape> _shapes;

        internal WordInlineShapes(List<WordInlineShape> shapes)
        {
            _shapes = shapes;
        }

        public int Count => _shapes.Count;

        public InlineShape this[int Index] => _shapes[Index - 1];
    }

    public sealed class WordShapeRange : ShapeRange
    {
        private readonly List<WordShape> _shapes;

        internal WordShapeRange(List<WordShape> shapes)
        {
            _shapes = shapes;
        }

        public int Count => _shapes.Count;

        public IEnumerator GetEnumerator()
        {
            return _shapes.GetEnumerator();
        }
    }

    public sealed class WordGroupShapes : GroupShapes
    {
        private readonly List<WordShape> _shapes;

        internal WordGroupShapes(List<WordShape> shapes)
        {
            _shapes = shapes;
        }

        public IEnumerator GetEnumerator()
        {
            return _shapes.GetEnumerator();
        }
    }

    /// <summary>
    /// A chart: its title, axis titles (by axis type 1-3 and group 1-2), and series with name, category labels
    /// (XValues, read as a 1-based array) and data labels. Asking for a missing axis throws, as Word does.
    /// </summary>
    public sealed class WordChart
    {
        internal ChartText Title { get; set; }

        internal List<ChartAxis> AxisList { get; } = new List<ChartAxis>();

        internal List<ChartSeries> Series { get; } = new List<ChartSeries>();

        public bool HasTitle => Title != null;

        public ChartText ChartTitle => Title ?? throw new InvalidOperationException("The chart has no title.");

        public ChartAxis Axes(int Type, int AxisGroup)
        {
            return AxisList.FirstOrDefault(a => a.Type == Type && a.Group == AxisGroup) ?? throw new InvalidOperationException("The chart has no such axis.");
        }

        public ChartSeriesCollection SeriesCollection()
        {
            return new ChartSeriesCollection(Series);
        }
    }

    /// <summary>A chart's piece of text: Text reads and writes its text frame, Format.TextFrame2 is the frame.</summary>
    public sealed class ChartText
    {
        internal ChartText(FormattedTextFrame frame)
        {
            Frame = frame;
        }

        internal FormattedTextFrame Frame { get; }

        public string Text
        {
            get => Frame.Text;
            set => Frame.TextRange.Text = value;
        }

        public ChartFormat Format => new ChartFormat(Frame);
    }

    public sealed class ChartFormat
    {
        internal ChartFormat(TextFrame2 frame)
        {
            TextFrame2 = frame;
        }

        public TextFrame2 TextFrame2 { get; }
    }

    public sealed class ChartAxis
    {
        internal int Type { get; set; }

        internal int Group { get; set; }

        internal ChartText Title { get; set; }

        public bool HasTitle => Title != null;

        public ChartText AxisTitle => Title ?? throw new InvalidOperationException("The axis has no title.");
    }

    public sealed class ChartSeriesCollection
    {
        private readonly List<ChartSeries> _series;

        internal ChartSeriesCollection(List<ChartSeries> series)
        {
            _series = series;
        }

        public int Count => _series.Count;

        public ChartSeries Item(int Index)
        {
            return _series[Index - 1];
        }
    }

    public sealed class ChartSeries
    {
        private object _xValues = new object[0];

        public string Name { get; set; } = string.Empty;

        /// <summary>Category labels: an array (read back 1-based, as COM hands it) or one string.</summary>
        public object XValues
        {
            get
            {
                if (!(_xValues is Array values))
                {
                    return _xValues;
                }

                Array oneBased = Array.CreateInstance(typeof(object), new[] { values.Length }, new[] { 1 });
                for (int i = 0; i < values.Length; i++)
                {
                    oneBased.SetValue(values.GetValue(values.GetLowerBound(0) + i), i + 1);
                }

                return oneBased;
            }
            set
            {
                if (!(value is Array values))
                {
                    _xValues = value;
                    return;
                }

                // Copied by index: Mono cannot enumerate a 1-based array through LINQ.
                object[] copy = new object[values.Length];
                for (int i = 0; i < copy.Length; i++)
                {
                    copy[i] = values.GetValue(values.GetLowerBound(0) + i);
                }

                _xValues = copy;
            }
        }

        /// <summary>The labels as stored (a 0-based array or one string).</summary>
        internal object StoredXValues => _xValues;

        /// <summary>A point's label, or null when the point has none.</summary>
        internal List<ChartText> Labels { get; } = new List<ChartText>();

        public bool HasDataLabels => Labels.Any(l => l != null);

        public ChartPoints Points()
        {
            return new ChartPoints(Labels);
        }
    }

    public sealed class ChartPoints
    {
        private readonly List<ChartText> _labels;

        internal ChartPoints(List<ChartText> labels)
        {
            _labels = labels;
        }

        public int Count => _labels.Count;

        public ChartPoint Item(int Index)
        {
            return new ChartPoint(_labels[Index - 1]);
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
            return _label ?? throw new InvalidOperationException("The point has no data label.");
        }
    }
}
