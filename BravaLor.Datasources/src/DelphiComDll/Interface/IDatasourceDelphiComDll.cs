/*
 * Defines a COM-visible dual interface with a fixed GUID, so clients can call it through the
 * vtable or IDispatch.
 */
using System.Runtime.InteropServices;

namespace BravaLor.Datasources.DelphiComDll.Interface
{
    [Guid("EB47AF43-960D-43B8-B361-EF87FE883491")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IDatasourceDelphiComDll
    {
        string Test();
        void SetSettings(string aSettings);
        string RequestData(int aCount);
        bool ExportData(string aFileName);
    }
}
