/*
 * Gathers storage near a point. Chests come from ContainerTrackingPatches.Tracked and drawers from
 * DrawerApi.AllInRange. Each one is wrapped as an IStorageSource and described by a
 * StorageCandidate that Eligibility accepts or rejects. Collect returns the accepted sources,
 * chests first and then drawers, and can optionally ignore the "no pull" switch. CollectBlocked
 * runs the same walk but keeps only the rejected ones together with their StorageBlockReason. With
 * the debug flag set, chest walks also hook inventory change events and log chest state, throttled
 * by static bookkeeping that Clear resets.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using CraftFromDrawersAndChests.Logic;

namespace CraftFromDrawersAndChests.Storage
{
    public static class StorageRegistry
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        // Bookkeeping for the debug diagnostics below: when each chest was last logged
        // and when the last diagnostics pass ran.
        private static readonly Dictionary<ZDOID, float> lastObservedAt = new Dictionary<ZDOID, float>();
        private static float lastPassAt;

        // Instance ids of containers that already have a contents-changed hook.
        private static readonly HashSet<int> hookedChests = new HashSet<int>();

        /// <summary>
        /// A rejected source paired with the reason Eligibility gave for rejecting it.
        /// </summary>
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

        /// <summary>
        /// Excludes sources switched off through the ZDO flag.
        /// </summary>
        public static IReadOnlyList<IStorageSource> Collect(Vec3 origin, FeatureFlags flags)
        {
            return Collect(origin, flags, false);
        }

        /// <summary>
        /// Includes sources that fail only because of the switch.
        /// </summary>
        public static IReadOnlyList<IStorageSource> CollectIncludingSwitchedOff(Vec3 origin, FeatureFlags flags)
        {
            return Collect(origin, flags, true);
        }

        private static IReadOnlyList<IStorageSource> Collect(Vec3 origin, FeatureFlags flags, bool includeSwitchedOff)
        {
            // A null flags object yields an empty list, and it also guards the later reads of
            // flags.MaxRange in the collectors.
            List<IStorageSource> sources = new List<IStorageSource>();
            if (flags == null)
            {
                return sources;
            }

            ChestTypeRules rules = ChestTypeRules.FromFlags(flags);
            CollectChests(origin, flags, rules, sources, includeSwitchedOff, null);
            CollectDrawers(origin, flags, rules, sources, includeSwitchedOff, null);
            return sources;
        }

        public static IReadOnlyList<BlockedStorage> CollectBlocked(Vec3 origin, FeatureFlags flags)
        {
            List<BlockedStorage> blocked = new List<BlockedStorage>();
            if (flags == null)
            {
                return blocked;
            }

            ChestTypeRules rules = ChestTypeRules.FromFlags(flags);
            // Accepted sources land here and are discarded. Switched-off storage is never accepted
            // on this path, so the switch can appear among the block reasons.
            List<IStorageSource> ignoredSources = new List<IStorageSource>();
            CollectChests(origin, flags, rules, ignoredSources, false, blocked);
            CollectDrawers(origin, flags, rules, ignoredSources, false, blocked);
            return blocked;
        }

        private static bool IsSource(
            in StorageCandidate candidate,
            Vec3 origin,
            FeatureFlags flags,
            ChestTypeRules chestRules,
            bool includeSwitchedOff)
        {
            // Switch-aware check, used by Collect and CollectBlocked.
            if (!includeSwitchedOff)
            {
                return Eligibility.IsEligible(
                    in candidate,
                    origin,
                    flags.MaxRange,
                    flags.EnableChests,
                    flags.EnableDrawers,
                    chestRules);
            }

            // Same check minus the switch, used by CollectIncludingSwitchedOff.
            return Eligibility.IsEligibleButForSwitch(
                in candidate,
                origin,
                flags.MaxRange,
                flags.EnableChests,
                flags.EnableDrawers,
                chestRules);
        }

        /// <summary>
        /// Resets the chest tracking list and all diagnostic bookkeeping. Handlers already attached
        /// to inventories stay subscribed.
        /// </summary>
        public static void Clear()
        {
            ContainerTrackingPatches.Clear();
            lastObservedAt.Clear();
            hookedChests.Clear();
            lastPassAt = 0f;
        }

        private static void CollectChests(
            Vec3 origin,
            FeatureFlags flags,
            ChestTypeRules chestRules,
            List<IStorageSource> sources,
            bool includeSwitchedOff,
            List<BlockedStorage> blocked)
        {
            IReadOnlyList<Container> tracked = ContainerTrackingPatches.Tracked;
            float now = Time.time;

            // Diagnostics run only when the debug flag is set, at most once per interval.
            bool diagnostics = flags != null && flags.IsDebug;
            // lastPassAt is stamped before the loop, so every chest in this walk is hooked and
            // observed in the same due pass.
            bool diagnosticsDue = diagnostics
                && StorageRefreshRules.IsDue(now, lastPassAt, StorageRefreshRules.PassIntervalSeconds);
            if (diagnosticsDue)
            {
                lastPassAt = now;
            }

            for (int i = 0; i < tracked.Count; i++)
            {
                Container container = tracked[i];

                // Skip tracked chests that have been destroyed.
                if (container == null)
                {
                    continue;
                }

                // Hook content changes and log item count, revision and owner of the chest.
                if (diagnosticsDue)
                {
                    HookInventoryChanges(container);
                    ObserveChest(container, now);
                }

                // IsValid only checks that the Container and its GameObject exist. Eligibility
                // filters everything else.
                VanillaChestSource source = new VanillaChestSource(container);
                if (!source.IsValid)
                {
                    continue;
                }

                // Each argument reads live state. HasAccess calls the reflected CheckAccess, and
                // PassesGuardStone queries ward access, once per chest per walk.
                StorageCandidate candidate = new StorageCandidate(
                    StorageKind.Chest,
                    source.Position,
                    source.ObjectName,
                    source.ParentIsShip,
                    source.ParentIsWagon,
                    source.ToggledOff,
                    source.HasAccess,
                    source.HasInventory,
                    source.IsInsidePiece,
                    source.PassesGuardStone);

                if (IsSource(in candidate, origin, flags, chestRules, includeSwitchedOff))
                {
                    sources.Add(source);
                    continue;
                }

                StorageBlockReason reason;
                // Only when a blocked list was passed. A candidate for which TryBlockReason
                // reports no reason ends up in neither list.
                if (blocked != null && Eligibility.TryBlockReason(
                    in candidate,
                    origin,
                    flags.MaxRange,
                    flags.EnableChests,
                    flags.EnableDrawers,
                    chestRules,
                    out reason))
                {
                    blocked.Add(new BlockedStorage(source, reason));
                }
            }
        }

        private static void CollectDrawers(
            Vec3 origin,
            FeatureFlags flags,
            ChestTypeRules chestRules,
            List<IStorageSource> sources,
            bool includeSwitchedOff,
            List<BlockedStorage> blocked)
        {
            // Drawers are pre-filtered by range in DrawerApi and then checked again by Eligibility
            // with the same MaxRange.
            IReadOnlyList<DrawerHandle> handles = DrawerApi.AllInRange(origin, flags.MaxRange);
            for (int i = 0; i < handles.Count; i++)
            {
                DrawerSource source = new DrawerSource(handles[i]);
                if (!source.IsValid)
                {
                    continue;
                }

                // Every chest-only input is false for drawers. How Eligibility weighs them for
                // StorageKind.Drawer is decided there.
                StorageCandidate candidate = new StorageCandidate(
                    StorageKind.Drawer,
                    source.Position,
                    source.ObjectName,
                    parentIsShip: false,
                    parentIsWagon: false,
                    toggledOff: source.ToggledOff,
                    hasAccess: false,
                    hasInventory: false,
                    isInsidePiece: false,
                    passesGuardStone: false);

                if (IsSource(in candidate, origin, flags, chestRules, includeSwitchedOff))
                {
                    sources.Add(source);
                    continue;
                }

                StorageBlockReason reason;
                if (blocked != null && Eligibility.TryBlockReason(
                    in candidate,
                    origin,
                    flags.MaxRange,
                    flags.EnableChests,
                    flags.EnableDrawers,
                    chestRules,
                    out reason))
                {
                    blocked.Add(new BlockedStorage(source, reason));
                }
            }
        }

        // Observation is read-only: it logs the chest's item count, revision, stored
        // item bytes and owner, at most once per interval per chest.
        private static void ObserveChest(Container container, float now)
        {
            // Uses the root override view when one is set, so the logged ZDO is the one that holds
            // the chest's data.
            ZNetView view = VanillaChestSource.ViewOf(container);
            if (view == null || !view.IsValid())
            {
                return;
            }

            ZDO zdo = view.GetZDO();
            if (zdo == null)
            {
                return;
            }

            float lastLogged;
            bool seen = lastObservedAt.TryGetValue(zdo.m_uid, out lastLogged);
            // A chest never seen before is compared against time 0.
            if (!StorageRefreshRules.IsDue(now, seen ? lastLogged : 0f, StorageRefreshRules.ChestIntervalSeconds))
            {
                return;
            }

            lastObservedAt[zdo.m_uid] = now;

            // weAreOwner compares the ZDO owner with this peer's ZNet uid.
            long owner = zdo.GetOwner();
            Log.LogInfo(
                $"Chest '{container.name}': items {ItemCount(container)}, revision {zdo.DataRevision}, " +
                $"zdoItems {ItemsByteCount(zdo)} bytes, owner {owner}, weAreOwner {owner == ZNet.GetUID()}.");

            // Runs after each logged chest, but does no work until the map holds 256 entries.
            PruneObservationBookkeeping(now);
        }

        // Subscribes once per container to its inventory's contents-changed event, so
        // item-count changes are logged with revision and owner context.
        private static void HookInventoryChanges(Container container)
        {
            int instanceId = container.GetInstanceID();
            // HashSet.Add returns false for a known id, so each container is hooked at most once
            // until Clear.
            if (!hookedChests.Add(instanceId))
            {
                return;
            }

            Inventory inventory = container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            string chestName = container.name;
            // Captured by the closure, so the last item count persists between change events.
            ChestChangeState state = new ChestChangeState { LastCount = inventory.NrOfItems() };
            inventory.m_onChanged += () =>
            {
                // The Unity null check treats a destroyed container as null, which turns the
                // handler into a no-op.
                if (container == null)
                {
                    return;
                }

                int count = ItemCount(container);
                // Change events that leave the NrOfItems value unchanged produce no log line.
                if (count == state.LastCount)
                {
                    return;
                }

                ZNetView view = VanillaChestSource.ViewOf(container);
                ZDO zdo = view == null ? null : view.GetZDO();
                long owner = zdo == null ? 0L : zdo.GetOwner();
                uint revision = zdo == null ? 0u : zdo.DataRevision;
                Log.LogInfo(
                    $"Chest '{chestName}' contents changed: items {state.LastCount} -> {count}, " +
                    $"revision {revision}, zdoItems {ItemsByteCount(zdo)} bytes, owner {owner}, " +
                    $"weAreOwner {owner == ZNet.GetUID()}.");

                state.LastCount = count;
            };
        }

        /// <summary>
        /// -1 marks a missing container or inventory, distinct from an empty chest's 0.
        /// </summary>
        private static int ItemCount(Container container)
        {
            Inventory inventory = container == null ? null : container.GetInventory();
            return inventory == null ? -1 : inventory.NrOfItems();
        }

        /// <summary>
        /// -1 marks a missing ZDO. 0 means the ZDO has no stored items array.
        /// </summary>
        private static int ItemsByteCount(ZDO zdo)
        {
            if (zdo == null)
            {
                return -1;
            }

            byte[] bytes = zdo.GetByteArray(ZDOVars.s_items, null);
            return bytes == null ? 0 : bytes.Length;
        }

        private static void PruneObservationBookkeeping(float now)
        {
            // Below 256 entries nothing is pruned. At or above that, entries older than
            // ChestIntervalSeconds are removed.
            if (lastObservedAt.Count < 256)
            {
                return;
            }

            // Keys are collected first, because removing from a Dictionary while enumerating it
            // throws.
            List<ZDOID> stale = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, float> entry in lastObservedAt)
            {
                if (now - entry.Value >= StorageRefreshRules.ChestIntervalSeconds)
                {
                    stale.Add(entry.Key);
                }
            }

            for (int i = 0; i < stale.Count; i++)
            {
                lastObservedAt.Remove(stale[i]);
            }
        }

        // Tracking state for the contents-changed diagnostic hook.
        private sealed class ChestChangeState
        {
            public int LastCount;
        }
    }
}
