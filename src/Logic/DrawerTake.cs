using System.Collections.Generic;

namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// Sizing rules for drawer takes, kept here so they can be tested without Unity types.
    /// </summary>
    public static class DrawerTake
    {
        /// <summary>
        /// A take never removes more than the player asked for, and never more than the drawer
        /// holds. Without a destination the take is refused outright (returns 0).
        /// </summary>
        public static int AmountToRemove(int requested, int available, bool hasDestination)
        {
            // Returns the smaller of the two. For example requested 30 with 20 available removes
            // 20.
            if (!hasDestination || requested <= 0 || available <= 0)
            {
                return 0;
            }

            return requested < available ? requested : available;
        }

        /// <summary>
        /// The next whole stack toward a target, from what has been delivered so far.
        /// </summary>
        /// <returns>Bounded by zero as well as the remaining amount and the stack size.</returns>
        public static int NextChunk(int target, int deliveredSoFar, int maxStackSize)
        {
            if (maxStackSize <= 0)
            {
                return 0;
            }

            // For example target 120, 50 already delivered, stack size 50 gives 50; a following
            // call with 100 delivered gives 20.
            int missing = target - deliveredSoFar;
            if (missing <= 0)
            {
                return 0;
            }

            return missing < maxStackSize ? missing : maxStackSize;
        }

        /// <summary>
        /// Whether an inventory stack holds the given item — same name, quality and world level.
        /// </summary>
        public static bool IsSameItem(InventoryStack stack, string name, int quality, int worldLevel)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Ordinal comparison. A difference in quality or world level also makes the stack a
            // different item.
            if (!string.Equals(stack.Name, name, System.StringComparison.Ordinal))
            {
                return false;
            }

            return stack.Quality == quality && stack.WorldLevel == worldLevel;
        }

        /// <summary>
        /// The room, in whole items, a destination's own stacks could take without a new slot.
        /// </summary>
        public static int MatchingFreeStackSpace(
            string name,
            int quality,
            int worldLevel,
            IEnumerable<InventoryStack> stacks)
        {
            if (stacks == null || string.IsNullOrEmpty(name))
            {
                return 0;
            }

            int space = 0;
            foreach (InventoryStack stack in stacks)
            {
                if (!IsSameItem(stack, name, quality, worldLevel))
                {
                    continue;
                }

                // A full or overfull stack adds nothing; skipping it keeps a negative value out of
                // the sum.
                if (stack.Stack >= stack.MaxStack)
                {
                    continue;
                }

                space += stack.MaxStack - stack.Stack;
            }

            return space;
        }

        /// <summary>
        /// How many of the item the stacks already hold, including full stacks.
        /// </summary>
        public static int MatchingAmount(
            string name,
            int quality,
            int worldLevel,
            IEnumerable<InventoryStack> stacks)
        {
            if (stacks == null || string.IsNullOrEmpty(name))
            {
                return 0;
            }

            int amount = 0;
            foreach (InventoryStack stack in stacks)
            {
                if (IsSameItem(stack, name, quality, worldLevel))
                {
                    amount += stack.Stack;
                }
            }

            return amount;
        }

        /// <summary>
        /// Whether a destination can take a chunk at all — room in matching stacks plus whole
        /// empty slots.
        /// </summary>
        public static bool CanDeliver(int chunk, int maxStackSize, int matchingFreeStackSpace, int emptySlots)
        {
            if (chunk <= 0 || maxStackSize <= 0 || chunk > maxStackSize)
            {
                return false;
            }

            // Long arithmetic keeps slots times maxStackSize from overflowing int. For example
            // room 10, 2 slots, stack size 50 gives a capacity of 110.
            long room = matchingFreeStackSpace > 0 ? matchingFreeStackSpace : 0;
            long slots = emptySlots > 0 ? emptySlots : 0;
            return chunk <= room + (slots * maxStackSize);
        }

        /// <summary>
        /// Snapshot of one stack, in the shape sizing and capacity both read. Free of any game
        /// type.
        /// </summary>
        public readonly struct InventoryStack
        {
            public readonly string Name;
            public readonly int Quality;
            public readonly int WorldLevel;
            public readonly int Stack;
            public readonly int MaxStack;

            public InventoryStack(string name, int quality, int worldLevel, int stack, int maxStack)
            {
                Name = name;
                Quality = quality;
                WorldLevel = worldLevel;
                Stack = stack;
                MaxStack = maxStack;
            }
        }
    }
}
