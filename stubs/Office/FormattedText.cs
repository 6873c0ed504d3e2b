// Stand-in for Microsoft Office itself: the text model that Office's shapes, SmartArt nodes and chart labels
// share (TextFrame2, TextRange2, Font2), held in memory. Every host stand-in builds its text frames from these.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Core;

namespace StandIn.Office
{
    /// <summary>
    /// How one character looks. Colours are 0x00BBGGRR; Highlight is null when there is none; BaselineOffset is
    /// positive for superscript, negative for subscript; UnderlineStyle 0 is none.
    /// </summary>
    public sealed class CharacterFormat
    {
        public double Size { get; set; } = 18;
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public int UnderlineStyle { get; set; }
        public bool Strike { get; set; }
        public int Color { get; set; }
        public int? Highlight { get; set; }
        public double BaselineOffset { get; set; }
        public string LinkAddress { get; set; }
        public string LinkSubAddress { get; set; }

        public CharacterFormat Clone()
        {
            return (CharacterFormat)MemberwiseClone();
        }

        public bool SameAs(CharacterFormat other)
        {
            return other != null && Size == other.Size && Bold == other.Bold && Italic == other.Italic &&
                   UnderlineStyle == other.UnderlineStyle && Strike == other.Strike && Color == other.Color &&
                   Highlight == other.Highlight && BaselineOffset == other.BaselineOffset &&
                   LinkAddress == other.LinkAddress && LinkSubAddress == other.LinkSubAddress;
        }
    }

    /// <summary>Text in one format: what a document file lists and what <see cref="FormattedTextFrame.GetSpans"/> gives back.</summary>
    public sealed class TextSpan
    {
        public TextSpan()
        {
        }

        public TextSpan(string text, CharacterFormat format)
        {
            Text = text;
            Format = format;
        }

        public string Text { get; set; }
        public CharacterFormat Format { get; set; }
    }

    /// <summary>
    /// A text frame: its characters with one format each. Paragraphs end after each '\r' (the mark belongs to
    /// its paragraph), runs are the longest spans of equal format.
    /// </summary>
    public sealed class FormattedTextFrame : TextFrame2
    {
        private readonly StringBuilder _text = new StringBuilder();
        private readonly List<CharacterFormat> _formats = new List<CharacterFormat>();

        public FormattedTextFrame()
        {
        }

        public FormattedTextFrame(IEnumerable<TextSpan> spans)
        {
            foreach (TextSpan span in spans ?? Enumerable.Empty<TextSpan>())
            {
                Append(span.Text, span.Format);
            }
        }

        public string Text => _text.ToString();

        public MsoTriState HasText => _text.Length > 0 ? MsoTriState.msoTrue : MsoTriState.msoFalse;

        public TextRange2 TextRange => new FormattedTextRange(this, 0, _text.Length, RangeItems.None);

        public FormattedTextFrame Append(string text, CharacterFormat format)
        {
            text = text ?? string.Empty;
            CharacterFormat shared = (format ?? new CharacterFormat()).Clone();
            _text.Append(text);
            _formats.AddRange(Enumerable.Repeat(shared, text.Length));
            return this;
        }

        /// <summary>The format of the character at a 0-based index.</summary>
        public CharacterFormat FormatAt(int index)
        {
            return _formats[index];
        }

        public List<TextSpan> GetSpans()
        {
            string text = Text;
            return Items(RangeItems.Runs, 0, text.Length)
                .Select(item => new TextSpan(text.Substring(item.Key, item.Value), _formats[item.Key].Clone()))
                .ToList();
        }

        internal int Length => _text.Length;

        internal void SetFormat(int index, CharacterFormat format)
        {
            _formats[index] = format;
        }

        /// <summary>What text typed at a 0-based position would look like: the character before it, else the one at it.</summary>
        internal CharacterFormat InsertionFormat(int start)
        {
            if (start > 0 && start <= _formats.Count)
            {
                return _formats[start - 1];
            }

            return _formats.Count > 0 ? _formats[0] : new CharacterFormat();
        }

        /// <summary>Replaces a span; the new text takes the format of the first character it replaces.</summary>
        internal void Replace(int start, int length, string text)
        {
            CharacterFormat format = length > 0 ? _formats[start] : InsertionFormat(start);
            _text.Remove(start, length).Insert(start, text);
            _formats.RemoveRange(start, length);
            _formats.InsertRange(start, Enumerable.Repeat(format, text.Length));
        }

