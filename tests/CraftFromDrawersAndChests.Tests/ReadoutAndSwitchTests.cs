/*
 * Drives the loaded plug-in through the crafting panel and the player update. It checks the
 * material readout, which counts nearby storage, along with its flashing, its blocked-stock marks
 * and the once-per-opening blocked message. It also checks the per-storage switch kept in each
 * object's ZDO. A second class checks the pure rules behind these features: hints, message text,
 * key parsing, pull-key gating and readout formatting.
 */
using System.Collections.Generic;
using System.Linq;
using CraftFromDrawersAndChests.Logic;
using TMPro;
using UnityEngine;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

/// <summary>The crafting panel's readout and the per-storage switch, through the loaded plug-in.</summary>
public class ReadoutAndSwitchTests
{
    /// <summary>
    /// Creates a Wood item, gives the player the held amount and puts 5 into each chest, so each
    /// chest adds 5 to what the readout counts.
    /// </summary>
    private static ItemDrop WoodIn(Player player, int held, params Container[] chests)
    {
        ItemDrop wood = ItemDrop.CreatePrefab("Wood", "Wood", 50);
        player.GetInventory().AddItem(wood.gameObject, held);
        foreach (Container chest in chests)
        {
            chest.GetInventory().AddItem(wood.gameObject, 5);
        }
        return wood;
    }

    private static Recipe Needs(ItemDrop item, int amount) =>
        new Recipe { m_item = item, m_resources = new[] { new Piece.Requirement { m_resItem = item, m_amount = amount } } };

    [Fact]
    public void MaterialRowCountsStorageFlashesAndMarksBlockedStock()
    {
        Player player = TestHost.NewWorld();
        Container open = Host.CreateChest("piece_chest_wood", new Vector3(3f, 0f, 0f));
        Container off = Host.CreateChest("piece_chest_wood", new Vector3(0f, 0f, 3f));
        ItemDrop wood = WoodIn(player, 2, open, off);
        // Setting this ZDO key to true switches the chest off, so its 5 drop out of the count.
        off.m_nview.GetZDO().Set(ConfigModel.ZdoKey, true);
        InventoryGui gui = InventoryGui.instance;
        TMP_Text text = gui.m_recipeRequirementList[0].Find("res_amount").GetComponent<TMP_Text>();
        List<string> shown = MessageHud.instance.m_shown;
        gui.Update(); // the panel starts hidden: a later opening re-arms the message
        gui.Show();
        gui.Update();
        Time.Advance(0.02f);

        gui.SetRecipe(Needs(wood, 4));
        var colours = new List<Color>();
        for (int i = 0; i < 8; i++, Time.Advance(0.05f))
        {
            gui.UpdateCraftingPanel(false);
            // This is 2 held plus 5 from the open chest; the switched-off chest's 5 are not
            // counted.
            Assert.Equal("7/4", text.text);
            colours.Add(text.color);
        }
        // Over eight frames 0.05 seconds apart, the covered amount flashes between white and
        // yellow. Sorting by blue puts white first.
        Assert.Equal(new[] { Color.white, Color.yellow }, colours.Distinct().OrderBy(c => c.b).Reverse().ToArray());

        gui.SetRecipe(Needs(wood, 10));
        gui.UpdateCraftingPanel(false);
        // 7 of 10 is short by 3, and the off chest's 5 could cover that, so the star and orange
        // mark the row and the blocked message is shown once.
        Assert.Equal("7/10 *", text.text);
        Assert.Equal(new Color(1f, 0.647f, 0f), text.color);
        Assert.Equal(new[] { "Wood is nearby but the storage holding it is switched off." }, shown);

        // A ward the player is not permitted in locks a chest that checks it.
        new GameObject("ward").AddComponent<PrivateArea>();
        Container warded = Host.CreateChest("piece_chest_wood", new Vector3(-3f, 0f, 0f));
        warded.m_checkGuardStone = true;
        warded.GetInventory().AddItem(wood.gameObject, 5);
        Time.Advance(0.02f);
        gui.UpdateCraftingPanel(false);
        // The newest message names both reasons, because one chest is switched off and another is
        // locked.
        Assert.Equal("Wood is nearby but the storage holding it is switched off or locked.", shown.Last());

        // Once per opening; closing and opening again re-arms it; off with "Blocked message" off.
        void Reopen()
        {
            gui.Hide();
            gui.Update();
            gui.Show();
            gui.Update();
            gui.UpdateCraftingPanel(false);
        }
        Reopen();
        // Reopening re-arms the message and adds a third. With the setting off, a further
        // reopening adds nothing.
        Assert.Equal(3, shown.Count);
        TestHost.Set(ConfigModel.SectionServer, ConfigModel.BlockedMessage, false);
        Reopen();
        Assert.Equal(3, shown.Count);

        TestHost.Set(ConfigModel.SectionServer, ConfigModel.ResourceString, "{0}/{1");
        gui.UpdateCraftingPanel(false);
        // The malformed format falls back to the bare required amount, still marked.
        Assert.Equal("10 *", text.text);

        // The prevent key gives the game's own readout, refreshed while the panel stays open.
        Input.SetKey("left alt", true);
        gui.Update();
        // With the prevent key held, the game's own count takes over, shown in red.
        Assert.Equal("10", text.text);
        Assert.Equal(Color.red, text.color);
        Input.SetKey("left alt", false);
        gui.Update();
        Assert.Equal("10 *", text.text);
    }

