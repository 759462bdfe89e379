namespace CraftFromDrawersAndChests.Logic;

/// <summary>
/// Pure decisions for topping up the turret ammo slot from a worn backpack.
/// Ammo comes from the inventory when it holds any; the backpack is only touched when the
/// inventory holds none.
/// </summary>
public static class BackpackAmmoRules
{
    public static bool ShouldSpendFromBackpack(bool inventoryContainsItem, bool backpackContainsItem)
    {
        // When both hold the item, the inventory is used. When neither does, nothing is spent.
        return !inventoryContainsItem && backpackContainsItem;
    }
}
