/*
 * Unit tests of the pure rules behind drawers and the console command. They cover how the drawer
 * contract is resolved from types found by name, how much a drawer take removes and in what
 * chunks, which inventory stacks offer room, when a chunk can be delivered, how a drawer's stock
 * is counted, how console input is parsed, and how status and help text are built.
 */
using System;
using System.IO;
using CraftFromDrawersAndChests.Logic;
using UnityEngine;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

/// <summary>Rules of the drawer contract, drawer takes and stock, and the console command.</summary>
public class DrawerConsoleRuleTests
{
    /// <summary>
    /// Only the method signatures of these nested classes matter to the contract tests; their
    /// bodies return null.
    /// </summary>
    public static class RangeApi
    {
        public static object[] AllDrawersInRange(Vector3 position, float range) => null;
        public static object[] AllDrawers() => null;
    }

    /// <summary>
    /// The parameters are swapped, so this shape does not count as the range query.
    /// </summary>
    public static class WrongShapeApi
    {
        public static object[] AllDrawersInRange(float range, Vector3 position) => null;
    }

    public static class V2Api
    {
        public static object[] AllDrawers() => null;
    }

    /// <summary>
    /// A well-shaped range query wins. A wrongly shaped one, or a failing lookup, falls back to the
    /// all-drawers query. With no all-drawers type either, nothing resolves.
    /// </summary>
    [Theory]
    [InlineData(typeof(RangeApi), typeof(V2Api), DrawerContractKind.ItemDrawersApi)]
    [InlineData(typeof(WrongShapeApi), typeof(V2Api), DrawerContractKind.ClientSideV2)]
    [InlineData(null, typeof(V2Api), DrawerContractKind.ClientSideV2)]
    [InlineData(typeof(WrongShapeApi), null, DrawerContractKind.None)]
    public void ContractPrefersTheRangeQueryOfTheRightShapeAndSurvivesAMissingAssembly(Type api, Type v2, DrawerContractKind expected)
    {
        // A null API type stands for an assembly that cannot be loaded: the lookup throws.
        DrawerContract contract = DrawerContract.Resolve(name =>
            name == DrawerContract.ItemDrawersApiTypeName ? api ?? throw new FileNotFoundException(name) : v2);

        Assert.Equal(expected, contract.Kind);
        Assert.Equal(expected != DrawerContractKind.None, contract.IsAvailable);
        Assert.Equal(expected == DrawerContractKind.ItemDrawersApi, contract.RangeQuery != null);
        Assert.Equal(expected != DrawerContractKind.None, contract.AllDrawersQuery != null);
    }

    [Theory]
    [InlineData(30, 20, true, 20)]
    [InlineData(10, 20, true, 10)]
    [InlineData(10, 20, false, 0)]
    [InlineData(10, 0, true, 0)]
    public void TakeRemovesWhatIsAskedCappedByStockAndOnlyWithADestination(int requested, int available, bool destination, int expected)
    {
        // 30 requested from 20 in stock removes 20. Without a destination, or with no stock,
        // nothing is removed.
        Assert.Equal(expected, DrawerTake.AmountToRemove(requested, available, destination));
    }

    [Theory]
    [InlineData(120, 0, 50, 50)]
    [InlineData(120, 100, 50, 20)]
    [InlineData(120, 130, 50, 0)]
    [InlineData(120, 0, 0, 0)]
    public void ChunksAreWholeStacksUpToWhatIsStillMissing(int target, int delivered, int maxStack, int expected)
    {
        // Target 120 with 100 delivered leaves 20, which is below a 50 stack. Over-delivery (130)
        // or a max stack of 0 gives 0.
        Assert.Equal(expected, DrawerTake.NextChunk(target, delivered, maxStack));
    }

