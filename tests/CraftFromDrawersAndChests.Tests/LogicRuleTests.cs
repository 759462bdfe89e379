/*
 * Checks the pure rules the pulls build on: how much to request per ingredient, how list settings
 * split, which containers are tracked, and when a storage refresh is due.
 */
using CraftFromDrawersAndChests.Logic;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

/// <summary>Rules of the pure logic that the pulls rest on.</summary>
public class LogicRuleTests
{
    /// <summary>
    /// The shortfall basis asks only for what the player lacks: 5 needed with 2 held gives 3, and 0
    /// once the held amount covers it. The full-cost basis asks for all 5 even when 7 are held.
    /// </summary>
    [Theory]
    [InlineData(5, 2, RequestBasis.Shortfall, 3)]
    [InlineData(5, 7, RequestBasis.Shortfall, 0)]
    [InlineData(5, 7, RequestBasis.FullCost, 5)]
    [InlineData(0, 0, RequestBasis.FullCost, 0)]
    public void RequestAmountAsksForTheShortfallOrTheWholeCost(int required, int held, RequestBasis basis, int expected)
    {
        Assert.Equal(expected, PullMath.RequestAmount(required, held, basis));
    }

    [Fact]
    public void ListSettingsDropBlankEntriesAndKeepOrder()
    {
        Assert.Equal(new[] { "a", "b" }, ConfigModel.ParseList("a, ,b,"));
        Assert.Empty(ConfigModel.ParseList(null));
    }

    /// <summary>
    /// A container needs both an inventory and a ZDO. The name alone claims it for piece_chest and
    /// Container_mod but not for lowercase container; otherwise the creator or inside-piece flag
    /// must claim it.
    /// </summary>
    [Theory]
    [InlineData(true, true, "piece_chest", false, false, true)]
    [InlineData(true, true, "Container_mod", false, false, true)]
    [InlineData(true, true, "container", false, false, false)]
    [InlineData(true, true, "loot", true, false, true)]
    [InlineData(true, true, "loot", false, true, true)]
    [InlineData(false, true, "piece_chest", true, true, false)]
    [InlineData(true, false, "piece_chest", true, true, false)]
    public void ContainersAreTrackedOnlyWithInventoryZdoAndAClaim(bool inventory, bool zdo, string name, bool creator, bool insidePiece, bool expected)
    {
        Assert.Equal(expected, StorageTrackingRules.ShouldTrack(inventory, zdo, name, creator, insidePiece));
    }

    /// <summary>
    /// An elapsed time equal to the interval (13 minus 3) is already due. A zero interval is never
    /// due, even when the last-seen time is zero.
    /// </summary>
    [Theory]
    [InlineData(5f, 0f, 10f, true)]
    [InlineData(12f, 3f, 10f, false)]
    [InlineData(13f, 3f, 10f, true)]
    [InlineData(13f, 0f, 0f, false)]
    public void RefreshIsDueOnceTheIntervalHasPassed(float now, float lastSeen, float interval, bool expected)
    {
        Assert.Equal(expected, StorageRefreshRules.IsDue(now, lastSeen, interval));
    }
}
