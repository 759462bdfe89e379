namespace CraftFromDrawersAndChests.Logic;

/// <summary>Why a storage within range is not pulled from.</summary>
public enum StorageBlockReason
{
    None,

    /// <summary>The player turned the storage's pull switch off.</summary>
    SwitchedOff,

    /// <summary>No access to the chest, or the guard stone refuses it.</summary>
    NoAccess
}
