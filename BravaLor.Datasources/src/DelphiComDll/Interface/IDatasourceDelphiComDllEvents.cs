/*
 * Declares a dispatch-only COM callback interface, fixed by its GUID, through which an export
 * reports progress counts and log text.
 */
using BravaLor.Datasources.DelphiComDll.Support;
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll.Interface
{
    [Guid("E1336E3D-0B3C-41BC-B01F-31C2C12D2909")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IDatasourceDelphiComDllEvents
    {
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(string Log);
    }
}