    [Fact]
    public void ToggleKeyOnHoveredStorageFlipsItsSwitch()
    {
        Player player = TestHost.NewWorld();
        Container chest = Host.CreateChest("piece_chest_wood", new Vector3(3f, 0f, 0f));
        ItemDrop wood = WoodIn(player, 2, chest);
        ZDO zdo = chest.m_nview.GetZDO();
        player.m_hovering = chest.gameObject;
        Assert.EndsWith("(pull: on)</color> (press X to toggle)", chest.GetHoverText());

        // Holds a key for one player update, releases it and moves the clock on.
        void Press(string key)
        {
            Input.SetKey(key, true);
            player.Update();
            Input.SetKey(key, false);
            Time.Advance(0.02f);
        }

        Press("x");
        Assert.True(zdo.GetBool(ConfigModel.ZdoKey));
        Assert.EndsWith("(pull: off)</color> (press X to toggle)", chest.GetHoverText());

        // Switched off, it is not pulled from: the pull key names the missing item.
        InventoryGui.instance.SetRecipe(Needs(wood, 4));
        Input.SetKey("left ctrl", true);
        InventoryGui.instance.OnCraftPressed();
        Input.SetKey("left ctrl", false);
        // The pull key finds Wood only in the switched-off chest, so nothing moves: the chest
        // keeps 5 and the player 2.
        Assert.Equal("Not enough materials within range: Wood.", MessageHud.instance.m_shown.Last());
        Assert.Equal(5, chest.GetInventory().CountItems("Wood"));
        Assert.Equal(2, player.GetInventory().CountItems("Wood"));

        // A combination: x alone does nothing, x with left shift held flips.
        TestHost.Set(ConfigModel.SectionKeys, ConfigModel.ToggleStorageKey, "left shift + x");
        Press("x");
        // Pressing x alone leaves the switch off; only with left shift held does it flip back on.
        Assert.True(zdo.GetBool(ConfigModel.ZdoKey));
        Input.SetKey("left shift", true);
        Press("x");
        Input.SetKey("left shift", false);
        Assert.False(zdo.GetBool(ConfigModel.ZdoKey));

        // An unknown key name does nothing; an empty setting leaves the switch unbound.
        TestHost.Set(ConfigModel.SectionKeys, ConfigModel.ToggleStorageKey, "nokey");
        Press("x");
        TestHost.Set(ConfigModel.SectionKeys, ConfigModel.ToggleStorageKey, "");
        Press("x");
        // Neither the unknown name nor the empty setting flips the switch, and the hover hint
        // reports that no key is bound.
        Assert.False(zdo.GetBool(ConfigModel.ZdoKey));
        Assert.EndsWith("(pull: on)</color> (no toggle key is set)", chest.GetHoverText());

        // A drawer under the crosshair.
        TestHost.Set(ConfigModel.SectionKeys, ConfigModel.ToggleStorageKey, "x");
        GameObject drawer = new GameObject("piece_drawer");
        drawer.AddComponent<ZNetView>();
        var component = drawer.AddComponent<kg_ItemDrawers.DrawerComponent>();
        player.m_hovering = drawer;
        Press("x");
        Assert.True(drawer.GetComponent<ZNetView>().GetZDO().GetBool(ConfigModel.ZdoKey));
        // A drawer keeps its switch in its own ZDO and shows the same suffix after its text.
        Assert.Equal("Empty drawer<color=#FF5555> (pull: off)</color> (press X to toggle)", component.GetHoverText());

        // An x typed into chat, while the player takes no input, leaves the switch as it is.
        player.m_inputBlocked = true;
        Press("x");
        // Blocked input leaves the drawer switched off.
        Assert.True(drawer.GetComponent<ZNetView>().GetZDO().GetBool(ConfigModel.ZdoKey));
    }
}

