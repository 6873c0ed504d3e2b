// Stand-in for Microsoft Word itself: a plain in-memory Word application and document (stories of formatted
// characters, tables, inline and floating shapes, hyperlinks, the selection). WordRange.cs holds the ranges over
// it, WordShapes.cs the shapes and charts, WordJson.cs the JSON load and save.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Word;

namespace StandIn.Word
{
    /// <summary>
    /// How one character looks, as Word keeps it. Colours are 0x00BBGGRR (Color and the shading colours are
    /// wdColorAutomatic when none is set); Highlight is a WdColorIndex, 0 for none; Link is the address of the
    /// hyperlink the character belongs to.
    /// </summary>
    public sealed class WordCharFormat
    {
        public float Size { get; set; } = 11;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public int Underline { get; set; }
        public bool StrikeThrough { get; set; }
        public bool DoubleStrikeThrough { get; set; }
        public bool Superscript { get; set; }
        public bool Subscript { get; set; }
        public int Color { get; set; } = (int)WdColor.wdColorAutomatic;
        public int Highlight { get; set; }
        public int ShadingTexture { get; set; }
        public int ShadingBackground { get; set; } = (int)WdColor.wdColorAutomatic;
        public int ShadingForeground { get; set; } = (int)WdColor.wdColorAutomatic;
        public string Link { get; set; }
        public string LinkSubAddress { get; set; }

        public WordCharFormat Clone()
        {
            return (WordCharFormat)MemberwiseClone();
        }
    }

    /// <summary>
    /// One story: its characters and their formats. Every range made over it is kept (weakly) so that an edit
    /// moves the ranges after it, the way Word's ranges follow the text.
    /// </summary>
    internal sealed class Story
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly List<WordCharFormat> _formats = new List<WordCharFormat>();
        private readonly List<WeakReference<WordRange>> _ranges = new List<WeakReference<WordRange>>();
        private int _purgeAt = 256;

        internal Story(WordDocument document, WdStoryType type)
        {
            Document = document;
            Type = type;
        }

        internal WordDocument Document { get; }

        internal WdStoryType Type { get; }

        internal string Text => _text.ToString();

        internal int Length => _text.Length;

        internal WordCharFormat FormatAt(int index)
        {
            return _formats[index];
        }

        internal void SetFormat(int index, WordCharFormat format)
        {
            _formats[index] = format;
        }

        /// <summary>What text typed at a position would look like: the character before it, else the one at it.</summary>
        internal WordCharFormat InsertionFormat(int position)
        {
            if (position > 0 && position <= _formats.Count)
            {
                return _formats[position - 1];
            }

            return _formats.Count > 0 ? _formats[0] : new WordCharFormat();
        }

        internal void Append(string text, WordCharFormat format)
        {
            _text.Append(text);
            _formats.AddRange(Enumerable.Repeat(format.Clone(), text.Length));
        }

        /// <summary>
        /// Replaces [start, end) with text, which takes the look of the first character replaced. A hyperlink is a
        /// field, not a look, so the new text is not linked. Ranges move: a position before the edit stays, one
        /// after it shifts, one inside it goes to the edit's start (a range's start) or past the new text (its end).
        /// </summary>
        internal void Replace(int start, int end, string text)
        {
            WordCharFormat format = (end > start ? _formats[start] : InsertionFormat(start)).Clone();
            format.Link = null;
            format.LinkSubAddress = null;
            _text.Remove(start, end - start).Insert(start, text);
            _formats.RemoveRange(start, end - start);
            _formats.InsertRange(start, Enumerable.Repeat(format, text.Length));
            foreach (WordRange range in LiveRanges())
            {
                range.Move(start, end, text.Length);
            }
        }

        internal void Track(WordRange range)
        {
            if (_ranges.Count >= _purgeAt)
            {
                _ranges.RemoveAll(r => !r.TryGetTarget(out _));
                _purgeAt = Math.Max(256, _ranges.Count * 2);
            }

            _ranges.Add(new WeakReference<WordRange>(range));
        }

        private IEnumerable<WordRange> LiveRanges()
        {
            foreach (WeakReference<WordRange> reference in _ranges.ToList())
            {
                if (reference.TryGetTarget(out WordRange range))
                {
                    yield return range;
                }
            }
        }

