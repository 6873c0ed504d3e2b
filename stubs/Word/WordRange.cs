// Stand-in for Microsoft Word itself: ranges over the in-memory document's stories, with their font, shading,
// characters, words, paragraphs, table cells and hyperlinks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;

namespace StandIn.Word
{
    /// <summary>[Start, End) of one story; it moves with edits of its story (see Story.Replace).</summary>
    public sealed class WordRange : Range
    {
        private int _start;
        private int _end;

        internal WordRange(Story story, int start, int end)
        {
            Story = story;
            _start = start;
            _end = end;
            story.Track(this);
        }

        internal Story Story { get; }

        public int Start => _start;

        public int End
        {
            get => _end;
            set => SetRange(_start, value);
        }

        public string Text
        {
            get => Story.Text.Substring(_start, _end - _start);
            set
            {
                string text = value ?? string.Empty;
                int start = _start;
                Story.Replace(_start, _end, text);
                _start = start;
                _end = start + text.Length;
            }
        }

        public Font Font => new WordFont(this);

        public WdStoryType StoryType => Story.Type;

        public Range Duplicate => new WordRange(Story, _start, _end);

        public Characters Characters => new WordCharacters(this);

        public Words Words => new WordWords(this);

        public Paragraphs Paragraphs => new WordParagraphs(this);

        /// <summary>The table cells this range overlaps, row by row; none outside a table.</summary>
        public Cells Cells => new WordCells(Story.Document.Tables
            .SelectMany(t => t.Rows.SelectMany(r => r))
            .Where(c => c.CellRange.Story == Story && Overlaps(c.CellRange.Start, c.CellRange.End))
            .ToList());

        /// <summary>Inline shapes whose character lies in the range (a shape whose character was replaced is gone).</summary>
        public InlineShapes InlineShapes => new WordInlineShapes(Story.Document.InlineShapeList
            .Where(s => s.Anchor.Story == Story && s.Anchor.End > s.Anchor.Start && Overlaps(s.Anchor.Start, s.Anchor.End))
            .ToList());

        /// <summary>Floating shapes anchored in the range.</summary>
        public ShapeRange ShapeRange => new WordShapeRange(Story.Document.Shapes
            .Where(s => s.Anchor.Story == Story && s.Anchor.Start >= _start && (s.Anchor.Start < _end || s.Anchor.Start == _start))
            .ToList());

        /// <summary>The hyperlinks that overlap the range.</summary>
        public Hyperlinks Hyperlinks => new WordHyperlinks(Story, _start, _end);

        public WdColorIndex HighlightColorIndex
        {
            get => (WdColorIndex)Read(f => f.Highlight);
            set => Apply(f => f.Highlight = (int)value);
        }

        public Shading Shading => new WordShading(this);

        public Range NextStoryRange => Story.Document.NextStoryRange(this);

        public Document Document => Story.Document;

        public void SetRange(int Start, int End)
        {
            _start = Math.Max(0, Math.Min(Story.Length, Start));
            _end = Math.Max(_start, Math.Min(Story.Length, End));
        }

        internal void Move(int start, int end, int newLength)
        {
            _start = Moved(_start, start, end, newLength, false);
            _end = Math.Max(_start, Moved(_end, start, end, newLength, true));
        }

        private static int Moved(int position, int start, int end, int newLength, bool isEnd)
        {
            if (position <= start)
            {
                return position;
            }

            if (position < end)
            {
                return isEnd ? start + newLength : start;
            }

            return position + newLength - (end - start);
        }

        /// <summary>True when [start, end) shares a character with the range, or holds a collapsed range's position.</summary>
        internal bool Overlaps(int start, int end)
        {
            return _start == _end ? start <= _start && _start < end : start < _end && _start < end;
        }

        /// <summary>One value when every character agrees (the insertion point's for an empty range), else 9999999.</summary>
        internal int Read(Func<WordCharFormat, int> get)
        {
            if (_start == _end)
            {
                return get(Story.InsertionFormat(_start));
            }

            int first = get(Story.FormatAt(_start));
            for (int i = _start + 1; i < _end; i++)
            {
                if (get(Story.FormatAt(i)) != first)
                {
                    return (int)WdConstants.wdUndefined;
                }
            }

            return first;
        }

        internal void Apply(Action<WordCharFormat> change)
        {
            for (int i = _start; i < _end; i++)
            {
                WordCharFormat format = Story.FormatAt(i).Clone();
                change(format);
                Story.SetFormat(i, format);
            }
        }

        /// <summary>The (start, end) of each piece of the range, each ending where pieceEnd says.</summary>
        internal List<KeyValuePair<int, int>> Pieces(Func<string, int, int> pieceEnd)
        {
            string text = Story.Text;
            List<KeyValuePair<int, int>> pieces = new List<KeyValuePair<int, int>>();
            for (int i = _start; i < _end;)
            {
                int next = Math.Min(_end, pieceEnd(text, i));
                pieces.Add(new KeyValuePair<int, int>(i, next));
                i = next;
            }

            return pieces;
        }
    }

