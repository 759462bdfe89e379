/*
 * Exercises the chest layer of the pull engine. Takes from chests that this peer owns, or that
 * have no owner, move items at once. Takes from a chest owned by another peer are routed and
 * report Deferred until the pending delivery runs. Further tests check that the item-drawer
 * compatibility transpiler is installed once and keeps drawers out of another peer's chest.
 * Theories pin the pure rules behind routing and the result of a take.
 */
using System.Linq;
using CraftFromDrawersAndChests.Logic;
using CraftFromDrawersAndChests.Pull;
using CraftFromDrawersAndChests.Storage;
using DrawerDev.ItemDrawers;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

public class ChestLayerTests
{
    /// <summary>
    /// Shared with the Chest helper, so each test must assign it before calling Chest.
    /// </summary>
    private static GameObject wood;

    private static Container Chest(float x, long owner)
    {
        Container chest = null;
        // The chest is created inside ZNet.RunAs, so it belongs to the given peer; 2002 stands for
        // a remote peer in these tests.
        ZNet.RunAs(owner, () => chest = Host.CreateChest("piece_chest_wood", new Vector3(x, 0f, 0f)));
        chest.GetInventory().AddItem(wood, 10);
        return chest;
    }

    private static int Count(Container chest) => chest.GetInventory().CountItems("$item_wood");

    [Fact]
    public void TakesMoveAtOnceFromOwnOrUnownedChestsAndAreRoutedToAnotherPeersOwner()
    {
        Inventory inventory = TestHost.NewWorld().GetInventory();
        wood = ItemDrop.CreatePrefab("Wood", "$item_wood", 50).gameObject;
        Container unowned = Chest(2f, ZNet.LocalPeer), mine = Chest(3f, ZNet.LocalPeer), theirs = Chest(4f, 2002);
        // Owner 0 leaves this chest with no owner.
        unowned.m_nview.GetZDO().SetOwner(0);
        Time.Advance(0.02f);
        var sources = PullEngine.Collect(new Vec3(0f, 0f, 0f), PluginConfig.Flags);
        IStorageSource Source(Container c) => sources.Single(s => s.Position.X == c.transform.position.x);

        Assert.Equal(4, Source(unowned).Take("Wood", 4, inventory));
        // Taking from the unowned chest makes the local peer its owner.
        Assert.Equal(ZNet.LocalPeer, unowned.m_nview.GetZDO().GetOwner());
        Assert.Equal(4, Source(mine).Take("Wood", 4, inventory));
        // Each local chest gave 4 of its 10 wood (10 − 4 = 6), and the inventory got 4 + 4 = 8.
        Assert.Equal((6, 6, 8), (Count(unowned), Count(mine), inventory.CountItems("$item_wood")));

        // The destination recorded for the request fills up before the owner answers: 2 of 4 fit, 2 go back.
        Inventory station = new Inventory("station", 1, 1);
        // Peer 2002 owns this chest, so nothing moves yet: its count stays 10 until
        // ZNet.DeliverPending runs.
        Assert.Equal(ChestTake.Deferred, Source(theirs).Take("Wood", 4, station));
        Assert.Contains(TestHost.Log, l => l.Contains("routed a request for 4x 'Wood'"));
        // The 1×1 station now holds 48 of a 50 stack, so only 2 of the 4 requested fit when
        // delivery runs: the chest drops to 8 and the station reaches 50.
        station.AddItem(wood, 48);
        Assert.Equal((10, 48), (Count(theirs), station.CountItems("$item_wood")));
        ZNet.DeliverPending();
        Assert.Equal((8, 50), (Count(theirs), station.CountItems("$item_wood")));

        // A full destination, or a stack the chest no longer holds, moves nothing and says so.
        int warned = TestHost.Log.Count(l => l.Contains("delivered nothing into the destination for 'Wood'"));
        // The station is full, so this take returns 0 and logs the first warning.
        Assert.Equal(0, Source(mine).Take("Wood", 4, station));
        ItemDrop.ItemData gone = mine.GetInventory().GetAllItems()[0];
        mine.GetInventory().RemoveItem(gone, gone.m_stack);
        // The chest no longer holds this stack, so removing it returns 0 and logs the second
        // warning counted below.
        Assert.Equal(0, MultiUserChestBridge.RemoveFromChest(mine, gone, inventory, 4));
        Assert.Equal((0, 8, 50), (Count(mine), inventory.CountItems("$item_wood"), station.CountItems("$item_wood")));
        Assert.Equal(warned + 2, TestHost.Log.Count(l => l.Contains("delivered nothing into the destination for 'Wood'")));
    }

    [Fact]
    public void ItemDrawerCompatIsPatchedOnceAndKeepsDrawersOutOfAnotherPeersChest()
    {
        TestHost.NewWorld();
        wood = ItemDrop.CreatePrefab("Wood", "$item_wood", 50).gameObject;
        HarmonyLib.Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(ItemDrawer), nameof(ItemDrawer.PullFrom)));
        // Exactly one transpiler sits on ItemDrawer.PullFrom, owned by the plug-in's Harmony id,
        // and the patch is logged once.
        Assert.Equal(Plugin.Harmony.Id, Assert.Single(patches.Transpilers).owner);
        Assert.Single(TestHost.Log, l => l.Contains("item-drawers compatibility patched."));

        Container mine = Chest(3f, ZNet.LocalPeer), theirs = Chest(4f, 2002);
        ItemDrawer drawer = new GameObject("drawer").AddComponent<ItemDrawer>();
        drawer.m_prefab = "Wood";
        Assert.Equal(10, drawer.PullFrom(mine));
        // The drawer pulls all 10 from the local peer's chest and nothing from peer 2002's chest.
        Assert.Equal(0, drawer.PullFrom(theirs));
        Assert.Equal((0, 10, 10), (Count(mine), Count(theirs), drawer.m_amount));
    }

    [Theory]
    [InlineData(false, false, true)]
    [InlineData(true, true, true)]
    [InlineData(true, false, false)]
    public void OnlyAPeerThatKnowsAnotherOwnerRoutes(bool hasOwner, bool isOwner, bool synchronous)
    {
        // Only a peer that sees an owner other than itself cannot serve at once; no owner or
        // self-ownership is synchronous.
        Assert.Equal(synchronous, ChestTake.CanServeSynchronously(hasOwner, isOwner));
    }

    [Theory]
    [InlineData(false, 3, true, 0, ChestTake.Deferred, false)]
    [InlineData(false, 0, false, 0, 0, true)]
    [InlineData(true, 3, false, 5, 5, false)]
    [InlineData(true, 0, false, -2, 0, true)]
    public void ARoutedTakeReportsDeferredAndNeverAMiss(bool requestIsNull, int dragAmount, bool routed, int delivered, int result, bool nothing)
    {
        // A take is routed only with a non-null request and a positive drag amount. A routed take
        // reports Deferred. Otherwise the delivered count is the result, with −2 clamped to 0, and
        // a result of 0 counts as delivering nothing.
        Assert.Equal(routed, ChestTake.WasRouted(requestIsNull, dragAmount));
        Assert.Equal(result, ChestTake.Result(routed, delivered));
        Assert.Equal(nothing, ChestTake.DeliveredNothing(routed, delivered));
    }
}
