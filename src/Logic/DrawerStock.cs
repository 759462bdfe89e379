namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// How much of an item a drawer holds, for counting against a need. Kept pure so it is
    /// tested without game types.
    /// </summary>
    public static class DrawerStock
    {
        /// <summary>
        /// How much of an item a drawer can dispense — zero for a different prefab, an empty
        /// drawer, or a missing name.
        /// </summary>
        /// <param name="drawerPrefab">The drawer's stored prefab name.</param>
        /// <param name="drawerAmount">The units the drawer holds.</param>
        /// <param name="itemName">The name of the item being counted.</param>
        public static int CountFor(string drawerPrefab, int drawerAmount, string itemName)
        {
            // A zero or negative amount gives 0 before any name check runs.
            if (drawerAmount <= 0)
            {
                return 0;
            }

            if (string.IsNullOrEmpty(drawerPrefab) || string.IsNullOrEmpty(itemName))
            {
                return 0;
            }

            // Ordinal comparison: a name that differs only in case does not match.
            if (!string.Equals(drawerPrefab, itemName, System.StringComparison.Ordinal))
            {
                return 0;
            }

            return drawerAmount;
        }
    }
}
