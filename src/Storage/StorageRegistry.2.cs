/*
 * Builds the list of chests and drawers near a point that crafting may pull from, or the list of
 * found ones that are excluded, each with its reason. Chests come from
 * ContainerTrackingPatches.Tracked and drawers from DrawerApi.AllInRange. Each is wrapped in its
 * storage source, turned into a StorageCandidate snapshot and judged by Eligibility using the
 * range, per-kind switches and ChestTypeRules from FeatureFlags. Chests are gathered before
 * drawers, so results list chests first. One pair of collectors serves both outputs: they fill the
 * eligible list and, when given a blocked list, record a reason for the rest.
 */
using System.Collections.Generic;
using CraftFromDrawersAndChests.Logic;
using Logic = CraftFromDrawersAndChests.Logic;

namespace CraftFromDrawersAndChests.Storage
{
    // Gathers the chests and drawers the crafting search should draw from, using
    // the pure Eligibility predicate at its decision boundary.
    public static class StorageRegistry
    {
        /// <summary>
        /// Judges each source with the full Eligibility.IsEligible test.
        /// </summary>
        public static IReadOnlyList<IStorageSource> Collect(Vec3 origin, FeatureFlags flags)
        {
            return Collect(origin, flags, false);
        }

        /// <summary>
        /// Same gathering, but with Eligibility.IsEligibleButForSwitch in place of IsEligible.
        /// </summary>
        public static IReadOnlyList<IStorageSource> CollectIncludingSwitchedOff(Vec3 origin, FeatureFlags flags)
        {
            return Collect(origin, flags, true);
        }

        private static IReadOnlyList<IStorageSource> Collect(Vec3 origin, FeatureFlags flags, bool includeSwitchedOff)
        {
            var sources = new List<IStorageSource>();
            if (flags == null)
                return sources; // nothing to gather without settings; not an error

            // Built once per call and shared by both collectors.
            ChestTypeRules chestRules = ChestTypeRules.FromFlags(flags);
            CollectChests(origin, flags, chestRules, sources, includeSwitchedOff, null);
            CollectDrawers(origin, flags, chestRules, sources, includeSwitchedOff, null);
            return sources;
        }

        // A chest or drawer that was found but is not eligible, paired with why.
        public readonly struct BlockedStorage
        {
            public readonly IStorageSource Source;
            public readonly StorageBlockReason Reason;

            public BlockedStorage(IStorageSource source, StorageBlockReason reason)
            {
                Source = source;
                Reason = reason;
            }
        }

        public static IReadOnlyList<BlockedStorage> CollectBlocked(Vec3 origin, FeatureFlags flags)
        {
            var blocked = new List<BlockedStorage>();
            if (flags == null)
            {
                return blocked;
            }

            ChestTypeRules chestRules = ChestTypeRules.FromFlags(flags);
            // Eligible sources land here and are then discarded; only the blocked list is
            // returned. Sources are judged by the full IsEligible test.
            var eligible = new List<IStorageSource>();
            CollectChests(origin, flags, chestRules, eligible, false, blocked);
            CollectDrawers(origin, flags, chestRules, eligible, false, blocked);
            return blocked;
        }

        private static bool IsSource(
            in StorageCandidate candidate,
            Vec3 origin,
            FeatureFlags flags,
            ChestTypeRules chestRules,
            bool includeSwitchedOff
        )
        {
            // Both predicates take the same arguments; the flag only picks which one runs.
            return includeSwitchedOff
                    ? Eligibility.IsEligibleButForSwitch(in candidate, origin, flags.MaxRange, flags.EnableChests, flags.EnableDrawers, chestRules)
                    : Eligibility.IsEligible(in candidate, origin, flags.MaxRange, flags.EnableChests, flags.EnableDrawers, chestRules);
        }

        public static void Clear()
        {
            // Delegates to ContainerTrackingPatches, whose Tracked list is what CollectChests
            // reads.
            ContainerTrackingPatches.Clear();
        }

        private static void CollectChests(
            Vec3 origin,
            FeatureFlags flags,
            ChestTypeRules chestRules,
            List<IStorageSource> sources,
            bool includeSwitchedOff,
            List<BlockedStorage> blocked
        )
        {
            // No range search happens here: every tracked container is read, and distance is left
            // to Eligibility.
            IReadOnlyList<Container> containers = ContainerTrackingPatches.Tracked;
            for (int i = 0; i < containers.Count; i++)
            {
                Container container = containers[i];
                if (container == null)
                    continue;

                var candidate = new VanillaChestSource(container);
                // Destroyed containers are skipped before the property reads below touch their
                // transform.
                if (!candidate.IsValid)
                    continue;

                // Each property is read fresh from the live container, including the reflected
                // CheckAccess call and the guard stone check.
                var snapshot = new StorageCandidate(
                    StorageKind.Chest,
                    candidate.Position,
                    candidate.ObjectName,
                    candidate.ParentIsShip,
                    candidate.ParentIsWagon,
                    candidate.ToggledOff,
                    candidate.HasAccess,
                    candidate.HasInventory,
                    candidate.IsInsidePiece,
                    candidate.PassesGuardStone
                );

                if (IsSource(in snapshot, origin, flags, chestRules, includeSwitchedOff))
                {
                    sources.Add(candidate);
                    continue;
                }

                // When TryBlockReason gives no reason, an ineligible source ends up in neither
                // list.
                if (blocked != null && Eligibility.TryBlockReason(in snapshot, origin, flags.MaxRange, flags.EnableChests, flags.EnableDrawers, chestRules, out StorageBlockReason reason))
                {
                    blocked.Add(new BlockedStorage(candidate, reason));
                }
            }
        }

        private static void CollectDrawers(
            Vec3 origin,
            FeatureFlags flags,
            ChestTypeRules chestRules,
            List<IStorageSource> sources,
            bool includeSwitchedOff,
            List<BlockedStorage> blocked
        )
        {
            // The drawer query is already given MaxRange before the eligibility test runs.
            IReadOnlyList<DrawerHandle> drawers = DrawerApi.AllInRange(origin, flags.MaxRange);

            for (int i = 0; i < drawers.Count; i++)
            {
                var candidate = new DrawerSource(drawers[i]);
                if (!candidate.IsValid)
                    continue;

                // Drawers supply only kind, position, name and the pull switch; the chest-only
                // facts are passed as false.
                var snapshot = new StorageCandidate(
                    StorageKind.Drawer,
                    candidate.Position,
                    candidate.ObjectName,
                    false, // parentIsShip
                    false, // parentIsWagon
                    candidate.ToggledOff,
                    false, // hasAccess
                    false, // hasInventory
                    false, // isInsidePiece
                    false // passesGuardStone
                );

                if (IsSource(in snapshot, origin, flags, chestRules, includeSwitchedOff))
                {
                    sources.Add(candidate);
                    continue;
                }

                if (blocked != null && Eligibility.TryBlockReason(in snapshot, origin, flags.MaxRange, flags.EnableChests, flags.EnableDrawers, chestRules, out StorageBlockReason reason))
                {
                    blocked.Add(new BlockedStorage(candidate, reason));
                }
            }
        }
    }
}
