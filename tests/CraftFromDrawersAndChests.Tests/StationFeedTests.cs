/*
 * Checks that stations, a turret and the totem take what they need straight from a chest in range
 * when used. They take one unit per use, or all their room while the fill-all key is held, and
 * settings and disallow lists hold stock back. Units sent to a station another player owns are
 * counted as sent. The crafting scope opens around a totem pull and closes even when the use
 * throws. The rule tests fix the whole-unit room arithmetic and the summary and hint texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdventureBackpacks.Features;
using CraftFromDrawersAndChests.Logic;
using UnityEngine;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

/// <summary>Stations and the fuel totem fed from a chest in range, and their rules.</summary>
public class StationFeedTests
{
    /// <summary>
    /// Each station gets its own object with a ZNetView, whose ZDO the owner test sets.
    /// </summary>
    private static T Station<T>() where T : Component
    {
        GameObject go = new GameObject(typeof(T).Name);
        go.AddComponent<ZNetView>();
        return go.AddComponent<T>();
    }

    private static Inventory Chest(params (ItemDrop item, int amount)[] stock)
    {
        // One wood chest, 2 units from the origin, holds all the test stock; the clock then moves
        // on before any use.
        Inventory chest = Host.CreateChest("piece_chest_wood", new Vector3(2f, 0f, 0f)).GetInventory();
        foreach ((ItemDrop item, int amount) in stock)
        {
            chest.AddItem(item.gameObject, amount);
        }
        Time.Advance(0.02f);
        return chest;
    }

    [Fact]
    public void StationsTakeWhatTheyNeedFromStorageOnUse()
    {
        Player player = TestHost.NewWorld();
        ItemDrop wood = ItemDrop.CreatePrefab("Wood", "Wood", 50), coal = ItemDrop.CreatePrefab("Coal", "Coal", 50);
        ItemDrop copper = ItemDrop.CreatePrefab("CopperOre", "Copper", 50), tin = ItemDrop.CreatePrefab("TinOre", "Tin", 50);
        ItemDrop meat = ItemDrop.CreatePrefab("RawMeat", "Meat", 50), bolt = ItemDrop.CreatePrefab("BoltIron", "Bolt", 50);
        Inventory chest = Chest((wood, 30), (coal, 10), (tin, 4), (copper, 2), (meat, 5), (bolt, 5));
        int Left(ItemDrop item) => chest.CountItems(item.m_itemData.m_shared.m_name);
        Fireplace fire = Station<Fireplace>();
        fire.m_fuelItem = wood;
        Smelter smelter = Station<Smelter>();
        smelter.m_fuelItem = coal;
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = copper });
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = tin });
        ShieldGenerator ward = Station<ShieldGenerator>();
        ward.m_fuelItems.Add(wood);
        CookingStation cooker = Station<CookingStation>();
        cooker.m_fuelItem = wood;
        cooker.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat, m_to = ItemDrop.CreatePrefab("CookedMeat", "Cooked", 50) });
        Turret turret = Station<Turret>();
        turret.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = bolt });

        // One unit per use; all the room with the fill-all key held; a full station takes nothing.
        Assert.True(fire.Interact(player, false, false));
        // One unit per use: the fire holds 1 and the chest 29.
        Assert.Equal((1f, 29), (fire.GetFuel(), Left(wood)));
        Input.SetKey("left shift", true);
        fire.Interact(player, false, false);
        fire.Interact(player, false, false);
        ward.OnAddFuel(player, null);
        smelter.OnAddFuel(player, null);
        cooker.OnAddFuelSwitch(player, null);
        // With the fill-all key, the fire fills to 10 and its second use finds it full. The ward
        // takes 10 and the cooker 1, so Wood drops 30 - 1 - 9 - 10 - 1 = 9. The smelter takes all
        // 10 Coal for 10 of its 20.
        Assert.Equal((10f, 9), (fire.GetFuel(), Left(wood)));
        Assert.Contains("10/10", ward.OnHoverAddFuel());
        Assert.Equal(0, Left(coal));
        Assert.Contains("10/20", smelter.OnHoverAddFuel());
        // Pulled items go straight into the stations; none stay with the player.
        Assert.Empty(player.GetInventory().GetAllItems());

        // Ores: the disallow list and "Pull ore" hold; the fed ores are summed in the station's order.
        TestHost.Set("1 - Server", "Ore disallow types", "CopperOre");
        Input.SetKey("left shift", false);
        smelter.OnAddOre(player, null);
        // Copper is disallowed, so a single press feeds one Tin.
        Assert.Equal((3, 2), (Left(tin), Left(copper)));
        TestHost.Set("1 - Server", "Pull ore", false);
        smelter.OnAddOre(player, null);
        // With Pull ore off, nothing more is fed.
        Assert.Equal(3, Left(tin));
        TestHost.Set("1 - Server", "Pull ore", true);
        TestHost.Set("1 - Server", "Ore disallow types", "");
        Input.SetKey("left shift", true);
        Assert.True(smelter.OnAddOre(player, null));
        // The summary reports 2 Copper and the 3 remaining Tin; one Tin was already queued by the
        // single press.
        Assert.Equal("Added 2 Copper, 3 Tin", MessageHud.instance.m_shown.Last());
        // The single Tin comes first, then this feed's Copper and Tin.
        Assert.Equal(new[] { "TinOre", "CopperOre", "CopperOre", "TinOre" }, Enumerable.Range(0, 4).Select(smelter.GetQueuedOre));

        // The cooking station took one fuel only; its inputs, and the turret's ammunition, one per use.
        Input.SetKey("left shift", false);
        TestHost.Set("1 - Server", "Pull cooking", false);
        Assert.False(cooker.OnInteract(player));
        TestHost.Set("1 - Server", "Pull cooking", true);
        Assert.True(cooker.OnInteract(player));
        Assert.True(turret.UseItem(player, null));
        // One meat goes into slot 0 and one bolt into the turret, each leaving 4.
        Assert.Equal(("RawMeat", 4, 1, 4), (cooker.GetSlot(0), Left(meat), turret.GetAmmo(), Left(bolt)));

        // Fuel: the disallow list and "Pull fuel" keep it in storage (the cooker has room for 9).
        TestHost.Set("1 - Server", "Fuel disallow types", "Wood");
        Assert.False(cooker.OnAddFuelSwitch(player, null));
        TestHost.Set("1 - Server", "Fuel disallow types", "");
        TestHost.Set("1 - Server", "Pull fuel", false);
        Assert.False(cooker.OnAddFuelSwitch(player, null));
        // Both refusals leave the 9 Wood in the chest.
        Assert.Equal(9, Left(wood));

        // Hover texts show the fill-all hint while a fill-all key is set.
        TestHost.Set("1 - Server", "Pull fuel", true);
        string[] Hovers() => new[] { fire.GetHoverText(), smelter.OnHoverAddFuel(), smelter.OnHoverAddOre(), ward.OnHoverAddFuel() };
        // The hint joins the fill-all key to the use key's placeholder, and clearing the key
        // removes it.
        Assert.All(Hovers(), h => Assert.Contains("left shift+$KEY_Use", h));
        TestHost.Set("2 - Keys", "Fill all mod key", "");
        Assert.All(Hovers(), h => Assert.DoesNotContain("$KEY_Use", h));
    }

    [Fact]
    public void StationAnotherPlayerOwnsCountsEachUnitSentToIt()
    {
        Player player = TestHost.NewWorld();
        ItemDrop wood = ItemDrop.CreatePrefab("Wood", "Wood", 50);
        Inventory chest = Chest((wood, 30));
        Fireplace fire = Station<Fireplace>();
        fire.m_fuelItem = wood;
        fire.GetComponent<ZNetView>().GetZDO().SetOwner(2002);

        // The owner applies each unit later, so the fuel reading has not fallen when it is sent.
        Assert.True(fire.Interact(player, false, false));
        ZNet.DeliverPending();
        Input.SetKey("left shift", true);
        fire.Interact(player, false, false);
        ZNet.DeliverPending();
        // Delivering between uses applies the first unit, so the fill sends exactly 9 more: the
        // fire ends at 10 and the chest at 20.
        Assert.Equal((10f, 20), (fire.GetFuel(), chest.CountItems("Wood")));
        Assert.Empty(player.GetInventory().GetAllItems());
    }

    [Fact]
    public void TotemPullsItsSelectedFuelFromStorage()
    {
        Player player = TestHost.NewWorld();
        ItemDrop stone = ItemDrop.CreatePrefab("Stone", "Stone", 50), wood = ItemDrop.CreatePrefab("Wood", "Wood", 50);
        Inventory chest = Chest((stone, 30), (wood, 30));
        Plateautem.Plateautem.fuelItems = new List<Plateautem.Plateautem.FuelItem>
        {
            new Plateautem.Plateautem.FuelItem { prefabName = "Wood", fuelValue = 2f },
            new Plateautem.Plateautem.FuelItem { prefabName = "NoSuchFuel", fuelValue = 1f },
        };
        Plateautem.Plateautem totem = new GameObject("Plateautem").AddComponent<Plateautem.Plateautem>();
        var scopeOpen = new List<bool>();
        // Records, at each change of the player's inventory, whether the crafting scope is open.
        player.GetInventory().m_onChanged = () => scopeOpen.Add(CraftingContext.IsActive);

        // Stone when none is selected: one per press, then the rest of its room (10) when held.
        Assert.True(totem.Interact(player, false, false));
        Assert.Equal((1f, 29), (totem.currentStoneStored, chest.CountItems("Stone")));
        // The pull changed the inventory inside the scope, and the scope was closed again after
        // Interact.
        Assert.True(scopeOpen.Last());
        Assert.False(CraftingContext.IsActive);
        totem.Interact(player, true, false);
        // Holding use adds the remaining 9 stone.
        Assert.Equal((10f, 20), (totem.currentStoneStored, chest.CountItems("Stone")));

        // The selected fuel fills 20 units at 2 a log; an unknown prefab pulls nothing.
        totem.currentFuelItemIndex = 0;
        totem.Interact(player, true, false);
        totem.currentFuelItemIndex = 1;
        Assert.False(totem.Interact(player, true, false));
        // Wood at 2 fuel per log fills 20 fuel with 10 logs, leaving 20 in the chest.
        Assert.Equal((20f, 20), (totem.GetTotalFuelStored(), chest.CountItems("Wood")));
        Assert.Empty(player.GetInventory().GetAllItems());

        // A use that throws still closes the scope.
        totem.currentFuelItemIndex = -1;
        player.m_inventory = null;
        // Without an inventory, the use throws.
        Assert.ThrowsAny<Exception>(() => totem.Interact(player, false, false));
        Assert.False(CraftingContext.IsActive);
    }

    [Theory]
    [InlineData("RoundLog, FineWood", "FineWood", true)]
    [InlineData("RoundLog", "roundlog", false)]
    [InlineData("RoundLog", "Round", false)]
    [InlineData("RoundLog,", "", false)]
    public void DisallowListsMatchWholePrefabNamesExactly(string list, string prefab, bool expected)
    {
        // Entries are trimmed and must equal the whole prefab name with matching case. An empty
        // prefab never matches a trailing empty entry.
        Assert.Equal(expected, StationFeedRules.IsDisallowedType(list, prefab));
    }

    [Theory]
    [InlineData(10f, 3.2f, false, 1)]
    [InlineData(10f, 3.2f, true, 6)]
    [InlineData(9.5f, 0f, true, 10)]
    [InlineData(10f, 12f, true, 0)]
    public void FuelRoomIsWholeUnitsAndFillAllAsksForAllOfIt(float max, float fuel, bool fillAll, int expected)
    {
        // Room counts whole units: 3.2 of 10 leaves 6, an empty 9.5 gives 10 and an overfull
        // station gives 0. Without fill-all, a single unit is asked for.
        Assert.Equal(expected, StationFeedRules.FillAmount(fillAll, StationFeedRules.RemainingFuelCapacity(max, fuel)));
    }

    [Fact]
    public void FeedSummaryListsPreferredPrefabsFirstAndDropsEmptyCredits()
    {
        var fed = new Dictionary<string, int> { ["Wood"] = 3, ["Coal"] = 2, ["Amber"] = 1, ["Resin"] = 0 };
        var ordered = StationFeedRules.OrderFed(fed, new[] { "Coal", "Resin", "Coal" });
        // Preferred names come first, once each, and Resin, fed 0 times, is dropped.
        Assert.Equal(new[] { "Coal", "Amber", "Wood" }, ordered.Select(p => p.Key));
        Assert.Equal("Added 3 Wood, 2 Coal",
            StationFeedRules.FeedSummary(new[] { new StationFeedRules.FedAmount("Wood", 3), new StationFeedRules.FedAmount("Resin", 0), new StationFeedRules.FedAmount("Coal", 2) }));
        // Zero counts drop out of the summary, and nothing left to name gives null, as does an
        // empty fill-all key for the hint.
        Assert.Null(StationFeedRules.FeedSummary(new[] { new StationFeedRules.FedAmount("", 4) }));
        Assert.Null(StationFeedRules.FillAllHint("", "$piece_smelter_add"));
    }

    [Theory]
    [InlineData(-1, "Stone")]
    [InlineData(1, "Coal")]
    [InlineData(2, null)]
    [InlineData(3, null)]
    public void TotemSuppliesStoneOrTheRegisteredFuel(int index, string expected)
    {
        // Index -1 selects stone. An index past the list or onto an empty name supplies nothing.
        Assert.Equal(expected, PlateautemFuelRules.PrefabToSupply(index, new[] { "Wood", "Coal", "" }));
    }

    [Theory]
    [InlineData(10f, 3.5f, 2f, true, 3)]
    [InlineData(10f, 3.5f, 2f, false, 1)]
    [InlineData(10f, 9.5f, 1f, true, 0)]
    [InlineData(10f, 12f, 1f, false, 0)]
    [InlineData(10f, 0f, 0f, true, 0)]
    public void TotemRoomCountsOnlyWholeItems(float capacity, float stored, float perItem, bool hold, int expected)
    {
        // Room of 6.5 holds 3 whole items at 2 each, or a single one without hold. Room of 0.5, an
        // overfull store or a zero per-item value gives 0.
        Assert.Equal(expected, PlateautemFuelRules.UnitsToRequest(hold, PlateautemFuelRules.UnitsInRoom(capacity, stored, perItem)));
    }
}
