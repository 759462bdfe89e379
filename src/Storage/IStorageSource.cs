using CraftFromDrawersAndChests.Logic;

namespace CraftFromDrawersAndChests.Storage
{
    /// <summary>
    /// One chest or drawer a pull can count and take from.
    /// </summary>
    public interface IStorageSource
    {
        StorageKind Kind { get; }

        Vec3 Position { get; }

        /// <summary>The game object's name, or null when it is gone.</summary>
        string ObjectName { get; }

        /// <summary>Whether the player turned this storage's pull switch off.</summary>
        bool ToggledOff { get; }

        /// <summary>False once the storage's object is gone.</summary>
        bool IsValid { get; }

        /// <summary>How many of the item, by prefab name, the storage holds.</summary>
        int Count(string itemName);

        /// <summary>
        /// Moves up to <paramref name="amount"/> of the item into <paramref name="destination"/>
        /// and returns how many moved; -1 when the take was routed to another player and reported
        /// deferred.
        /// </summary>
        int Take(string itemName, int amount, Inventory destination);
    }
}
