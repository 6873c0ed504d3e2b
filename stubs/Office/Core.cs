// Stand-in for Microsoft Office's shared interop (Microsoft.Office.Core): declarations of the members the add-ins
// call, statically or late-bound. StandIn.Office implements them in memory.
using System;
using System.Collections;

namespace Microsoft.Office.Core
{
    public enum MsoTriState
    {
        msoTrue = -1,
        msoFalse = 0,
        msoTriStateMixed = -2
    }

    public enum MsoShapeType
    {
        msoAutoShape = 1,
        msoGroup = 6
    }

    public enum MsoTextUnderlineType
    {
        msoNoUnderline = 0
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }

    public interface CommandBars
    {
        bool GetEnabledMso(string idMso);
    }

    public interface TextFrame2
    {
        MsoTriState HasText { get; }

        TextRange2 TextRange { get; }
    }

    /// <summary>
    /// A span of text. Positions count from 1. Characters, Runs and Paragraphs are COM indexed properties
    /// (Start, Length, both optional): C# reads them as <c>Runs[i, 1]</c>, <c>Runs.Count</c> or
    /// <c>get_Runs(i, 1)</c>. The range that <c>get_Runs(-1, -1)</c> returns spans the same text and counts runs.
    /// </summary>
    public interface TextRange2
    {
        string Text { get; set; }

        int Start { get; }

        int Length { get; }

        int Count { get; }

        Font2 Font { get; }

        TextRange2Items Characters { get; }

        TextRange2Items Runs { get; }

        TextRange2Items Paragraphs { get; }

        TextRange2 get_Characters(int Start = -1, int Length = -1);

        TextRange2 get_Runs(int Start = -1, int Length = -1);

        TextRange2 get_Paragraphs(int Start = -1, int Length = -1);
    }

    /// <summary>
    /// An indexed property of <see cref="TextRange2"/>, which C# cannot declare: <c>this[Start, Length]</c> is
    /// <c>get_X(Start, Length)</c> and <c>Count</c> is <c>get_X(-1, -1).Count</c>.
    /// </summary>
    public sealed class TextRange2Items
    {
        private readonly Func<int, int, TextRange2> _get;

        public TextRange2Items(Func<int, int, TextRange2> get)
        {
            _get = get;
        }

        public TextRange2 this[int Start, int Length = -1] => _get(Start, Length);

        public int Count => _get(-1, -1).Count;
    }

    /// <summary>
    /// Typed as the add-ins write them late-bound (Mono converts neither double to float nor int to an enum):
    /// Size and BaselineOffset double, UnderlineStyle int (0 is none). A mixed range reads msoTriStateMixed (-2).
    /// </summary>
    public interface Font2
    {
        MsoTriState Bold { get; set; }

        MsoTriState Italic { get; set; }

        int UnderlineStyle { get; set; }

        MsoTriState Strike { get; set; }

        double Size { get; set; }

        double BaselineOffset { get; set; }

        FillFormat Fill { get; }

        ColorFormat Highlight { get; }
    }

    public interface FillFormat
    {
        ColorFormat ForeColor { get; }
    }

    /// <summary>RGB is 0x00BBGGRR.</summary>
    public interface ColorFormat
    {
        int RGB { get; set; }
    }

    public interface SmartArt
    {
        SmartArtNodes AllNodes { get; }
    }

    public interface SmartArtNodes : IEnumerable
    {
    }

    public interface SmartArtNode
    {
        TextFrame2 TextFrame2 { get; }
    }
}
