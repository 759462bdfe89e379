/*
 * Tests that crafting, building and a pull key make up missing materials from nearby chests. Each
 * test builds a fresh world through World. World also refills the static wood, stone, recipe and
 * piece fields that the helpers read, so it must run before Count, Chest or NewPiece. Press drives
 * one craft or placement with keys held. AssertStock compares player and chest counts as one flat
 * list. The expected numbers fix the order chests are drained in, what range and exclusion rules
 * skip, and when nothing may be taken.
 */
using UnityEngine;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

/// <summary>Crafting, building and the pull key draw from storage in range.</summary>
public class StorageCraftTests
{
    /// <summary>
    /// Config section for range, exclusion and draw-order settings; key settings are set under a
    /// separate section.
    /// </summary>
    private const string Server = "1 - Server";
    private const string Pulled = "Pulled items to inventory";
    private static ItemDrop wood, stone;
    private static Recipe recipe;
    private static Piece wall, anvil, repair;

    /// <summary>
    /// Counts by the item's shared name, so every stack of that item in the inventory is summed.
    /// </summary>
    private static int Count(Inventory inventory, ItemDrop item) => inventory.CountItems(item.m_itemData.m_shared.m_name);

    /// <summary>
    /// Places the chest on the x axis, so x is its distance in the layout World describes; it needs
    /// wood and stone already created by World.
    /// </summary>
    private static Container Chest(string name, float x, int woods, int stones)
    {
        Container chest = Host.CreateChest(name, new Vector3(x, 0f, 0f));
        chest.GetInventory().AddItem(wood.gameObject, woods);
        chest.GetInventory().AddItem(stone.gameObject, stones);
        return chest;
    }

    private static Piece NewPiece(string name, CraftingStation station)
    {
        Piece piece = new GameObject(name).AddComponent<Piece>();
        piece.m_name = name;
        piece.m_craftingStation = station;
        // Every piece costs the same as the sword, 10 wood and 2 stone, so crafting and building
        // numbers line up.
        piece.m_resources = recipe.m_resources;
        return piece;
    }

    private static CraftingStation Station(string name, float x)
    {
        CraftingStation station = new GameObject(name).AddComponent<CraftingStation>();
        station.m_name = name;
        station.transform.position = new Vector3(x, 0f, 0f);
        return station;
    }

