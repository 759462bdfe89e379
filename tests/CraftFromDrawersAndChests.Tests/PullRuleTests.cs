/*
 * Exercises the pull pipeline in the order it runs: the payment decision for a craft, then the
 * all-or-nothing plan that spreads requests over stocked sources. Next come the runner that asks a
 * take callback for each line and the check that a whole haul fits the destination. Last, it
 * decides which storages may be sources and why the others are refused.
 */
using System.Collections.Generic;
using System.Linq;
using CraftFromDrawersAndChests.Logic;
using Xunit;
using Stack = CraftFromDrawersAndChests.Logic.DrawerTake.InventoryStack;
using Delivery = CraftFromDrawersAndChests.Logic.DestinationCapacity.Delivery;

namespace CraftFromDrawersAndChests.Tests;

/// <summary>Rules of planning, running and paying for a pull from storage.</summary>
public class PullRuleTests
{
    /// <summary>
    /// Refusal wins whenever the plan is infeasible or there is no room. A feasible craft is paid
    /// at once only when nothing has to be fetched.
    /// </summary>
    [Theory]
    [InlineData(false, true, 0, CraftPaymentAction.Refuse)]
    [InlineData(true, false, 0, CraftPaymentAction.Refuse)]
    [InlineData(false, true, 2, CraftPaymentAction.Refuse)]
    [InlineData(true, true, 0, CraftPaymentAction.WholeCostOnHand)]
    [InlineData(true, true, 1, CraftPaymentAction.PullAndHold)]
    public void ACraftIsRefusedPaidAtOnceOrHeldForItsFetches(bool feasible, bool room, int fetches, CraftPaymentAction expected)
    {
        Assert.Equal(expected, CraftPaymentRules.Decide(feasible, room, fetches));
    }

    /// <summary>
    /// Holding the whole cost completes the craft at any age. Otherwise the craft is abandoned at
    /// 10 seconds, so at 9.9 it still waits.
    /// </summary>
    [Theory]
    [InlineData(true, 60f, PendingCraftOutcome.Complete)]
    [InlineData(false, 9.9f, PendingCraftOutcome.Wait)]
    [InlineData(false, 10f, PendingCraftOutcome.Abandon)]
    public void AHeldCraftCompletesWaitsOrIsAbandonedAfterItsTimeout(bool holdsWholeCost, float seconds, PendingCraftOutcome expected)
    {
        Assert.Equal(expected, CraftPaymentRules.EvaluatePending(holdsWholeCost, seconds));
    }

    private static string Plan(bool leaveOne, bool byDistance, bool upgrader, bool fill, params PullRequest[] requests)
    {
        // The stocks are Wood 5 at distance 9, Wood 4 and Wood 1 both at distance 2, and one
        // Stone. The returned string lists the planned lines in order, or the missing names when
        // the plan is infeasible.
        var stocks = new[] { new StorageStock("far", "Wood", 5, 9f), new StorageStock("near", "Wood", 4, 2f), new StorageStock("tie", "Wood", 1, 2f),
            new StorageStock("near", "Stone", 1, 2f) };
        PullPlanResult plan = PullPlan.Plan(requests, stocks, leaveOne, byDistance, upgrader, fill);
        return plan.Feasible ? string.Join(" ", plan.Lines.Select(l => l.SourceId + ":" + l.ItemName + ":" + l.Amount)) : "short " + string.Join(",", plan.MissingItemNames);
    }

    private static PullRequest Ask(string item, int amount, bool upgrader = false) => new PullRequest(item, item, amount, upgrader);

