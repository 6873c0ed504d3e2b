// Stand-in for Microsoft Office itself: the SmartArt, ribbon and command-bar objects the host stand-ins share,
// held in memory.
using System.Collections.Generic;
using Microsoft.Office.Core;

namespace StandIn.Office
{
    public sealed class SmartArtDiagram : SmartArt
    {
        public SmartArtNodeList Nodes { get; } = new SmartArtNodeList();

        public SmartArtNodes AllNodes => Nodes;
    }

    public sealed class SmartArtNodeList : List<SmartArtDiagramNode>, SmartArtNodes
    {
    }

    public sealed class SmartArtDiagramNode : SmartArtNode
    {
        public SmartArtDiagramNode(FormattedTextFrame frame)
        {
            Frame = frame;
        }

        public FormattedTextFrame Frame { get; }

        public TextFrame2 TextFrame2 => Frame;
    }

    public sealed class RibbonControl : IRibbonControl
    {
        public RibbonControl(string id)
        {
            Id = id;
        }

        public string Id { get; }
    }

    public sealed class RibbonUI : IRibbonUI
    {
    }

    /// <summary>Which built-in controls (idMso) are enabled now; Excel enables "CancelEdit" while a cell is edited.</summary>
    public sealed class OfficeCommandBars : CommandBars
    {
        public HashSet<string> EnabledMso { get; } = new HashSet<string>();

        public bool GetEnabledMso(string idMso)
        {
            return EnabledMso.Contains(idMso);
        }
    }
}
