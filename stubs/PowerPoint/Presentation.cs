// Stand-in for Microsoft PowerPoint itself: a presentation held in memory (slides, their shapes and notes pages,
// the window's selection). The public properties are also the document's JSON form (PresentationFile); Office's
// interop view of each object is its explicit interface implementation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using StandIn.Office;

namespace StandIn.PowerPoint
{
    public sealed class PowerPointApplication : Application, DocumentWindow
    {
        public PowerPointApplication(PresentationDocument presentation)
        {
            Presentation = presentation;
        }

        public PresentationDocument Presentation { get; }

        public Presentation ActivePresentation => Presentation;

        public DocumentWindow ActiveWindow => this;

        public string Version => "16.0";

        Selection DocumentWindow.Selection => new WindowSelection(Presentation);
    }

    public sealed class PresentationDocument : Presentation
    {
        [ScriptIgnore]
        public string FullName { get; set; } = string.Empty;

        [ScriptIgnore]
        public string Name { get; set; } = string.Empty;

        public List<PresentationSlide> Slides { get; set; } = new List<PresentationSlide>();

        /// <summary>The window's selection; null selects the first slide.</summary>
        public SelectionState Selection { get; set; }

        Slides Presentation.Slides
        {
            get
            {
                for (int i = 0; i < Slides.Count; i++)
                {
                    Slides[i].Index = i + 1;
                }

                return new SlideSet(Slides);
            }
        }
    }

    public sealed class PresentationSlide : Slide
    {
        public List<SlideShape> Shapes { get; set; } = new List<SlideShape>();

        /// <summary>The shapes of the slide's notes page (null: the slide has none).</summary>
        public List<SlideShape> Notes { get; set; }

        internal int Index { get; set; } = 1;

        int Slide.SlideIndex => Index;

        Shapes Slide.Shapes => new ShapeSet(Shapes);

        SlideRange Slide.NotesPage => Notes == null ? null : new SlideSet(new List<PresentationSlide> { new PresentationSlide { Shapes = Notes, Index = Index } });
    }

    /// <summary>
    /// Which slide is shown (1-based), which of its shapes are selected (1-based indexes) and, inside the first of
    /// them, which characters (TextStart 1-based, TextLength above 0 makes it a text selection).
    /// </summary>
    public sealed class SelectionState
    {
        public int Slide { get; set; } = 1;

        public List<int> Shapes { get; set; }

        public int TextStart { get; set; } = 1;

        public int TextLength { get; set; }
    }

    internal sealed class WindowSelection : Selection
    {
        private readonly PresentationDocument _presentation;
        private readonly SelectionState _state;

        internal WindowSelection(PresentationDocument presentation)
        {
            _presentation = presentation;
            _state = presentation.Selection ?? new SelectionState();
        }

        public PpSelectionType Type =>
            _presentation.Slides.Count == 0 ? PpSelectionType.ppSelectionNone :
            _state.Shapes == null || _state.Shapes.Count == 0 ? PpSelectionType.ppSelectionSlides :
            _state.TextLength > 0 ? PpSelectionType.ppSelectionText : PpSelectionType.ppSelectionShapes;

        public SlideRange SlideRange
        {
            get
            {
                Require(PpSelectionType.ppSelectionSlides);
                return new SlideSet(new List<PresentationSlide> { CurrentSlide });
            }
        }

        public ShapeRange ShapeRange
        {
            get
            {
                Require(PpSelectionType.ppSelectionShapes);
                return new ShapeSet(_state.Shapes.Select(i => CurrentSlide.Shapes[i - 1]).ToList());
            }
        }

        public TextRange2 TextRange2
        {
            get
            {
                Require(PpSelectionType.ppSelectionText);
                return ((Shape)CurrentSlide.Shapes[_state.Shapes[0] - 1]).TextFrame2.TextRange.get_Characters(_state.TextStart, _state.TextLength);
            }
        }

        private PresentationSlide CurrentSlide
        {
            get
            {
                PresentationSlide slide = _presentation.Slides[_state.Slide - 1];
                slide.Index = _state.Slide;
                return slide;
            }
        }

        /// <summary>PowerPoint refuses a selection member of a kind beyond what is selected.</summary>
        private void Require(PpSelectionType least)
        {
            if (Type < least)
            {
                throw new InvalidOperationException("Nothing appropriate is currently selected.");
            }
        }
    }

    /// <summary>The presentation's slides, a selection's slides or a notes page.</summary>
    internal sealed class SlideSet : Slides, SlideRange
    {
        private readonly List<PresentationSlide> _slides;

        internal SlideSet(List<PresentationSlide> slides)
        {
            _slides = slides;
        }

        public int Count => _slides.Count;

        public Slide this[object Index] => _slides[Convert.ToInt32(Index) - 1];

        public Shapes Shapes => ((Slide)_slides[0]).Shapes;
    }

    /// <summary>A slide's shapes, a group's items or the selected shapes.</summary>
    internal sealed class ShapeSet : Shapes, GroupShapes, ShapeRange
    {
        private readonly List<SlideShape> _shapes;

        internal ShapeSet(List<SlideShape> shapes)
        {
            _shapes = shapes;
        }

        public int Count => _shapes.Count;

        public Shape this[object Index] => _shapes[Convert.ToInt32(Index) - 1];
    }

    /// <summary>
    /// A shape: a text box (Text), a table (rows of cells, each a shape with Text), a group (Group), SmartArt (one
    /// text per node) or a chart. Text is the frame's runs as spans.
    /// </summary>
    public sealed class SlideShape : Shape, Table
    {
        private FormattedTextFrame _frame;
        private SmartArtDiagram _smartArt;

        public List<TextSpan> Text
        {
            get => _frame?.GetSpans();
            set => _frame = value == null ? null : new FormattedTextFrame(value);
        }

        public List<List<SlideShape>> Table { get; set; }

        public List<SlideShape> Group { get; set; }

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

        MsoTriState Shape.HasTextFrame => Flag(_frame != null);

        TextFrame2 Shape.TextFrame2 => _frame ?? throw new InvalidOperationException("This shape has no text frame.");

        MsoTriState Shape.HasTable => Flag(Table != null);

        Table Shape.Table => Table != null ? this : throw new InvalidOperationException("This shape has no table.");

        MsoTriState Shape.HasSmartArt => Flag(_smartArt != null);

        SmartArt Shape.SmartArt => _smartArt ?? throw new InvalidOperationException("This shape has no SmartArt.");

        MsoTriState Shape.HasChart => Flag(Chart != null);

        Chart Shape.Chart => Chart ?? throw new InvalidOperationException("This shape has no chart.");

        GroupShapes Shape.GroupItems => Group != null ? new ShapeSet(Group) : throw new InvalidOperationException("This shape is not a group.");

        Rows Table.Rows => new TableCount(Table.Count);

        Columns Table.Columns => new TableCount(Table.Count == 0 ? 0 : Table[0].Count);

        Cell Table.Cell(int Row, int Column) => new TableCell(Table[Row - 1][Column - 1]);

        private static MsoTriState Flag(bool value)
        {
            return value ? MsoTriState.msoTrue : MsoTriState.msoFalse;
        }
    }

    internal sealed class TableCount : Rows, Columns
    {
        internal TableCount(int count)
        {
            Count = count;
        }

        public int Count { get; }
    }

    internal sealed class TableCell : Cell
    {
        internal TableCell(Shape shape)
        {
            Shape = shape;
        }

        public Shape Shape { get; }
    }
}
