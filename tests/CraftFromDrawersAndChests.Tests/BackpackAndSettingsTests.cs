/*
 * Checks that a bow takes arrows from an equipped backpack only when the player's inventory holds
 * none, and that a held left alt key or an unequipped backpack stops that. It also checks that
 * settings changed locally, or applied by server sync, govern pulling from a chest and the toggle
 * key from the next action on. The theory pins the spending rule as a truth table.
 */
using AdventureBackpacks.API;
using CraftFromDrawersAndChests.Logic;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

public class BackpackAndSettingsTests
{
    [Fact]
    public void TheBowFindsEquipsAndSpendsArrowsFromTheBackpackOnlyWhenTheInventoryHasNone()
    {
        Player player = TestHost.NewWorld();
        GameObject arrow = ItemDrop.CreatePrefab("ArrowWood", "$item_arrow_wood", 100, "arrow").gameObject;
        ItemDrop.ItemData bow = new ItemDrop.ItemData();
        bow.m_shared.m_ammoType = "arrow";
        Inventory backpack = new Inventory("Backpack", 3, 2), inventory = player.GetInventory();
        backpack.AddItem(arrow, 20);
        ABAPI.Equip(player, backpack);

        // The inventory has no arrows yet, so both shots are taken from the backpack, bringing it
        // from 20 to 18.
        Assert.True(Attack.Fire(player, bow));
        Assert.True(Attack.Fire(player, bow));
        // With 5 arrows now in the inventory, the third shot spends from there: the inventory ends
        // at 4 and the backpack stays at 18.
        inventory.AddItem(arrow, 5);
        Assert.True(Attack.Fire(player, bow));
        Assert.Equal((4, 18), (inventory.CountItems("$item_arrow_wood"), backpack.CountItems("$item_arrow_wood")));

        inventory.RemoveItem("$item_arrow_wood", 4);
        // With the inventory emptied, holding left alt keeps the backpack out, so equipping
        // ammunition and firing both fail.
        Input.SetKey("left alt", true);
        Assert.False(Attack.EquipAmmoItem(player, bow));
        Assert.False(Attack.Fire(player, bow));
        Input.SetKey("left alt", false);
        // Unequipping the backpack also leaves the bow with nothing to fire, and the backpack's 18
        // arrows stay untouched.
        ABAPI.Equip(player, null);
        Assert.False(Attack.Fire(player, bow));
        Assert.Equal(18, backpack.CountItems("$item_arrow_wood"));
    }

    [Fact]
    public void ChangedAndServerSyncedSettingsTakeEffectOnTheNextPullOrKeyPress()
    {
        Player player = TestHost.NewWorld();
        ItemDrop wood = ItemDrop.CreatePrefab("Wood", "$item_wood", 50);
        Container chest = Host.CreateChest("piece_chest_wood", new Vector3(8f, 0f, 0f));
        chest.GetInventory().AddItem(wood.gameObject, 10);
        GameObject fire = new GameObject("fire_pit");
        fire.AddComponent<ZNetView>();
        Fireplace fireplace = fire.AddComponent<Fireplace>();
        fireplace.m_fuelItem = wood;
        player.m_hovering = chest.gameObject;
        // The player carries no wood, so fuel rises only when wood can be pulled from the chest 8
        // m away. The 0.02 s step before each interaction lets a changed setting apply to that
        // pull.
        float Feed()
        {
            Time.Advance(0.02f);
            fireplace.Interact(player, false, false);
            return fireplace.GetFuel();
        }
        bool Press(string key)
        {
            Input.SetKey(key, true);
            player.Update();
            Input.SetKey(key, false);
            Time.Advance(0.02f);
            return Toggle.StorageToggle.IsOff(chest.m_nview);
        }

        // At the default range the chest serves the first feed. A range of 5 then puts it out of
        // reach, and disabling chests keeps it unused even at range 10, so fuel stays at 1.
        Assert.Equal(1f, Feed());
        TestHost.Set("1 - Server", "Maximum range", 5f);
        Assert.Equal(1f, Feed());
        TestHost.Set("1 - Server", "Maximum range", 10f);
        TestHost.Set("1 - Server", "Enable chests", false);
        Assert.Equal(1f, Feed());

        TestHost.Set("2 - Keys", "Toggle storage key", "x");
        // The server values override the local ones just set: chests are enabled again and the
        // toggle key becomes t, so x no longer toggles the chest.
        SynchronizationManager.ApplyServerValues(PluginConfig.File, false, ("1 - Server", "Enable chests", "true"), ("2 - Keys", "Toggle storage key", "t"));
        Assert.Equal(2f, Feed());
        Assert.False(Press("x"));
        Assert.True(Press("t"));
        // Two successful feeds took one wood each, so the chest holds 10 − 2 = 8.
        Assert.Equal(8, chest.GetInventory().CountItems("$item_wood"));
    }

    [Theory]
    [InlineData(true, true, false)]
    [InlineData(true, false, false)]
    [InlineData(false, true, true)]
    [InlineData(false, false, false)]
    public void ArrowsAreSpentFromTheBackpackOnlyWhenItAloneHoldsThem(bool inInventory, bool inBackpack, bool fromBackpack)
    {
        // Only the row with arrows in the backpack alone spends from it.
        Assert.Equal(fromBackpack, BackpackAmmoRules.ShouldSpendFromBackpack(inInventory, inBackpack));
    }
}