    // A player holding 3 wood; a far (6 m) then a near (2 m) chest; a switched-off chest, an
    // ignored wood chest and an out-of-range chest that must never be used; a sword costing 10
    // wood and 2 stone; a workbench at 3 m with a wall of the same cost, and an anvil whose forge
    // stands 40 m away.
    private static Player World(out Container far, out Container near, out Container[] unused)
    {
        Player player = TestHost.NewWorld();
        wood = ItemDrop.CreatePrefab("Wood", "$item_wood", 50);
        stone = ItemDrop.CreatePrefab("Stone", "$item_stone", 50);
        player.GetInventory().AddItem(wood.gameObject, 3);
        // unused[0] gets switched off, unused[1] is skipped by name once wood chests are ignored,
        // and unused[2] at 30 m is out of range; every test expects all three to keep 50 and 50.
        unused = new[] { Chest("piece_chest", 1f, 50, 50), Chest("piece_chest_wood(Clone)", 1.2f, 50, 50), Chest("piece_chest", 30f, 50, 50) };
        unused[0].m_nview.GetZDO().Set(Logic.ConfigModel.ZdoKey, true);
        TestHost.Set(Server, "Ignore wood chests", true);
        // far is created before near, and with default settings the expected counts show far
        // drained first: the sword's 7-wood shortfall takes far's 6, then 1 from near, leaving 19.
        far = Chest("piece_chest", 6f, 6, 2);
        near = Chest("piece_chest", 2f, 20, 3);
        recipe = new Recipe
        {
            m_item = ItemDrop.CreatePrefab("SwordIron", "$item_sword", 1),
            m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 10 }, new Piece.Requirement { m_resItem = stone, m_amount = 2 } }
        };
        InventoryGui.instance.SetRecipe(recipe);
        player.m_knownStations["$piece_workbench"] = 1;
        wall = NewPiece("wood_wall", Station("$piece_workbench", 3f));
        anvil = NewPiece("anvil", Station("$piece_forge", 40f));
        // The repair piece has no station; selecting it while hovering the wall repairs the wall
        // instead of pulling.
        repair = NewPiece("Repair", null);
        repair.m_repairPiece = true;
        player.m_buildPieces = new GameObject("Hammer").AddComponent<PieceTable>();
        player.m_buildPieces.m_pieces.AddRange(new[] { wall, anvil, repair });
        player.m_placementGhost = new GameObject("ghost");
        Time.Advance(0.02f);
        return player;
    }

    private static void Press(Player player, string keys, int piece)
    {
        // Placing also holds mouse 0; RemoveEmptyEntries turns an empty key list into no keys.
        foreach (string key in (piece < 0 ? keys : keys + ",mouse 0").Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            Input.SetKey(key, true);
        }
        // A negative piece crafts the current recipe; otherwise it indexes the hammer's pieces: 0
        // wall, 1 anvil, 2 repair.
        if (piece < 0)
        {
            InventoryGui.instance.OnCraftPressed();
        }
        else
        {
            player.m_buildPieces.m_selectedPiece = piece;
            player.Update();
        }
        // Time is advanced and keys are released before the gui update, so that update runs with
        // no keys held.
        Time.Advance(1f);
        Input.ReleaseAll();
        InventoryGui.instance.Update();
    }

    private static void AssertStock(Player player, Container[] chests, params int[] counts)
    {
        // Order is player wood, player stone, then wood and stone for each chest as given,
        // matching the counts arguments.
        var actual = new System.Collections.Generic.List<int> { Count(player.GetInventory(), wood), Count(player.GetInventory(), stone) };
        foreach (Container chest in chests)
        {
            actual.Add(Count(chest.GetInventory(), wood));
            actual.Add(Count(chest.GetInventory(), stone));
        }
        Assert.Equal(counts, actual);
    }

    [Theory]
    [InlineData("", 1, 0, 0, 19, 3)]
    [InlineData("Leave one", 1, 1, 1, 18, 2)]
    [InlineData("Pull by distance", 1, 6, 2, 13, 1)]
    [InlineData("multi", 2, 0, 0, 9, 1)]
    [InlineData("range", 0, 6, 2, 20, 3)]
    [InlineData("full", 0, 6, 2, 20, 3)]
    public void CraftTakesTheShortfallFromStorageInRange(string variant, int swords, int farWood, int farStone, int nearWood, int nearStone)
    {
        Player player = World(out Container far, out Container near, out Container[] unused);
        InventoryGui gui = InventoryGui.instance;
        // Multi crafts two swords, 20 wood and 4 stone: after the player's 3 wood and far's 6 wood
        // and 2 stone, near gives 11 wood and 2 stone, leaving 9 and 1.
        gui.m_multiCrafting = variant == "multi";
        gui.m_multiCraftAmount = 2;
        if (variant == "range")
        {
            // At 1.5 m only the switched-off and ignored chests are in reach, so no storage can be
            // used.
            TestHost.Set(Server, "Maximum range", 1.5f);
        }
        else if (variant == "full")
        {
            // One slot left: room for the stone, none for the sword as well.
            player.GetInventory().AddItem(ItemDrop.CreatePrefab("Junk", "$junk", 1).gameObject, 30);
        }
        else if (variant.Contains(' '))
        {
            // Leave one keeps one of each item per chest: far gives 5 wood and 1 stone, near gives
            // 2 wood and 1 stone. Pull by distance drains near first, taking 7 wood and 2 stone.
            TestHost.Set(Server, variant, true);
        }
        Time.Advance(0.02f);

        Assert.Equal(swords > 0, player.HaveRequirementItems(recipe, false, 1, gui.m_multiCrafting ? 2 : 1));
        Press(player, "", -1);
        if (swords == 0)
        {
            Assert.Contains("$msg_missingrequirement", MessageHud.instance.m_shown);
            // Calling DoCrafting directly, past the failed check, must still craft nothing and
            // move nothing.
            gui.DoCrafting(player);
        }

        Assert.Equal(swords, player.GetInventory().CountItems("$item_sword"));
        // A successful craft spends the player's own 3 wood first; on failure they stay.
        int left = swords > 0 ? 0 : 3;
        AssertStock(player, new[] { far, near, unused[0], unused[1], unused[2] }, left, 0, farWood, farStone, nearWood, nearStone, 50, 50, 50, 50, 50, 50);
    }

    [Fact]
    public void BuildingCountsStorageAndPlacingTakesTheShortfall()
    {
        Player player = World(out Container far, out Container near, out _);

        Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        Assert.True(player.HaveRequirements(wall, Player.RequirementMode.CanAlmostBuild));
        // The forge is not a known station yet, so even CanAlmostBuild fails. Once it is known,
        // CanAlmostBuild passes while CanBuild still fails with the forge 40 m off.
        Assert.False(player.HaveRequirements(anvil, Player.RequirementMode.CanAlmostBuild));
        player.m_knownStations["$piece_forge"] = 1;
        Assert.True(player.HaveRequirements(anvil, Player.RequirementMode.CanAlmostBuild));
        Assert.False(player.HaveRequirements(anvil, Player.RequirementMode.CanBuild));
        // A piece with a dlc set fails CanBuild even with the materials at hand.
        wall.m_dlc = "dlc";
        Assert.False(player.HaveRequirements(wall, Player.RequirementMode.CanBuild));
        wall.m_dlc = string.Empty;

        // Trying to place the anvil must place nothing and take nothing.
        Press(player, "", 1);
        Assert.Empty(player.m_placedPieces);
        AssertStock(player, new[] { far, near }, 3, 0, 6, 2, 20, 3);

        // The wall takes the player's 3 wood, far's 6 wood and 2 stone, then 1 wood from near.
        Press(player, "", 0);
        Assert.Equal("wood_wall", Assert.Single(player.m_placedPieces).name);
        AssertStock(player, new[] { far, near }, 0, 0, 0, 0, 19, 3);
    }

    /// <summary>
    /// Piece -1 crafts the sword, 0 places the wall and 2 repairs. The pull key moves the whole
    /// cost, 10 wood and 2 stone, into the inventory, giving 13 and 2, while crafting or placing
    /// nothing. With left alt also held, or with Switch prevent and ctrl alone, the usual
    /// missing-requirement message shows and nothing moves. Switch prevent plus alt pulls again.
    /// </summary>
    [Theory]
    [InlineData(-1, "left ctrl", "", Pulled, 13, 2)]
    [InlineData(0, "left ctrl", "", Pulled, 13, 2)]
    [InlineData(-1, "left ctrl", "range", "Not enough materials within range: Wood, Stone.", 3, 0)]
    [InlineData(0, "left ctrl", "room", "Not enough room in your inventory to pull these materials.", 0, 0)]
    [InlineData(-1, "left ctrl,left alt", "", "$msg_missingrequirement", 3, 0)]
    [InlineData(-1, "left ctrl", "Switch prevent", "$msg_missingrequirement", 3, 0)]
    [InlineData(0, "left ctrl,left alt", "Switch prevent", Pulled, 13, 2)]
    [InlineData(2, "left ctrl", "", "$msg_repaired wood_wall", 3, 0)]
    public void PullKeyPullsTheWholeCostOrSaysWhyNot(int piece, string keys, string setup, string message, int woods, int stones)
    {
        Player player = World(out _, out _, out _);
        if (setup == "range")
        {
            TestHost.Set(Server, "Maximum range", 1.5f);
        }
        else if (setup == "room")
        {
            // One slot left: each material fits alone, not both.
            player.GetInventory().RemoveItem("$item_wood", 3);
            player.GetInventory().AddItem(ItemDrop.CreatePrefab("Junk", "$junk", 1).gameObject, 31);
        }
        else if (setup.Length > 0)
        {
            TestHost.Set("2 - Keys", setup, true);
        }
        // Hovering the wall gives the repair piece a target.
        player.m_hovering = wall.gameObject;
        Time.Advance(0.02f);

        Press(player, keys, piece);

        // Exactly one message must be shown for the press.
        Assert.Equal(message, Assert.Single(MessageHud.instance.m_shown));
        // An empty chest list checks only the player's wood and stone.
        AssertStock(player, new Container[0], woods, stones);
        Assert.Empty(player.m_placedPieces);
        Assert.Equal(0, player.GetInventory().CountItems("$item_sword"));
    }
}
