namespace CraftFromDrawersAndChests.Logic;

/// <summary>The two kinds of storage a pull can draw from.</summary>
public enum StorageKind
{
    Chest,
    Drawer
}
