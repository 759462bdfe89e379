/*
 * Exercises drawers end to end. Drawers in range count toward a recipe and are taken from in
 * stack-sized chunks while crafting. A Harmony prefix on Inventory.AddItem makes the destination
 * refuse wood, so the refund path runs. The test also checks the drawer and range switches, range
 * 0 meaning unlimited, and loading the plug-in where the drawer mod's assembly is missing.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

public class DrawerTests
{
    /// <summary>
    /// How many wood AddItem calls may still pass; int.MaxValue lets every call through outside the
    /// refusal window.
    /// </summary>
    private static int addsAllowed = int.MaxValue;

    private static bool AddItemPrefix(ItemDrop.ItemData item, ref bool __result)
    {
        // Because of the post-decrement, a value of 1 lets the first wood add run and refuses each
        // later one. Returning false with __result false makes Harmony skip the original AddItem.
        if (item.m_shared.m_name != "$item_wood" || addsAllowed-- > 0) return true;
        __result = false;
        return false;
    }

    internal static ZDO Drawer(Vector3 position, int wood, bool switchedOff = false)
    {
        GameObject go = new GameObject("kg_ItemDrawer");
        go.transform.position = position;
        ZNetView view = go.AddComponent<ZNetView>();
        go.AddComponent<kg_ItemDrawers.DrawerComponent>();
        // The drawer is filled through its own RPC with quality 3, so wood taken from it keeps
        // quality 3.
        view.InvokeRPC("AddItem_Request", "Wood", wood, 3);
        view.GetZDO().Set("CFDAC_NoPull", switchedOff);
        return view.GetZDO();
    }

    [Fact]
    public void DrawersInRangeAreCountedAndTakenFromInStacksWithRefusedChunksRefunded()
    {
        Player player = TestHost.NewWorld();
        ItemDrop wood = ItemDrop.CreatePrefab("Wood", "$item_wood", 50);
        Recipe recipe = new Recipe { m_item = ItemDrop.CreatePrefab("Club", "$item_club", 1), m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 120 } } };
        // Only "near" is usable at first: "far" is 40 m away, beyond range 10, and "off" is
        // switched off through CFDAC_NoPull.
        ZDO near = Drawer(new Vector3(2f, 0f, 0f), 130), far = Drawer(new Vector3(40f, 0f, 0f), 500), off = Drawer(new Vector3(0f, 0f, 3f), 500, true);
        InventoryGui gui = InventoryGui.instance;
        gui.SetRecipe(recipe);
        Inventory inventory = player.GetInventory();
        Time.Advance(0.02f);

        TestHost.Set("1 - Server", "Enable drawers", false);
        Assert.False(player.HaveRequirementItems(recipe, false, 1));
        TestHost.Set("1 - Server", "Enable drawers", true);
        Time.Advance(0.02f);
        Assert.True(player.HaveRequirementItems(recipe, false, 1));

        // The destination takes the first stack of wood and refuses the rest: those go back to the drawer.
        Harmony harmony = new Harmony("tests.refuse");
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) }),
            prefix: new HarmonyMethod(typeof(DrawerTests), nameof(AddItemPrefix)));
        addsAllowed = 1;
        try
        {
            // The craft pulls in chunks of 50. The first chunk is accepted, and the next two (50
            // and 20) are refused and refunded. That leaves 130 − 50 = 80 in the drawer and 50
            // wood at quality 3 in the inventory.
            gui.DoCrafting(player);
        }
        finally
        {
            // The patch is removed in finally so that later AddItem calls, here and in other
            // tests, run unpatched.
            harmony.UnpatchAll("tests.refuse");
        }
        Assert.Equal(2, TestHost.Log.RemoveAll(l => l.Contains("destination refused them; refunding them to the drawer")));
        Assert.Equal(80, near.GetInt("Amount"));
        Assert.Equal((50, 3), (inventory.CountItems("$item_wood"), inventory.GetItem("$item_wood").m_quality));

        Time.Advance(0.02f);
        // The second craft uses the 50 held plus 70 more from the drawer, so 80 − 70 = 10 remain
        // and the inventory is empty. The out-of-range and switched-off drawers stay at 500.
        gui.DoCrafting(player);
        Assert.Equal(10, near.GetInt("Amount"));
        Assert.Equal(0, inventory.CountItems("$item_wood"));
        Assert.Equal((500, 500), (far.GetInt("Amount"), off.GetInt("Amount")));

        // "Maximum range" 0 means unlimited: the drawer 40 m away then counts too.
        Time.Advance(0.02f);
        // The near drawer now holds only 10 of the 120 needed; once range 0 lifts the limit, the
        // far drawer's 500 count.
        Assert.False(player.HaveRequirementItems(recipe, false, 1));
        TestHost.Set("1 - Server", "Maximum range", 0f);
        Time.Advance(0.02f);
        Assert.True(player.HaveRequirementItems(recipe, false, 1));
        TestHost.Set("1 - Server", "Maximum range", 10f);

        // Where the drawer mod's assembly cannot be loaded, the plug-in's drawer API reads as unresolved and lists nothing.
        Assembly plugin = new WithoutDrawerMod().LoadFromAssemblyPath(typeof(Plugin).Assembly.Location);
        Type api = plugin.GetType("CraftFromDrawersAndChests.Storage.DrawerApi");
        object origin = Activator.CreateInstance(plugin.GetType("CraftFromDrawersAndChests.Logic.Vec3"), 0f, 0f, 0f);
        Assert.False((bool)api.GetProperty("IsAvailable").GetValue(null));
        Assert.Empty((System.Collections.IEnumerable)api.GetMethod("AllInRange").Invoke(null, new[] { origin, 10f }));
    }

    private sealed class WithoutDrawerMod : AssemblyLoadContext
    {
        /// <summary>
        /// Returning null for every other name lets the default resolution supply those assemblies.
        /// </summary>
        protected override Assembly Load(AssemblyName name) =>
            name.Name == "kg_ItemDrawers" ? throw new FileNotFoundException(name.Name) : null;
    }
}
