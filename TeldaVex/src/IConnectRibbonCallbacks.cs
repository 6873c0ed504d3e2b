/*
 * Declares the ribbon callbacks as a COM-visible IDispatch interface, so late-bound calls for
 * load, control action and image requests reach them through fixed dispatch IDs 1 to 3.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace TeldaVex
{
    [ComVisible(true)]
    [Guid("6643C78C-755F-4234-B756-41C417033BAA")]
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
