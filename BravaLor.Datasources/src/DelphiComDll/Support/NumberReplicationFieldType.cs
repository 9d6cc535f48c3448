/*
 * Field kinds with explicit integer values that do not follow declaration order.
 */
namespace BravaLor.Datasources.DelphiComDll.Support
{
    public enum NumberReplicationFieldType
    {
        Searchfield = 83,
        Custom = 67,
    }
}
