using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using CraftFromDrawersAndChests.Storage;
using UnityEngine;

namespace CraftFromDrawersAndChests.Pull
{
    // Entry point of the pulling pipeline. Collect → Plan → Execute, split so the pure core
    // (PullPlan / DrawerTake in Logic) never references a Unity type, while the Unity glue here
    // does the source enumeration and the destination room accounting.
    //
    // Threading: the collection and counting here touch live game objects and must run on the
    // main thread.
    public static class PullEngine
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("CraftFromDrawersAndChests");

        private static SourceCache pullCache;       // what a pull actually serves from
        private static SourceCache diagnosticCache; // includes switched-off - for the tree display
        private static BlockedCache blockedCache;   // switched-off storages for the tree display

        static PullEngine()
        {
            // -1 can never equal Time.frameCount, so a freshly zeroed cache is never mistaken for
            // frame 0's result, even apart from the null Sources check.
            pullCache.Frame = -1;
            diagnosticCache.Frame = -1;
            blockedCache.Frame = -1;
        }

        // ----- source collection -----

        // Candidate stores, cached for one render frame.
        public static IReadOnlyList<IStorageSource> Collect(Vec3 origin, FeatureFlags flags)
        {
            return CollectCached(origin, flags, false, ref pullCache);
        }

        // The pulling tree's view: includes storages the player switched off, which still show a
        // count because their contents sit behind them.
        public static IReadOnlyList<IStorageSource> CollectIncludingSwitchedOff(
            Vec3 origin, FeatureFlags flags)
        {
            return CollectCached(origin, flags, true, ref diagnosticCache);
        }

        private static IReadOnlyList<IStorageSource> CollectCached(
            Vec3 origin,
            FeatureFlags flags,
            bool includeSwitchedOff,
            ref SourceCache cache)
        {
            int frame = Time.frameCount;
            if (cache.Sources != null
                && frame == cache.Frame
                && ReferenceEquals(cache.Flags, flags)
                && cache.Origin.X == origin.X
                && cache.Origin.Y == origin.Y
                && cache.Origin.Z == origin.Z)
            {
                return cache.Sources;
            }

            // The two lists are cached separately, so the tree display asking for switched-off
            // storages never replaces what a pull serves from in the same frame.
            cache.Sources = includeSwitchedOff
                ? StorageRegistry.CollectIncludingSwitchedOff(origin, flags)
                : StorageRegistry.Collect(origin, flags);
            cache.Origin = origin;
            cache.Flags = flags;
            cache.Frame = frame;
            return cache.Sources;
        }

        // The switched-off neighbours within reach, for the tree display, cached for one frame.
        public static IReadOnlyList<StorageRegistry.BlockedStorage> CollectBlocked(
            Vec3 origin,
            FeatureFlags flags)
        {
            int frame = Time.frameCount;
            // The same one-frame rule as CollectCached. A result is reused only for the same
            // frame, the same flags instance and an identical origin.
            if (blockedCache.Blocked != null
                && frame == blockedCache.Frame
                && ReferenceEquals(blockedCache.Flags, flags)
                && blockedCache.Origin.X == origin.X
                && blockedCache.Origin.Y == origin.Y
                && blockedCache.Origin.Z == origin.Z)
            {
                return blockedCache.Blocked;
            }

            blockedCache.Blocked = StorageRegistry.CollectBlocked(origin, flags);
            blockedCache.Origin = origin;
            blockedCache.Flags = flags;
            blockedCache.Frame = frame;
            return blockedCache.Blocked;
        }

        // ----- requests -----

        /// <summary>
        /// The item a requirement resolves to, as a prefab name. Null when the requirement names
        /// no item.
        /// </summary>
        public static string PrefabName(Piece.Requirement requirement)
        {
            if (requirement == null || requirement.m_resItem == null)
            {
                return null;
            }

            // A destroyed Unity object compares equal to null here, so a resource whose object is
            // gone yields no name.
            GameObject prefab = requirement.m_resItem.gameObject;
            return prefab != null ? prefab.name : null;
        }

