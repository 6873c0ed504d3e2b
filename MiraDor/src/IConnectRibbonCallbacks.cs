/*
 * Declares the IDispatch interface through which Office reaches the ribbon callbacks that the
 * ribbon XML names, each with a fixed DispId.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace MiraDor
{
    [ComVisible(true)]
    [Guid("5D2B9FA9-6D37-4B96-A6D7-AB9FBA9B9611")]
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