        /// <summary>
        /// The (start, end) of each paragraph: a paragraph ends after "\r", or after "\r\a" in a table cell.
        /// </summary>
        internal List<KeyValuePair<int, int>> ParagraphBounds()
        {
            List<KeyValuePair<int, int>> bounds = new List<KeyValuePair<int, int>>();
            int start = 0;
            for (int i = 0; i < _text.Length; i++)
            {
                if (_text[i] == '\r' && !(i + 1 < _text.Length && _text[i + 1] == '\a'))
                {
                    bounds.Add(new KeyValuePair<int, int>(start, i + 1));
                    start = i + 1;
                }
                else if (_text[i] == '\a')
                {
                    bounds.Add(new KeyValuePair<int, int>(start, i + 1));
                    start = i + 1;
                }
            }

            if (start < _text.Length)
            {
                bounds.Add(new KeyValuePair<int, int>(start, _text.Length));
            }

            return bounds;
        }
    }

    public sealed class WordApplication : Application
    {
        public WordApplication(WordDocument document)
        {
            ActiveDocument = document;
        }

        public Document ActiveDocument { get; }

        public Selection Selection => ((WordDocument)ActiveDocument).Selection;

        public string Version => "16.0";
    }

    /// <summary>
    /// A document: the main text story, one text frame story that holds every text box's text one after the other
    /// (each text box owns its part), the tables of the main story, the inline shapes (each on one "/" character)
    /// and the floating shapes (each anchored at the start of a paragraph).
    /// </summary>
    public sealed class WordDocument : Document
    {
        public WordDocument(string fullName)
        {
            FullName = fullName ?? string.Empty;
            Name = System.IO.Path.GetFileName(FullName);
            Main = new Story(this, WdStoryType.wdMainTextStory);
            TextFrames = new Story(this, WdStoryType.wdTextFrameStory);
            Selection = new WordSelection(new WordRange(Main, 0, 0));
        }

        public string FullName { get; }

        public string Name { get; }

        public WordSelection Selection { get; }

        internal Story Main { get; }

        internal Story TextFrames { get; }

        internal List<WordTable> Tables { get; } = new List<WordTable>();

        internal List<WordInlineShape> InlineShapeList { get; } = new List<WordInlineShape>();

        /// <summary>Floating shapes, groups as one shape.</summary>
        internal List<WordShape> Shapes { get; } = new List<WordShape>();

        public StoryRanges StoryRanges => new WordStoryRanges(this);

        public Range Content => new WordRange(Main, 0, Main.Length);

        public Hyperlinks Hyperlinks => new WordHyperlinks(Main, 0, Main.Length);

        /// <summary>Every text box, those inside groups included, in the order of their text.</summary>
        internal IEnumerable<WordShape> TextBoxes()
        {
            return AllShapes(Shapes).Where(s => s.Text != null).OrderBy(s => s.Text.Start);
        }

        internal static IEnumerable<WordShape> AllShapes(IEnumerable<WordShape> shapes)
        {
            foreach (WordShape shape in shapes)
            {
                yield return shape;
                foreach (WordShape item in AllShapes(shape.Items))
                {
                    yield return item;
                }
            }
        }

        /// <summary>The main story has one range; the text frame story has one per text box, in text order.</summary>
        internal Range NextStoryRange(WordRange range)
        {
            if (range.Story != TextFrames)
            {
                return null;
            }

            WordShape next = TextBoxes().FirstOrDefault(s => s.Text.Start >= range.End && s.Text.End > s.Text.Start);
            return next == null ? null : next.Text.Duplicate;
        }
    }

    public sealed class WordStoryRanges : StoryRanges
    {
        private readonly WordDocument _document;

        internal WordStoryRanges(WordDocument document)
        {
            _document = document;
        }

        public IEnumerator GetEnumerator()
        {
            yield return _document.Content;
            WordShape first = _document.TextBoxes().FirstOrDefault(s => s.Text.End > s.Text.Start);
            if (first != null)
            {
                yield return first.Text.Duplicate;
            }
        }
    }

    /// <summary>
    /// The selection: a text range of the main story, or floating shapes (ChildShapeRange: shapes picked inside
    /// a group; the range is then collapsed at the first shape's anchor).
    /// </summary>
    public sealed class WordSelection : Selection
    {
        internal WordSelection(WordRange range)
        {
            Anchor = range;
        }

        internal WordRange Anchor { get; private set; }

        internal List<WordShape> Shapes { get; } = new List<WordShape>();

        internal List<WordShape> ChildShapes { get; } = new List<WordShape>();

        public Range Range => Anchor.Duplicate;

        public WdSelectionType Type
        {
            get
            {
                if (Shapes.Count > 0 || ChildShapes.Count > 0)
                {
                    return WdSelectionType.wdSelectionShape;
                }

                if (Anchor.Start == Anchor.End)
                {
                    return WdSelectionType.wdSelectionIP;
                }

                bool oneInlineShape = Anchor.End - Anchor.Start == 1 &&
                                      Anchor.Story.Document.InlineShapeList.Any(s => s.Anchor.Story == Anchor.Story && s.Anchor.Start == Anchor.Start);
                return oneInlineShape ? WdSelectionType.wdSelectionInlineShape : WdSelectionType.wdSelectionNormal;
            }
        }

        public ShapeRange ShapeRange => new WordShapeRange(Shapes);

        public ShapeRange ChildShapeRange => new WordShapeRange(ChildShapes);

        internal void Select(WordRange range)
        {
            Anchor = range;
        }
    }
}