        /// <summary>
        /// Turns a recipe's requirement list into what the pull should reach for: the SHORTFALL,
        /// each item measured against what the inventory already holds.
        /// </summary>
        public static PullRequest[] BuildShortfallRequests(
            Piece.Requirement[] requirements,
            int qualityLevel,
            int multiplier,
            Inventory inventory)
        {
            // Holdings are gathered once for all requirements, then looked up by prefab inside
            // BuildRequests.
            IReadOnlyDictionary<string, int> held = HeldCounts(requirements, inventory);
            return BuildRequests(
                requirements,
                qualityLevel,
                multiplier,
                name => held.TryGetValue(name, out int count) ? count : 0,
                RequestBasis.Shortfall);
        }

        /// <summary>
        /// The full recipe cost per requirement, regardless of what the inventory already holds.
        /// </summary>
        public static PullRequest[] BuildFullRequests(
            Piece.Requirement[] requirements,
            int qualityLevel,
            int multiplier)
        {
            return BuildRequests(
                requirements,
                qualityLevel,
                multiplier,
                null,
                RequestBasis.FullCost);
        }

        private static IReadOnlyDictionary<string, int> HeldCounts(
            Piece.Requirement[] requirements,
            Inventory inventory)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (requirements == null || inventory == null)
            {
                return result;
            }

            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement requirement = requirements[i];
                if (requirement == null)
                {
                    continue;
                }

                string prefab = PrefabName(requirement);
                // This skips requirements without an item, and repeats of a prefab already
                // counted.
                if (string.IsNullOrEmpty(prefab) || result.ContainsKey(prefab))
                {
                    continue;
                }