        /// <summary>The 0-based (start, length) of each character, run or paragraph inside a span.</summary>
        internal List<KeyValuePair<int, int>> Items(RangeItems kind, int start, int length)
        {
            List<KeyValuePair<int, int>> items = new List<KeyValuePair<int, int>>();
            int end = start + length;
            for (int i = start; i < end;)
            {
                int next = i + 1;
                while (next < end &&
                       ((kind == RangeItems.Runs && _formats[next].SameAs(_formats[i])) ||
                        (kind == RangeItems.Paragraphs && _text[next - 1] != '\r')))
                {
                    next++;
                }

                items.Add(new KeyValuePair<int, int>(i, next - i));
                i = next;
            }

            return items;
        }
    }

    internal enum RangeItems
    {
        None,
        Characters,
        Runs,
        Paragraphs
    }

    /// <summary>
    /// A span of a <see cref="FormattedTextFrame"/>: reads and writes go straight to the frame. A range from
    /// get_X(-1, -1) spans the same text and counts its items of that kind.
    /// </summary>
    public sealed class FormattedTextRange : TextRange2
    {
        private readonly FormattedTextFrame _frame;
        private readonly int _start;
        private readonly RangeItems _items;
        private int _length;

        internal FormattedTextRange(FormattedTextFrame frame, int start, int length, RangeItems items)
        {
            _frame = frame;
            _start = start;
            _length = length;
            _items = items;
        }

        public string Text
        {
            get => _frame.Text.Substring(_start, _length);
            set
            {
                string text = value ?? string.Empty;
                _frame.Replace(_start, _length, text);
                _length = text.Length;
            }
        }

        public int Start => _start + 1;

        public int Length => _length;

        public int Count => _items == RangeItems.None ? 1 : _items == RangeItems.Characters ? _length : _frame.Items(_items, _start, _length).Count;

        public Font2 Font => new RangeFont(this);

        public TextRange2Items Characters => new TextRange2Items(get_Characters);

        public TextRange2Items Runs => new TextRange2Items(get_Runs);

        public TextRange2Items Paragraphs => new TextRange2Items(get_Paragraphs);

        /// <summary>PowerPoint's click action of the text, read late-bound as ActionSettings[ppMouseClick].</summary>
        public RangeActionSettings ActionSettings => new RangeActionSettings(this);

        public TextRange2 get_Characters(int Start = -1, int Length = -1)
        {
            return Item(RangeItems.Characters, Start, Length);
        }

        public TextRange2 get_Runs(int Start = -1, int Length = -1)
        {
            return Item(RangeItems.Runs, Start, Length);
        }

        public TextRange2 get_Paragraphs(int Start = -1, int Length = -1)
        {
            return Item(RangeItems.Paragraphs, Start, Length);
        }

        /// <summary>Start -1: all of them; otherwise items Start to Start+Length-1 (one when Length is omitted).</summary>
        private TextRange2 Item(RangeItems kind, int start, int length)
        {
            if (start == -1)
            {
                return new FormattedTextRange(_frame, _start, _length, kind);
            }

            length = Math.Max(1, length);
            if (kind == RangeItems.Characters)
            {
                if (start < 1 || start > _length)
                {
                    throw new ArgumentOutOfRangeException(nameof(start));
                }

                return new FormattedTextRange(_frame, _start + start - 1, Math.Min(length, _length - start + 1), RangeItems.None);
            }

            List<KeyValuePair<int, int>> items = _frame.Items(kind, _start, _length);
            if (start < 1 || start > items.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(start));
            }

            KeyValuePair<int, int> last = items[Math.Min(items.Count, start + length - 1) - 1];
            int from = items[start - 1].Key;
            return new FormattedTextRange(_frame, from, last.Key + last.Value - from, RangeItems.None);
        }

        /// <summary>One value when every character agrees (or the insertion point's for an empty range), else mixed.</summary>
        internal T Read<T>(Func<CharacterFormat, T> get, T mixed)
        {
            if (_length == 0)
            {
                return get(_frame.InsertionFormat(_start));
            }

            T first = get(_frame.FormatAt(_start));
            for (int i = _start + 1; i < _start + _length; i++)
            {
                if (!EqualityComparer<T>.Default.Equals(first, get(_frame.FormatAt(i))))
                {
                    return mixed;
                }
            }

            return first;
        }