    [Fact]
    public void APlanSharesEachSourceAcrossRequestsAndIsAllOrNothing()
    {
        // Sources are shared across requests. The first request takes far 5 and near 1, which
        // leaves the second only near's 3 and tie's 1.
        Assert.Equal("far:Wood:5 near:Wood:1 near:Wood:3 tie:Wood:1", Plan(false, false, false, false, Ask("Wood", 6), Ask("Wood", 4)));
        // Near and tie share distance 2 and keep their list order.
        Assert.Equal("near:Wood:4 tie:Wood:1 far:Wood:1", Plan(false, true, false, false, Ask("Wood", 6)));
        // Leaving one behind per source gives 4 + 3 + 0 = 7 Wood, so a request for 8 falls short.
        Assert.Equal("far:Wood:4 near:Wood:3", Plan(true, false, false, false, Ask("Wood", 7)));
        Assert.Equal("short Wood", Plan(true, false, false, false, Ask("Wood", 8)));
        // One short ingredient leaves no lines at all. The zero-amount Iron request is not
        // reported as missing.
        Assert.Equal("short Stone", Plan(false, false, false, false, Ask("Wood", 1), Ask("Stone", 2), Ask("Iron", 0)));
        // With fill on, the plan takes the single Stone there is.
        Assert.Equal("near:Stone:1", Plan(false, false, false, true, Ask("Stone", 2)));
        // Upgrader requests count only when the plan's upgrader flag is set.
        Assert.Equal("", Plan(false, false, false, false, Ask("Iron", 3, upgrader: true)));
        Assert.Equal("short Iron", Plan(false, false, true, false, Ask("Iron", 3, upgrader: true)));
    }

    [Theory]
    [InlineData("6,4", true, "a:10 a:4 b:2")]
    [InlineData("-1", true, "a:10 b:2")]
    [InlineData("3,0", false, "a:10 a:7")]
    [InlineData("-2", false, "a:10")]
    public void ARunRetriesPartialTakesSkipsRoutedLinesAndStopsAtAnEmptySource(string results, bool expected, string asked)
    {
        // The queue holds the result of each take call, padded with trailing 2s for any further
        // calls.
        var queue = new Queue<int>(results.Split(',').Select(int.Parse).Concat(Enumerable.Repeat(2, 5)));
        var calls = new List<string>();
        var warnings = new List<string>();
        // Line z, with amount 0, is never asked for. A partial take is retried for the rest, and
        // -1 skips to the next line with a warning. A result of 0 or -2 fails the run with one
        // warning.
        bool ok = PullRunner.Run(new[] { new PullLine("a", "Wood", 10), new PullLine("z", "Wood", 0), new PullLine("b", "Stone", 2) },
            (line, amount) => { calls.Add(line.SourceId + ":" + amount); return queue.Dequeue(); }, warnings.Add);
        Assert.Equal(expected, ok);
        Assert.Equal(asked, string.Join(" ", calls));
        Assert.Equal(results.Contains('-') || !ok, warnings.Count == 1);
    }

    [Theory]
    [InlineData(45, 1, "w:5,s:50", true)]
    [InlineData(45, 1, "w:6,s:50", false)]
    [InlineData(45, 1, "s:1,w:6", false)]
    [InlineData(45, 2, "w:55,s:1", true)]
    [InlineData(50, 0, "w:1", false)]
    [InlineData(45, 0, "w2:1", false)]
    public void TheWholeHaulMustFitTheStacksAndFreeSlots(int woodStack, int freeSlots, string deliveries, bool expected)
    {
        var stacks = new[] { new Stack("w", 1, 0, woodStack, 50) };
        var haul = deliveries.Split(',').Select(d => d.Split(':'))
            .Select(d => new Delivery(d[0].Substring(0, 1), d[0].Length > 1 ? 2 : 1, 0, int.Parse(d[1]), 50)).ToList();
        // At 45 of 50, a delivery of 5 tops the stack up and 50 of s takes the free slot. A sixth
        // w therefore fails, whatever the delivery order.
        Assert.Equal(expected, DestinationCapacity.CanAccept(stacks, freeSlots, haul));
    }

    [Fact]
    public void TheAcceptableAmountAndTheReservedOutputAreBounded()
    {
        var stacks = new[] { new Stack("w", 1, 0, 45, 50) };
        // The 5 of room in the stack plus 50 in the free slot gives 55. A mismatched second field
        // gets only the slot's 50.
        Assert.Equal(55, DestinationCapacity.AcceptableAmount(stacks, 1, new Delivery("w", 1, 0, 1, 50), 100));
        Assert.Equal(50, DestinationCapacity.AcceptableAmount(stacks, 1, new Delivery("w", 2, 0, 1, 50), 100));
        Assert.Equal(13, DestinationCapacity.ReservedOutputAmount(1, 2, 3, false));
        Assert.Equal(0, DestinationCapacity.ReservedOutputAmount(1, 2, 3, true));
        // A huge input saturates at int.MaxValue.
        Assert.Equal(int.MaxValue, DestinationCapacity.ReservedOutputAmount(5, int.MaxValue, 2, false));
    }