    /// <summary>Flags read -1, 0 or 9999999 (mixed); any non-zero value written means true.</summary>
    public sealed class WordFont : Font
    {
        private readonly WordRange _range;

        internal WordFont(WordRange range)
        {
            _range = range;
        }

        public int Bold
        {
            get => Flag(f => f.Bold);
            // Any non-zero value sets bold, so wdToggle turns bold on here instead of switching it
            // as Word does; the Italic, StrikeThrough, DoubleStrikeThrough, Superscript and
            // Subscript setters below behave the same way.
            set => _range.Apply(f => f.Bold = value != 0);
        }

        public int Italic
        {
            get => Flag(f => f.Italic);
            set => _range.Apply(f => f.Italic = value != 0);
        }

        public WdUnderline Underline
        {
            get => (WdUnderline)_range.Read(f => f.Underline);
            set => _range.Apply(f => f.Underline = (int)value);
        }

        public int StrikeThrough
        {
            get => Flag(f => f.StrikeThrough);
            set => _range.Apply(f => f.StrikeThrough = value != 0);
        }

        public int DoubleStrikeThrough
        {
            get => Flag(f => f.DoubleStrikeThrough);
            set => _range.Apply(f => f.DoubleStrikeThrough = value != 0);
        }

        public int Superscript
        {
            get => Flag(f => f.Superscript);
            set => _range.Apply(f => f.Superscript = value != 0);
        }

        public int Subscript
        {
            get => Flag(f => f.Subscript);
            set => _range.Apply(f => f.Subscript = value != 0);
        }

        /// <summary>
        /// Sizes are compared in hundredths of a point. The add-in writes Size late-bound as a double
        /// (which Mono does not narrow to float) and statically as a float, so both are taken.
        /// </summary>
        public double Size
        {
            get
            {
                int size = _range.Read(f => (int)Math.Round(f.Size * 100));
                return size == (int)WdConstants.wdUndefined ? size : size / 100d;
            }
            set => _range.Apply(f => f.Size = (float)value);
        }

        float Font.Size
        {
            get => (float)Size;
            set => Size = value;
        }

        public WdColor Color
        {
            get => (WdColor)_range.Read(f => f.Color);
            set => _range.Apply(f => f.Color = (int)value);
        }

        public Shading Shading => new WordShading(_range);

        private int Flag(Func<WordCharFormat, bool> get)
        {
            return _range.Read(f => get(f) ? -1 : 0);
        }
    }

    /// <summary>Character shading. A colour index reads from and writes to the colour through Word's 16-colour palette.</summary>
    public sealed class WordShading : Shading
    {
        private static readonly int[] Palette =
        {
            (int)WdColor.wdColorAutomatic, 0x000000, 0xFF0000, 0xFFFF00, 0x00FF00, 0xFF00FF, 0x0000FF, 0x00FFFF,
            0xFFFFFF, 0x800000, 0x808000, 0x008000, 0x800080, 0x000080, 0x008080, 0x808080, 0xC0C0C0
        };

        private readonly WordRange _range;

        internal WordShading(WordRange range)
        {
            _range = range;
        }

        public WdTextureIndex Texture
        {
            get => (WdTextureIndex)_range.Read(f => f.ShadingTexture);
            set => _range.Apply(f => f.ShadingTexture = (int)value);
        }

        public WdColor BackgroundPatternColor
        {
            get => (WdColor)_range.Read(f => f.ShadingBackground);
            set => _range.Apply(f => f.ShadingBackground = (int)value);
        }

        public WdColorIndex BackgroundPatternColorIndex
        {
            get => ToIndex(_range.Read(f => f.ShadingBackground));
            set => _range.Apply(f => f.ShadingBackground = Palette[(int)value]);
        }

        /// <summary>
        /// This is read-only in this stub, while in Word ForegroundPatternColor can also be set.
        /// </summary>
        public WdColor ForegroundPatternColor => (WdColor)_range.Read(f => f.ShadingForeground);

        public WdColorIndex ForegroundPatternColorIndex
        {
            get => ToIndex(_range.Read(f => f.ShadingForeground));
            set => _range.Apply(f => f.ShadingForeground = Palette[(int)value]);
        }

        private static WdColorIndex ToIndex(int color)
        {
            int index = Array.IndexOf(Palette, color);
            return (WdColorIndex)(index >= 0 ? index : (int)WdConstants.wdUndefined);
        }
    }

    public sealed class WordCharacters : Characters
    {
        private readonly WordRange _range;

        internal WordCharacters(WordRange range)
        {
            _range = range;
        }

        public int Count => _range.End - _range.Start;

        /// <summary>
        /// An index outside 1..Count throws ArgumentOutOfRangeException here, where Word's
        /// Characters collection raises a COM error.
        /// </summary>
        public Range this[int Index] =>
            Index >= 1 && Index <= Count ? new WordRange(_range.Story, _range.Start + Index - 1, _range.Start + Index) : throw new ArgumentOutOfRangeException(nameof(Index));
    }

