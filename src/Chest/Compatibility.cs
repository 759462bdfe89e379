/*
 * Expands an inventory into the inventories it stands for. When its type is ExtendedInventory,
 * they are read from its _inventories field; otherwise the result is a one-item list holding the
 * inventory itself.
 */
using System.Collections.Generic;

namespace CraftFromDrawersAndChests.Chest
{
    public static class Compatibility
    {
        private static bool IsExtendedInventory(this Inventory inventory, out List<Inventory> inventories)
        {
            if (inventory.IsType("ExtendedInventory") && inventory.HasField("_inventories"))
            {
                inventories = inventory.GetField<List<Inventory>>("_inventories");
                return true;
            }

            inventories = null;
            return false;
        }

        public static List<Inventory> GetInventories(this Inventory inventory)
        {
            return IsExtendedInventory(inventory, out var inventories) ? inventories : new List<Inventory> { inventory };
        }
    }
}