                // The inventory buckets by SHARED name (item.m_shared.m_name), while the
                // requirement holds the resource PREFAB's name - asking the inventory by prefab
                // always answers zero.
                result[prefab] = CountHeldBySharedName(inventory, SharedNameOf(requirement));
            }

            return result;
        }

        /// <summary>
        /// Builds one pull request per requirement that names an item, keyed by prefab.
        /// <paramref name="held"/> gives what the basis may subtract; null keeps the full amount.
        /// </summary>
        public static PullRequest[] BuildRequests(
            Piece.Requirement[] requirements,
            int qualityLevel,
            int multiplier,
            Func<string, int> held,
            RequestBasis basis)
        {
            if (requirements == null)
            {
                return Array.Empty<PullRequest>();
            }

            var requests = new List<PullRequest>(requirements.Length);
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement requirement = requirements[i];
                if (requirement == null)
                {
                    continue;
                }

                string prefab = PrefabName(requirement);
                if (string.IsNullOrEmpty(prefab))
                {
                    continue;
                }

                // The per-level cost is scaled by the craft count, so a cost of 5 with multiplier
                // 3 asks for 15. A zero or negative result drops the requirement.
                int amount = requirement.GetAmount(qualityLevel) * multiplier;
                if (amount <= 0)
                {
                    continue;
                }

                // With no held function, as in the full-cost basis, nothing is subtracted.
                int alreadyHeld = held != null ? held(prefab) : 0;
                int ask = PullMath.RequestAmount(amount, alreadyHeld, basis);
                // A request is only added when something is still wanted. If the inventory already
                // covers it, the requirement produces no request at all.
                if (ask > 0)
                {
                    // The prefab name doubles as the item name that storages are counted and taken
                    // by. FindRequirement later matches plan lines back to requirements through
                    // it.
                    requests.Add(new PullRequest(
                        prefab,
                        prefab,
                        ask,
                        requirement.m_upgraderResource));
                }
            }

            return requests.ToArray();
        }

        // ----- planning -----

        // Gathers sources and stocks from the live game and plans a shortfall pull for the
        // player's own inventory.
        public static PullPlanResult PlanFor(
            Piece.Requirement[] requirements,
            int qualityLevel,
            int multiplier,
            Player player,
            FeatureFlags flags,
            out IReadOnlyList<IStorageSource> sources)
        {
            return PlanFor(
                requirements,
                qualityLevel,
                multiplier,
                player != null ? player.GetInventory() : null,
                OriginOf(player),
                flags,
                AtUpgrader(player),
                out sources);
        }

        /// <summary>
        /// Plans a shortfall pull for an explicit inventory and origin.
        /// </summary>
        public static PullPlanResult PlanFor(
            Piece.Requirement[] requirements,
            int qualityLevel,
            int multiplier,
            Inventory inventory,
            Vec3 origin,
            FeatureFlags flags,
            bool allowUpgraderResources,
            out IReadOnlyList<IStorageSource> sources)
        {
            sources = Collect(origin, flags);
            return Plan(
                BuildShortfallRequests(requirements, qualityLevel, multiplier, inventory),
                sources,
                origin,
                flags,
                allowUpgraderResources);
        }

        // The core, given already-gathered sources.
        public static PullPlanResult Plan(
            IReadOnlyList<PullRequest> requests,
            IReadOnlyList<IStorageSource> sources,
            Vec3 origin,
            FeatureFlags flags,
            bool allowUpgraderResources,
            bool fillUpTo = false)
        {
            IReadOnlyList<StorageStock> stocks = BuildStocks(sources, requests, origin);
            // Missing flags act as every option switched off.
            bool leaveOne = flags != null && flags.LeaveOne;
            bool byDistance = flags != null && flags.PullByDistance;
            return PullPlan.Plan(requests, stocks, leaveOne, byDistance, allowUpgraderResources, fillUpTo);
        }

        /// <summary>
        /// Carries out a plan. False when it was infeasible or there is no destination. A line
        /// whose source has vanished since planning is logged and treated as exhausted.
        /// </summary>
        public static bool Execute(
            PullPlanResult plan,
            IReadOnlyList<IStorageSource> sources,
            Player player)
        {
            return Execute(plan, sources, player != null ? player.GetInventory() : null);
        }

        /// <summary>
        /// Execute against an explicit inventory.
        /// </summary>
        public static bool Execute(
            PullPlanResult plan,
            IReadOnlyList<IStorageSource> sources,
            Inventory destination)
        {
            // An infeasible plan is never partly carried out. Nothing moves.
            if (plan == null || !plan.Feasible)
            {
                return false;
            }

            if (destination == null)
            {
                return false;
            }

            IReadOnlyDictionary<string, IStorageSource> byId = ById(sources);
            return PullRunner.Run(
                plan.Lines,
                (line, amount) =>
                {
                    // The source may have been destroyed or emptied between planning and taking.
                    // Returning 0 lets the runner treat that line as exhausted instead of failing
                    // on a dead object.
                    if (!byId.TryGetValue(line.SourceId, out IStorageSource source) || source == null || !source.IsValid)
                    {
                        Log.LogWarning($"Pull: the source for {line.Amount}x '{line.ItemName}' is gone before it could be taken; treating it as exhausted.");
                        return 0;
                    }

                    // The take may hand over less than asked. The returned count tells the runner
                    // how much actually moved.
                    return source.Take(line.ItemName, amount, destination);
                },
                message => Log.LogWarning(message));
        }

        // ----- pulling -----

        // Pulls the full recipe cost into the player's inventory, capped to what it can hold.
        public static bool PullToPlayer(
            Piece.Requirement[] requirements,
            int qualityLevel,
            int multiplier,
            Player player,
            FeatureFlags flags,
            out bool requested)
        {
            return PullToInventoryCore(
                requirements,
                qualityLevel,
                multiplier,
                player != null ? player.GetInventory() : null,
                OriginOf(player),
                flags,
                AtUpgrader(player),
                RequestBasis.FullCost,
                true,
                out requested);
        }

        // Pulls the shortfall into an explicit inventory; refuses when it cannot all fit.
        public static bool PullToInventory(
            Piece.Requirement[] requirements,
            int qualityLevel,
            int multiplier,
            Inventory destination,
            Vec3 origin,
            FeatureFlags flags,
            bool allowUpgraderResources,
            out bool requested)
        {
            return PullToInventoryCore(
                requirements,
                qualityLevel,
                multiplier,
                destination,
                origin,
                flags,
                allowUpgraderResources,
                RequestBasis.Shortfall,
                false,
                out requested);
        }

        // Pulls the shortfall into an explicit inventory, capped to what it can hold.
        public static bool PullToInventoryFill(
            Piece.Requirement[] requirements,
            int qualityLevel,
            int multiplier,
            Inventory destination,
            Vec3 origin,
            FeatureFlags flags,
            bool allowUpgraderResources,
            out bool requested)
        {
            return PullToInventoryCore(
                requirements,
                qualityLevel,
                multiplier,
                destination,
                origin,
                flags,
                allowUpgraderResources,
                RequestBasis.Shortfall,
                true,
                out requested);
        }

        // requested tells the caller whether anything had to be pulled at all.
        private static bool PullToInventoryCore(
            Piece.Requirement[] requirements,
            int qualityLevel,
            int multiplier,
            Inventory destination,
            Vec3 origin,
            FeatureFlags flags,
            bool allowUpgraderResources,
            RequestBasis basis,
            bool fillUpTo,
            out bool requested)
        {
            requested = false;
            // Without flags there is no reach or rule set to collect with, so the pull is refused
            // before any work.
            if (destination == null || flags == null)
            {
                return false;
            }

            IReadOnlyList<IStorageSource> sources = Collect(origin, flags);
            // The full-cost basis ignores current holdings. The shortfall basis subtracts them,
            // counted by shared name from the destination itself.
            PullRequest[] requests = basis == RequestBasis.FullCost
                ? BuildFullRequests(requirements, qualityLevel, multiplier)
                : BuildShortfallRequests(requirements, qualityLevel, multiplier, destination);
            if (fillUpTo)
            {
                // In fill mode each ask is lowered to what fits before planning. The plan is then
                // also told to accept partial coverage, so a capped request does not make it
                // infeasible.
                requests = CapToDestination(requests, requirements, destination);
            }

            PullPlanResult plan = Plan(requests, sources, origin, flags, allowUpgraderResources, fillUpTo);
            // A feasible plan with no lines means nothing was short. Requested stays false, and
            // the call counts as a success without touching the destination.
            if (plan.Feasible && plan.Lines.Count == 0)
            {
                return true;
            }

            // From here on something was needed, so requested is true even when the pull is then
            // refused.
            requested = true;
            if (!plan.Feasible)
            {
                return false;
            }

            // No reserved delivery here. The plan's own lines are the whole haul checked against
            // the inventory.
            if (!DestinationAllows(destination, requirements, plan, null))
            {
                return false;
            }

            return Execute(plan, sources, destination);
        }

        // Lowers each request to the amount the destination can still take of that item.
        private static PullRequest[] CapToDestination(
            PullRequest[] requests,
            Piece.Requirement[] requirements,
            Inventory destination)
        {
            if (requests == null || requests.Length == 0)
            {
                return requests;
            }

            List<DrawerTake.InventoryStack> stacks = null;
            int emptySlots = 0;
            var capped = new PullRequest[requests.Length];
            for (int i = 0; i < requests.Length; i++)
            {
                PullRequest request = requests[i];
                // Requests are matched back to their requirement by prefab. When several
                // requirements share a prefab, the first one supplies the item data.
                ItemDrop.ItemData data = ItemDataOf(FindRequirement(requirements, request.ItemName));
                // With no item data or stack size the room cannot be measured, so the request
                // passes through uncapped. DestinationAllows later refuses any plan line for such
                // an item.
                if (data?.m_shared == null || data.m_shared.m_maxStackSize <= 0)
                {
                    capped[i] = request;
                    continue;
                }

                // Stacks and empty slots are read once, only when the first item with a known
                // stack size appears. Every request is then capped against that same snapshot, not
                // against room left by earlier requests. The collective check in DestinationAllows
                // judges the combined haul.
                if (stacks == null)
                {
                    stacks = InventoryStacks(destination);
                    emptySlots = DestinationEmptySlots(destination);
                }

                var delivery = new DestinationCapacity.Delivery(
                    data.m_shared.m_name,
                    data.m_quality,
                    data.m_worldLevel,
                    request.Amount,
                    data.m_shared.m_maxStackSize);
                int acceptable = DestinationCapacity.AcceptableAmount(
                    stacks,
                    emptySlots,
                    delivery,
                    request.Amount);
                // A request is only replaced when the cap actually lowers it. Otherwise the
                // original instance is kept.
                capped[i] = acceptable >= request.Amount
                    ? request
                    : new PullRequest(request.Prefab, request.ItemName, acceptable, request.IsUpgraderResource);
            }

            return capped;
        }

        // ----- destination capacity -----

        // The whole plan is checked as one collective haul against the destination's current
        // stacks and empty slots, so two lines can't each see room that only one of them has.
        // Any delivery that can't be matched refuses the whole plan.

        // True when the destination can fully absorb the plan's deliveries.
        public static bool DestinationAllows(
            Player player,
            Piece.Requirement[] requirements,
            PullPlanResult plan,
            DestinationCapacity.Delivery? reserved)
        {
            return DestinationAllows(
                player != null ? player.GetInventory() : null,
                requirements,
                plan,
                reserved);
        }

        // Core of DestinationAllows, against an explicit inventory.
        public static bool DestinationAllows(
            Inventory inventory,
            Piece.Requirement[] requirements,
            PullPlanResult plan,
            DestinationCapacity.Delivery? reserved)
        {
            if (plan == null)
            {
                return false;
            }

            if (inventory == null)
            {
                return false;
            }

            // The extra slot in the capacity leaves room for the optional reserved delivery.
            var deliveries = new List<DestinationCapacity.Delivery>(
                plan.Lines.Count + 1);
            // A reserved delivery is counted first, so its space is claimed before any pulled line
            // competes for the same stacks or slots.
            if (reserved.HasValue)
            {
                deliveries.Add(reserved.Value);
            }

            for (int i = 0; i < plan.Lines.Count; i++)
            {
                PullLine line = plan.Lines[i];
                if (line.Amount <= 0)
                {
                    continue;
                }

                ItemDrop.ItemData data = ItemDataOf(FindRequirement(requirements, line.ItemName));
                if (data?.m_shared == null || data.m_shared.m_maxStackSize <= 0)
                {
                    // One delivery whose stack size is unknown refuses the whole plan, because its
                    // room cannot be judged.
                    return false;
                }

                deliveries.Add(new DestinationCapacity.Delivery(
                    data.m_shared.m_name,
                    data.m_quality,
                    data.m_worldLevel,
                    line.Amount,
                    data.m_shared.m_maxStackSize));
            }

            return DestinationCapacity.CanAccept(
                InventoryStacks(inventory),
                DestinationEmptySlots(inventory),
                deliveries);
        }

        // ----- planning stocks -----

        private static Piece.Requirement FindRequirement(Piece.Requirement[] resources, string prefab)
        {
            if (resources == null || string.IsNullOrEmpty(prefab))
            {
                return null;
            }

            for (int i = 0; i < resources.Length; i++)
            {
                Piece.Requirement requirement = resources[i];
                // Ordinal comparison, matching the dictionaries keyed by prefab name elsewhere in
                // this class.
                if (requirement != null && string.Equals(PrefabName(requirement), prefab, StringComparison.Ordinal))
                {
                    return requirement;
                }
            }

            return null;
        }

        private static ItemDrop.ItemData ItemDataOf(Piece.Requirement requirement)
        {
            if (requirement == null || requirement.m_resItem == null)
            {
                return null;
            }

            return requirement.m_resItem.m_itemData;
        }

        /// <summary>
        /// The shared name an inventory buckets a requirement's item under - the key
        /// Inventory.CountItems matches. Null when the requirement names no item.
        /// </summary>
        public static string SharedNameOf(Piece.Requirement requirement)
        {
            ItemDrop.ItemData data = ItemDataOf(requirement);
            return data?.m_shared != null ? data.m_shared.m_name : null;
        }

        private static List<DrawerTake.InventoryStack> InventoryStacks(Inventory inventory)
        {
            var result = new List<DrawerTake.InventoryStack>();
            if (inventory == null || inventory.m_inventory == null)
            {
                return result;
            }

            for (int i = 0; i < inventory.m_inventory.Count; i++)
            {
                ItemDrop.ItemData item = inventory.m_inventory[i];
                // Entries without shared data are skipped here but still occupy a slot in
                // DestinationEmptySlots.
                if (item?.m_shared == null)
                {
                    continue;
                }

                result.Add(new DrawerTake.InventoryStack(
                    item.m_shared.m_name,
                    item.m_quality,
                    item.m_worldLevel,
                    item.m_stack,
                    item.m_shared.m_maxStackSize));
            }

            return result;
        }

        private static int DestinationEmptySlots(Inventory inventory)
        {
            if (inventory == null || inventory.m_inventory == null)
            {
                return 0;
            }

            // Free slots are the grid size minus occupied entries. For example, an 8 by 4 grid
            // holding 20 stacks leaves 32 - 20 = 12.
            return (inventory.m_width * inventory.m_height) - inventory.m_inventory.Count;
        }

        // ----- Unity glue -----

        public static Vec3 OriginOf(Player player)
        {
            if (player == null)
            {
                // Without a player the origin falls back to the world origin. Collection still
                // runs, though a null inventory ends the pull elsewhere.
                return new Vec3(0f, 0f, 0f);
            }

            Vector3 position = player.transform.position;
            return new Vec3(position.x, position.y, position.z);
        }

        public static bool AtUpgrader(Player player)
        {
            if (player == null)
            {
                return false;
            }

            CraftingStation station = player.GetCurrentCraftingStation();
            // Upgrader resources are only allowed while the player stands at a station marked as
            // an upgrader.
            return station != null && station.m_upgrader;
        }

        public static int CountHeldBySharedName(Inventory inventory, string sharedName)
        {
            if (inventory == null || string.IsNullOrEmpty(sharedName))
            {
                return 0;
            }

            return inventory.CountItems(sharedName, -1, false);
        }

        // Keeps only the sources that can serve this instant, with every wanted item's count
        // against its distance. A chest that cannot serve synchronously drops out of the plan.
        private static IReadOnlyList<StorageStock> BuildStocks(
            IReadOnlyList<IStorageSource> sources,
            IReadOnlyList<PullRequest> requests,
            Vec3 origin)
        {
            var stocks = new List<StorageStock>();
            if (sources == null || sources.Count == 0 || requests == null || requests.Count == 0)
            {
                return stocks;
            }

            // Requests for the same item are counted once per source, which keeps one stock row
            // per source and item.
            string[] names = DistinctNames(requests);
            if (names.Length == 0)
            {
                return stocks;
            }

            for (int i = 0; i < sources.Count; i++)
            {
                IStorageSource source = sources[i];
                // Switched-off, invalid or non-synchronous sources are left out of the stocks but
                // keep their index. That keeps ids matching the list Execute receives.
                if (source == null || !source.IsValid || !CanServeSynchronously(source))
                {
                    continue;
                }

                // The distance is kept per stock so the planner can prefer nearer storages when
                // pulling by distance is on.
                float distance = source.Position.DistanceTo(origin);
                // The id is the source's index in this exact list. Execute rebuilds the id map by
                // index, so it must receive the same list, in the same order, that was planned
                // against. Otherwise a line would be taken from a different storage.
                string id = SourceId(i);
                for (int n = 0; n < names.Length; n++)
                {
                    int count = source.Count(names[n]);
                    // Zero counts are not listed, so the planner only sees storages that actually
                    // hold the item.
                    if (count > 0)
                    {
                        stocks.Add(new StorageStock(id, names[n], count, distance));
                    }
                }
            }

            return stocks;
        }

        /// <summary>
        /// Whether a source can hand over items this instant - and therefore whether it belongs
        /// in a plan that is taken right now.
        /// </summary>
        public static bool CanServeSynchronously(IStorageSource source)
        {
            // Only vanilla chests can be unable to serve at once. Every other source type counts
            // as always ready.
            return !(source is VanillaChestSource chest) || chest.CanTakeSynchronously;
        }

        /// <summary>
        /// How many of the plan's lines must be fetched from a source that cannot hand over this
        /// instant, i.e. whose take is routed to another player's chest.
        /// </summary>
        public static int CountLinesNeedingFetch(PullPlanResult plan, IReadOnlyList<IStorageSource> sources)
        {
            if (plan == null)
            {
                return 0;
            }

            IReadOnlyDictionary<string, IStorageSource> byId = ById(sources);
            int count = 0;
            for (int i = 0; i < plan.Lines.Count; i++)
            {
                if (NeedsFetch(plan.Lines[i], byId))
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// The items of the lines <see cref="CountLinesNeedingFetch"/> counts, each named once, in
        /// plan order.
        /// </summary>
        public static IReadOnlyList<string> NamesNeedingFetch(PullPlanResult plan, IReadOnlyList<IStorageSource> sources)
        {
            var names = new List<string>();
            if (plan == null)
            {
                return names;
            }

            IReadOnlyDictionary<string, IStorageSource> byId = ById(sources);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < plan.Lines.Count; i++)
            {
                PullLine line = plan.Lines[i];
                if (NeedsFetch(line, byId) && !string.IsNullOrEmpty(line.ItemName) && seen.Add(line.ItemName))
                {
                    names.Add(line.ItemName);
                }
            }

            return names;
        }

        // A line whose source is gone is not a fetch: Execute treats it as exhausted.
        private static bool NeedsFetch(PullLine line, IReadOnlyDictionary<string, IStorageSource> byId)
        {
            return line.Amount > 0
                && byId.TryGetValue(line.SourceId, out IStorageSource source)
                && source != null
                && source.IsValid
                && !CanServeSynchronously(source);
        }

        // Distinct item names among the requests, keeping request order.
        private static string[] DistinctNames(IReadOnlyList<PullRequest> requests)
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var names = new List<string>();
            for (int i = 0; i < requests.Count; i++)
            {
                string name = requests[i].ItemName;
                // Empty names are dropped, and repeats keep their first position, so request order
                // drives row order.
                if (!string.IsNullOrEmpty(name) && seen.Add(name))
                {
                    names.Add(name);
                }
            }

            return names.ToArray();
        }

        private static string SourceId(int index)
        {
            return index.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        private static IReadOnlyDictionary<string, IStorageSource> ById(IReadOnlyList<IStorageSource> sources)
        {
            var result = new Dictionary<string, IStorageSource>(StringComparer.Ordinal);
            if (sources != null)
            {
                for (int i = 0; i < sources.Count; i++)
                {
                    // This mirrors SourceId in BuildStocks. Ids are positions, so a source skipped
                    // at planning still takes up its index and the numbering stays aligned.
                    result[SourceId(i)] = sources[i];
                }
            }

            return result;
        }

        private struct SourceCache
        {
            public IReadOnlyList<IStorageSource> Sources;
            public Vec3 Origin;
            public FeatureFlags Flags;
            public int Frame;
        }

        private struct BlockedCache
        {
            public IReadOnlyList<StorageRegistry.BlockedStorage> Blocked;
            public Vec3 Origin;
            public FeatureFlags Flags;
            public int Frame;
        }
    }
}
