// Stand-in for the backpack mod's public API: the backpack a player wears, an item that holds its
// own inventory. The host puts one on a player with Equip.
using System.Collections.Generic;

namespace AdventureBackpacks.API
{
    public static class ABAPI
    {
        private static readonly Dictionary<Player, Inventory> Worn = new Dictionary<Player, Inventory>();

        /// <summary>Host side: the player wears a backpack holding these contents (null takes it off).</summary>
        public static void Equip(Player player, Inventory contents)
        {
            Worn[player] = contents;
        }

        /// <summary>The inventory of the backpack the player wears; false when none is worn.</summary>
        public static bool TryGetEquippedBackpackInventory(Player player, out Inventory inventory)
        {
            inventory = null;
            return player != null && Worn.TryGetValue(player, out inventory) && inventory != null;
        }
    }
}
