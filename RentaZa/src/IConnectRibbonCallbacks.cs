/*
 * Dispatch interface through which the ribbon calls its three callbacks by name, under fixed
 * DispIds 1, 2 and 3.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace RentaZa
{
    [ComVisible(true)]
    [Guid("8B1E4C0D-3F6A-4E27-9C58-2D7A91E6B4F3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IConnectRibbonCallbacks
    {
        [DispId(1)]
        void OnRibbonLoad(IRibbonUI ribbonUi);

        [DispId(2)]
        void OnRibbonAction(IRibbonControl control);

        [DispId(3)]
        object GetRibbonImage(IRibbonControl control);
    }
}