    /// <summary>A word is a run of letters and digits, or one other character, with the spaces after it.</summary>
    public sealed class WordWords : Words
    {
        private readonly WordRange _range;
        private readonly List<KeyValuePair<int, int>> _words;

        internal WordWords(WordRange range)
        {
            _range = range;
            _words = range.Pieces((text, i) =>
            {
                int next = i + 1;
                if (char.IsLetterOrDigit(text[i]))
                {
                    while (next < text.Length && char.IsLetterOrDigit(text[next]))
                    {
                        next++;
                    }
                }

                if (text[i] != '\r' && text[i] != '\a')
                {
                    while (next < text.Length && text[next] == ' ')
                    {
                        next++;
                    }
                }

                return next;
            });
        }

        public int Count => _words.Count;

        public Range this[int Index] => new WordRange(_range.Story, _words[Index - 1].Key, _words[Index - 1].Value);

        /// <summary>Only holds the interface's vtable slots; nothing calls it.</summary>
        void Words._VtblGap1_5()
        {
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 1; i <= Count; i++)
            {
                yield return this[i];
            }
        }
    }

    /// <summary>The whole paragraphs the range overlaps.</summary>
    public sealed class WordParagraphs : Paragraphs
    {
        private readonly WordRange _range;

        internal WordParagraphs(WordRange range)
        {
            _range = range;
        }

        public IEnumerator GetEnumerator()
        {
            foreach (KeyValuePair<int, int> bounds in _range.Story.ParagraphBounds().Where(b => _range.Overlaps(b.Key, b.Value)).ToList())
            {
                yield return new WordParagraph(new WordRange(_range.Story, bounds.Key, bounds.Value));
            }
        }
    }

    public sealed class WordParagraph : Paragraph
    {
        internal WordParagraph(WordRange range)
        {
            Range = range;
        }

        public Range Range { get; }
    }

    /// <summary>A table of the main story: rows of cells, each cell's text ending "\r\a".</summary>
    internal sealed class WordTable
    {
        internal List<List<WordCell>> Rows { get; } = new List<List<WordCell>>();
    }

    public sealed class WordCell : Cell
    {
        internal WordCell(WordRange range)
        {
            CellRange = range;
        }

        internal WordRange CellRange { get; }

        public Range Range => CellRange.Duplicate;
    }

    public sealed class WordCells : Cells
    {
        private readonly List<WordCell> _cells;

        internal WordCells(List<WordCell> cells)
        {
            _cells = cells;
        }

        public int Count => _cells.Count;

        public Cell this[int Index] => _cells[Index - 1];
    }

    /// <summary>
    /// The hyperlinks of [start, end) of a story: each is a longest run of characters linked to the same address.
    /// </summary>
    public sealed class WordHyperlinks : Hyperlinks
    {
        private readonly Story _story;
        private readonly int _start;
        private readonly int _end;

        internal WordHyperlinks(Story story, int start, int end)
        {
            _story = story;
            _start = start;
            _end = end;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < _story.Length;)
            {
                WordCharFormat format = _story.FormatAt(i);
                int next = i + 1;
                while (next < _story.Length && SameLink(_story.FormatAt(next), format))
                {
                    next++;
                }

                bool overlaps = _start == _end ? i <= _start && _start < next : i < _end && _start < next;
                if (format.Link != null && overlaps)
                {
                    yield return new WordHyperlink(new WordRange(_story, i, next), format.Link, format.LinkSubAddress);
                }

                i = next;
            }
        }

        /// <summary>Links the anchor range's characters; Type.Missing leaves an argument out.</summary>
        public Hyperlink Add(object Anchor, ref object Address, ref object SubAddress, ref object ScreenTip, ref object TextToDisplay, ref object Target)
        {
            WordRange anchor = (WordRange)Anchor;
            // ScreenTip, TextToDisplay and Target are ignored here. In Word, TextToDisplay
            // replaces the anchor's text and ScreenTip sets the tip shown for the link.
            string address = Address is string a ? a : null;
            string subAddress = SubAddress is string s ? s : null;
            anchor.Apply(f =>
            {
                f.Link = address ?? string.Empty;
                f.LinkSubAddress = subAddress;
            });
            return new WordHyperlink((WordRange)anchor.Duplicate, address, subAddress);
        }

        private static bool SameLink(WordCharFormat a, WordCharFormat b)
        {
            return a.Link == b.Link && a.LinkSubAddress == b.LinkSubAddress;
        }
    }

    public sealed class WordHyperlink : Hyperlink
    {
        internal WordHyperlink(WordRange range, string address, string subAddress)
        {
            Range = range;
            Address = address ?? string.Empty;
            SubAddress = subAddress ?? string.Empty;
        }

        public string Address { get; }

        public string SubAddress { get; }

        public Range Range { get; }
    }
}
