namespace CraftFromDrawersAndChests.Logic;

/// <summary>
/// The <see cref="StorageBlockReason"/> values met across several storages, as one set.
/// </summary>
[System.Flags]
public enum StorageBlockReasons
{
    None = 0,
    SwitchedOff = 1,
    NoAccess = 2
}
