/*
 * Four kinds of I/O configuration change: added, deleted, modified or renamed.
 */
namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    public enum ImportDepotChangeType
    {
        IOConfigAdded,
        IOConfigDeleted,
        IOConfigModified,
        IOConfigRenamed
    }
}
