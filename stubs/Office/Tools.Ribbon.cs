// Stand-in for Microsoft Office's VSTO ribbon types (Microsoft.Office.Tools.Ribbon): the add-ins' click handlers
// keep these parameter types and always receive null.
namespace Microsoft.Office.Tools.Ribbon
{
    public interface RibbonControlEventArgs
    {
    }

    public interface RibbonUIEventArgs
    {
    }
}