/// <summary>Rules behind the readout, its blocked hint, the switch's keys and the pull keys.</summary>
public class ReadoutAndSwitchRuleTests
{
    /// <summary>
    /// Only a shortfall (3 of 5) that blocked stock (2) could help is hinted. No shortfall, no
    /// blocked stock or nothing needed gives no hint.
    /// </summary>
    [Theory]
    [InlineData(5, 3, 2, true)]
    [InlineData(5, 5, 2, false)]
    [InlineData(5, 3, 0, false)]
    [InlineData(0, 0, 4, false)]
    public void BlockedHintMarksOnlyAShortfallThatBlockedStockHolds(int required, int available, int blocked, bool expected)
    {
        Assert.Equal(expected, AvailabilityHint.ShouldHint(required, available, blocked));
    }

    [Theory]
    [InlineData(" Wood ", StorageBlockReasons.NoAccess, "Wood is nearby but the storage holding it is locked.")]
    [InlineData("  ", StorageBlockReasons.SwitchedOff, "An ingredient is nearby but the storage holding it is switched off.")]
    [InlineData(null, StorageBlockReasons.SwitchedOff | StorageBlockReasons.NoAccess, "An ingredient is nearby but the storage holding it is switched off or locked.")]
    [InlineData("Wood", StorageBlockReasons.None, "")]
    public void BlockedMessageNamesTheItemAndTheReason(string name, StorageBlockReasons reasons, string expected)
    {
        // The name is trimmed, and a blank or null name becomes "An ingredient". Combined flags
        // read "switched off or locked", and no reason gives an empty string.
        Assert.Equal(expected, AvailabilityHint.Message(name, reasons));
    }

    [Theory]
    [InlineData("LeftShift + X", "left shift|x", " (press Left Shift + X to toggle)")]
    [InlineData("leftcontrol+F1", "left ctrl|f1", " (press Left Ctrl + F1 to toggle)")]
    [InlineData(" ", "", " (no toggle key is set)")]
    [InlineData(null, "", " (no toggle key is set)")]
    public void ToggleKeysSplitIntoEngineNamesAndTheHintShowsThem(string configured, string names, string hint)
    {
        // Engine names are lower case, with LeftShift becoming left shift and leftcontrol becoming
        // left ctrl. The hint title-cases the keys and joins them with " + ", and a blank or null
        // setting means no key.
        Assert.Equal(names, string.Join("|", ToggleRules.SplitKeys(configured)));
        Assert.Equal(hint, ToggleRules.ToggleHint(configured));
    }

    [Theory]
    [InlineData(false, false, true, true)]
    [InlineData(false, true, true, false)]
    [InlineData(true, false, true, false)]
    [InlineData(true, true, true, true)]
    [InlineData(false, false, false, false)]
    public void PreventKeyGatesThePullAndSwitchPreventInvertsIt(bool switchPrevent, bool preventHeld, bool pullHeld, bool expected)
    {
        // The pull key must be held. The prevent key blocks the pull, unless the switch setting
        // inverts it, in which case the prevent key is required.
        Assert.Equal(expected, PullKeyRules.ShouldPull(pullHeld, preventHeld, switchPrevent));
    }

    [Theory]
    [InlineData("{0:N0} of {1}", "1,234 of 5")]
    [InlineData("{0}/{1", "5")]
    [InlineData(" ", "5")]
    public void ResourceStringFormatsOrFallsBackToTheBareNumber(string format, string expected)
    {
        // N0 groups thousands with the current culture's separator. A malformed or blank format
        // falls back to the bare second number.
        Assert.Equal(expected, PullKeyRules.ResourceAmountText(format, 1234, 5));
    }

    [Fact]
    public void MissingMessageListsEachNamedItemOnce()
    {
        // Nulls and empties are skipped and repeats dropped, but case is kept apart, so wood
        // stays. With no names left, the list and its colon are omitted.
        Assert.Equal("Not enough materials within range: Wood, Resin, wood.",
            PullKeyRules.MissingMessage(new[] { "Wood", null, "Resin", "Wood", "", "wood" }));
        Assert.Equal("Not enough materials within range.", PullKeyRules.MissingMessage(new string[] { null }));
    }
}