        internal void Apply(Action<CharacterFormat> change)
        {
            for (int i = _start; i < _start + _length; i++)
            {
                CharacterFormat format = _frame.FormatAt(i).Clone();
                change(format);
                _frame.SetFormat(i, format);
            }
        }
    }

    public sealed class RangeFont : Font2
    {
        private const int Mixed = (int)MsoTriState.msoTriStateMixed;
        private readonly FormattedTextRange _range;

        internal RangeFont(FormattedTextRange range)
        {
            _range = range;
        }

        public MsoTriState Bold
        {
            get => ReadFlag(f => f.Bold);
            set => _range.Apply(f => f.Bold = value == MsoTriState.msoTrue);
        }

        public MsoTriState Italic
        {
            get => ReadFlag(f => f.Italic);
            set => _range.Apply(f => f.Italic = value == MsoTriState.msoTrue);
        }

        public MsoTriState Strike
        {
            get => ReadFlag(f => f.Strike);
            set => _range.Apply(f => f.Strike = value == MsoTriState.msoTrue);
        }

        public int UnderlineStyle
        {
            get => _range.Read(f => f.UnderlineStyle, Mixed);
            set => _range.Apply(f => f.UnderlineStyle = value);
        }

        public double Size
        {
            get => _range.Read(f => f.Size, Mixed);
            set => _range.Apply(f => f.Size = value);
        }

        public double BaselineOffset
        {
            get => _range.Read(f => f.BaselineOffset, Mixed);
            set => _range.Apply(f => f.BaselineOffset = value);
        }

        public FillFormat Fill => new RangeFill(_range);

        /// <summary>RGB 0 when the text has no highlight.</summary>
        public ColorFormat Highlight => new RangeColor(_range, true);

        private MsoTriState ReadFlag(Func<CharacterFormat, bool> get)
        {
            return _range.Read(f => get(f) ? MsoTriState.msoTrue : MsoTriState.msoFalse, MsoTriState.msoTriStateMixed);
        }
    }

    public sealed class RangeFill : FillFormat
    {
        private readonly FormattedTextRange _range;

        internal RangeFill(FormattedTextRange range)
        {
            _range = range;
        }

        public ColorFormat ForeColor => new RangeColor(_range, false);
    }

    /// <summary>The text colour, or its highlight.</summary>
    public sealed class RangeColor : ColorFormat
    {
        private readonly FormattedTextRange _range;
        private readonly bool _highlight;

        internal RangeColor(FormattedTextRange range, bool highlight)
        {
            _range = range;
            _highlight = highlight;
        }

        public int RGB
        {
            get => _range.Read(f => _highlight ? f.Highlight ?? 0 : f.Color, (int)MsoTriState.msoTriStateMixed);
            set => _range.Apply(f =>
            {
                if (_highlight)
                {
                    f.Highlight = value;
                }
                else
                {
                    f.Color = value;
                }
            });
        }
    }

    /// <summary>
    /// PowerPoint keeps a click action per text span (ppMouseClick = 1, the one action kept here) whose hyperlink
    /// has an Address (web) and a SubAddress (inside the document).
    /// </summary>
    public sealed class RangeActionSettings
    {
        private const int MouseClick = 1;
        private readonly FormattedTextRange _range;

        internal RangeActionSettings(FormattedTextRange range)
        {
            _range = range;
        }

        public RangeActionSetting this[object Index] =>
            Convert.ToInt32(Index) == MouseClick ? new RangeActionSetting(_range) : throw new ArgumentOutOfRangeException(nameof(Index));
    }

    public sealed class RangeActionSetting
    {
        internal RangeActionSetting(FormattedTextRange range)
        {
            Hyperlink = new RangeHyperlink(range);
        }

        public RangeHyperlink Hyperlink { get; }
    }

    /// <summary>Empty when the span has no link or more than one.</summary>
    public sealed class RangeHyperlink
    {
        private readonly FormattedTextRange _range;

        internal RangeHyperlink(FormattedTextRange range)
        {
            _range = range;
        }

        public string Address
        {
            get => _range.Read(f => f.LinkAddress ?? string.Empty, string.Empty);
            set => _range.Apply(f => f.LinkAddress = value);
        }

        public string SubAddress
        {
            get => _range.Read(f => f.LinkSubAddress ?? string.Empty, string.Empty);
            set => _range.Apply(f => f.LinkSubAddress = value);
        }
    }
}