    private static StorageCandidate Candidate(StorageKind kind, float x, string name = "piece_chest_wood(Clone)", bool off = false, bool access = true,
        bool piece = true, bool ward = true, bool ship = false) =>
        new StorageCandidate(kind, new Vec3(x, 0f, 0f), name, ship, false, off, access, true, piece, ward);

    private static object[] Row(StorageCandidate candidate, bool eligible, StorageBlockReason reason = StorageBlockReason.None, float range = 10f, bool drawers = true) =>
        new object[] { candidate, eligible, reason, range, drawers };

    /// <summary>
    /// At a range of 10, a distance of 10.1 is outside, and range 0 means no limit. Switched off
    /// outranks no access. Ignored types, non-pieces and disabled drawers are refused with no
    /// reason, and drawers skip the access, piece and ward checks.
    /// </summary>
    public static IEnumerable<object[]> Candidates() => new[]
    {
        Row(Candidate(StorageKind.Chest, 10f), true),
        Row(Candidate(StorageKind.Chest, 10.1f), false),
        Row(Candidate(StorageKind.Chest, 500f), true, range: 0f),
        Row(Candidate(StorageKind.Chest, 3f, off: true, access: false), false, StorageBlockReason.SwitchedOff),
        Row(Candidate(StorageKind.Chest, 3f, access: false), false, StorageBlockReason.NoAccess),
        Row(Candidate(StorageKind.Chest, 3f, ward: false), false, StorageBlockReason.NoAccess),
        Row(Candidate(StorageKind.Chest, 3f, piece: false), false),
        Row(Candidate(StorageKind.Chest, 3f, "piece_chest_private(Clone)", access: false), false),
        Row(Candidate(StorageKind.Chest, 3f, "piece_chest_blackmetal(Clone)", ship: true), false),
        Row(Candidate(StorageKind.Drawer, 3f, access: false, piece: false, ward: false), true),
        Row(Candidate(StorageKind.Drawer, 3f, off: true), false, StorageBlockReason.SwitchedOff),
        Row(Candidate(StorageKind.Drawer, 3f, off: true), false, drawers: false),
    };

    [Theory]
    [MemberData(nameof(Candidates))]
    public void StorageIsUsedInRangeUnlessSwitchedOffLockedOrIgnored(StorageCandidate candidate, bool eligible, StorageBlockReason reason, float range, bool drawers)
    {
        var rules = new ChestTypeRules { IgnorePrivateChests = true, IgnoreShipContainers = true };
        Vec3 origin = new Vec3(0f, 0f, 0f);
        Assert.Equal(eligible, Eligibility.IsEligible(in candidate, origin, range, true, drawers, rules));
        Assert.Equal(reason != StorageBlockReason.None, Eligibility.TryBlockReason(in candidate, origin, range, true, drawers, rules, out StorageBlockReason actual));
        Assert.Equal(reason, actual);
    }

    [Theory]
    [InlineData("piece_chest(Clone)", false, true)]
    [InlineData("piece_chest_wood(Clone)", true, true)]
    [InlineData("piece_chest_wood(Clone)", false, false)]
    [InlineData("piece_chest(Clone)", true, false)]
    public void EachIgnoreSettingExcludesOnlyItsOwnChestType(string name, bool ignoreWood, bool expected)
    {
        // Each row turns on exactly one ignore setting, so each chest type is excluded only by its
        // own setting.
        var rules = new ChestTypeRules { IgnoreWoodChests = ignoreWood, IgnoreReinforcedChests = !ignoreWood };
        Assert.Equal(expected, rules.IsExcluded(name, false, false));
    }
}
