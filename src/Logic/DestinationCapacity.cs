using System;
using System.Collections.Generic;

namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// Whether an inventory can still take a set of deliveries, and by how much. Kept free of
    /// game types: the decision uses name, quality, world level, stack count and cap, so the
    /// rule is tested without Unity.
    /// </summary>
    public static class DestinationCapacity
    {
        /// <param name="stacks">The inventory's current stacks.</param>
        /// <param name="emptySlots">Whole free slots the inventory reports.</param>
        /// <param name="deliveries">What the caller intends to add, chunk by chunk.</param>
        public static bool CanAccept(
            IReadOnlyList<DrawerTake.InventoryStack> stacks,
            int emptySlots,
            IReadOnlyList<Delivery> deliveries)
        {
            if (deliveries == null || deliveries.Count == 0)
            {
                return true;
            }

            // Works on a copy so the simulated placements never change the caller's list.
            var model = new List<DrawerTake.InventoryStack>();
            if (stacks != null)
            {
                for (int i = 0; i < stacks.Count; i++)
                {
                    model.Add(stacks[i]);
                }
            }

            int slots = emptySlots > 0 ? emptySlots : 0;

            for (int d = 0; d < deliveries.Count; d++)
            {
                Delivery delivery = deliveries[d];
                // Zero or negative amounts are skipped rather than refused.
                if (delivery.Amount <= 0)
                {
                    continue;
                }

                // A cap of 0 or less could never be placed, so the whole set is refused.
                if (delivery.MaxStack <= 0)
                {
                    return false;
                }

                int delivered = 0;
                int chunk;
                // Deliveries are placed chunk by chunk in order, so an earlier one can use up room
                // a later one needed; the result depends on the order of the list.
                while ((chunk = DrawerTake.NextChunk(delivery.Amount, delivered, delivery.MaxStack)) > 0)
                {
                    int free = DrawerTake.MatchingFreeStackSpace(delivery.Name, delivery.Quality, delivery.WorldLevel, model);
                    if (!DrawerTake.CanDeliver(chunk, delivery.MaxStack, free, slots))
                    {
                        return false;
                    }

                    PlaceChunk(model, ref slots, delivery, chunk);
                    delivered += chunk;
                }
            }

            return true;
        }

        /// <summary>
        /// Most of a single delivery, up to <paramref name="limit"/>, the inventory can still
        /// take — <c>CanAccept</c> is monotone in the amount, so a binary search finds it.
        /// </summary>
        public static int AcceptableAmount(
            IReadOnlyList<DrawerTake.InventoryStack> stacks,
            int emptySlots,
            Delivery delivery,
            int limit)
        {
            if (limit <= 0 || delivery.MaxStack <= 0)
            {
                return 0;
            }

            var candidate = new List<Delivery>(1);
            int lo = 0;
            int hi = limit;

            while (lo < hi)
            {
                // Rounds mid up so that lo = mid always makes progress; rounding down would loop
                // forever once hi equals lo + 1.
                int mid = lo + ((hi - lo + 1) / 2);
                candidate.Clear();
                candidate.Add(new Delivery(delivery.Name, delivery.Quality, delivery.WorldLevel, mid, delivery.MaxStack));

                if (CanAccept(stacks, emptySlots, candidate))
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }

            // lo starts at 0, so the result is 0 when even a single item does not fit.
            return lo;
        }

        /// <summary>
        /// The most bonus a craft can add: the per-roll bonus times 1 + 2 + … + the multiplier,
        /// saturating at <see cref="int.MaxValue"/>.
        /// </summary>
        public static int MaxCraftBonus(int perRollBonus, int craftMultiplier)
        {
            if (perRollBonus <= 0 || craftMultiplier <= 0)
            {
                return 0;
            }

            // Multiplied as long so the product cannot overflow before the clamp. For example
            // bonus 2 with multiplier 3 gives 2 × 6 = 12.
            long total = (long)perRollBonus * craftMultiplier * (craftMultiplier + 1) / 2L;
            return total <= int.MaxValue ? (int)total : int.MaxValue;
        }

        /// <summary>
        /// Whether an item is an upgrade of one already held rather than a new item.
        /// </summary>
        public static bool IsUpgrade(int qualityLevel)
        {
            // Quality 1 is a new item; any higher level is an upgrade.
            return qualityLevel > 1;
        }

        /// <summary>
        /// How many of a crafted item's copies a reservation must make room for: none for an
        /// upgrade, else the base amount plus the largest possible bonus.
        /// </summary>
        public static int ReservedOutputAmount(int baseAmount, int perRollBonus, int craftMultiplier, bool isUpgrade)
        {
            if (isUpgrade || baseAmount <= 0)
            {
                return 0;
            }

            // A checked context makes the addition throw on overflow, and the catch then saturates
            // the result to int.MaxValue.
            checked
            {
                try
                {
                    return baseAmount + MaxCraftBonus(perRollBonus, craftMultiplier);
                }
                catch (OverflowException)
                {
                    return int.MaxValue;
                }
            }
        }

        /// <summary>
        /// Places a chunk into the model: matching stacks fill first, then a new slot takes the
        /// rest, so later deliveries see the space earlier ones left. Mutates
        /// <paramref name="model"/>, which is the caller's own copy.
        /// </summary>
        private static void PlaceChunk(
            List<DrawerTake.InventoryStack> model,
            ref int slots,
            Delivery delivery,
            int chunk)
        {
            int remaining = chunk;

            // Stacks are filled in list order, including stacks added for earlier chunks.
            for (int i = 0; i < model.Count && remaining > 0; i++)
            {
                DrawerTake.InventoryStack stack = model[i];
                if (!Matches(stack, delivery))
                {
                    continue;
                }

                int free = stack.MaxStack - stack.Stack;
                if (free <= 0)
                {
                    continue;
                }
                int addition = free < remaining ? free : remaining;
                model[i] = new DrawerTake.InventoryStack(
                    stack.Name,
                    stack.Quality,
                    stack.WorldLevel,
                    stack.Stack + addition,
                    stack.MaxStack);
                remaining -= addition;
            }

            if (remaining > 0)
            {
                // The fresh stack holds at most one chunk, which is never more than MaxStack, so
                // it takes exactly one slot; CanDeliver has already confirmed that a slot exists.
                slots--;
                model.Add(new DrawerTake.InventoryStack(
                    delivery.Name,
                    delivery.Quality,
                    delivery.WorldLevel,
                    remaining,
                    delivery.MaxStack));
            }
        }

        private static bool Matches(DrawerTake.InventoryStack stack, Delivery delivery)
        {
            return DrawerTake.IsSameItem(stack, delivery.Name, delivery.Quality, delivery.WorldLevel);
        }

        /// <summary>What is about to be added: a kind of item, a quantity, and the stack cap.</summary>
        public readonly struct Delivery
        {
            public readonly string Name;
            public readonly int Quality;
            public readonly int WorldLevel;
            public readonly int Amount;
            public readonly int MaxStack;

            public Delivery(string name, int quality, int worldLevel, int amount, int maxStack)
            {
                Name = name;
                Quality = quality;
                WorldLevel = worldLevel;
                Amount = amount;
                MaxStack = maxStack;
            }
        }
    }
}