    [Fact]
    public void OnlyStacksOfTheSameNameQualityAndWorldLevelOfferRoom()
    {
        var stacks = new[]
        {
            new DrawerTake.InventoryStack("w", 3, 0, 30, 50),
            new DrawerTake.InventoryStack("w", 3, 0, 60, 50),
            new DrawerTake.InventoryStack("w", 1, 0, 10, 50),
            new DrawerTake.InventoryStack("w", 3, 1, 10, 50),
            new DrawerTake.InventoryStack("W", 3, 0, 10, 50),
        };

        // Only the first two stacks match. They offer 20 + 0 of room, since the 60-of-50 stack
        // gives none rather than −10, and hold 30 + 60 = 90. The rest differ in quality, world
        // level or letter case.
        Assert.Equal(20, DrawerTake.MatchingFreeStackSpace("w", 3, 0, stacks));
        Assert.Equal(90, DrawerTake.MatchingAmount("w", 3, 0, stacks));
    }

    [Theory]
    [InlineData(50, 50, 0, 1, true)]
    [InlineData(30, 50, 20, 0, false)]
    [InlineData(30, 50, 20, 1, true)]
    [InlineData(51, 50, 100, 5, false)]
    [InlineData(0, 50, 100, 5, false)]
    [InlineData(50, 50, 0, int.MaxValue, true)]
    public void AChunkIsDeliverableIntoMatchingRoomPlusEmptySlots(int chunk, int maxStack, int room, int slots, bool expected)
    {
        // 30 needs room 20 plus one empty slot. A chunk above one max stack (51) or of 0 is never
        // deliverable. int.MaxValue slots must not overflow.
        Assert.Equal(expected, DrawerTake.CanDeliver(chunk, maxStack, room, slots));
    }

    [Theory]
    [InlineData("Wood", 5, "Wood", 5)]
    [InlineData("Wood", 5, "wood", 0)]
    [InlineData("Wood", 5, "Stone", 0)]
    [InlineData("Wood", -3, "Wood", 0)]
    [InlineData("", 5, "", 0)]
    public void ADrawerCountsOnlyForItsOwnPrefab(string prefab, int amount, string item, int expected)
    {
        // The prefab must match exactly, with letter case counted. A negative amount or an empty
        // prefab counts 0.
        Assert.Equal(expected, DrawerStock.CountFor(prefab, amount, item));
    }

    [Theory]
    [InlineData("  CFDAC\tStatus extra", true, ConsoleSubcommand.Status)]
    [InlineData("craftfromdrawersandchests RESET", true, ConsoleSubcommand.Reset)]
    [InlineData("cfdac", true, ConsoleSubcommand.None)]
    [InlineData("cfdac statuses", true, ConsoleSubcommand.Unknown)]
    [InlineData("cfdacx status", false, ConsoleSubcommand.None)]
    [InlineData("say cfdac status", false, ConsoleSubcommand.None)]
    [InlineData("   ", false, ConsoleSubcommand.None)]
    public void OnlyTheCommandOrItsAliasAsFirstWordIsOurs(string input, bool ours, ConsoleSubcommand verb)
    {
        // Leading whitespace, tabs, letter case and extra words are tolerated, and a bare command
        // gives None. The name or alias must be the whole first word: "cfdacx" or a later position
        // is not ours, and an unrecognised verb is Unknown.
        Assert.Equal(ours, ConsoleCommandRules.TryParse(input, "craftfromdrawersandchests", "cfdac", out ConsoleSubcommand parsed));
        Assert.Equal(verb, parsed);
    }

    [Fact]
    public void StatusClampsCountsAndNamesAnUnresolvedApiAndHelpOmitsAMissingAlias()
    {
        // A chest count of −2 is clamped to 0, and drawer counts use the singular for 1.
        Assert.Equal("Sources in range of the player: 1 (0 chests, 1 drawer)\nItem Drawers API: not resolved (chest-only)",
            ConsoleCommandRules.StatusReport(true, -2, 1, false));
        Assert.Equal("Sources in range: unknown (no player is loaded)", ConsoleCommandRules.StatusReport(false, 4, 4, true, "").Split('\n')[0]);
        // A null alias leaves the "(alias: …)" part out of the usage line.
        Assert.StartsWith("Usage: cmd <status|reset>\n", ConsoleCommandRules.Help("cmd", null));
    }
}
