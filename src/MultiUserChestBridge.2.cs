using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using MultiUserChest;
using UnityEngine;

namespace CraftFromDrawersAndChests
{
    /// <summary>
    /// The place that takes items out of a chest through MultiUserChest.
    /// </summary>
    public static class MultiUserChestBridge
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        /// <summary>
        /// Takes up to amount copies of item from chest into destination. A chest without an owner is claimed first.
        /// The outcome is decided by ChestTake from whether the request was routed to another owner and from how much
        /// actually arrived in the destination.
        /// </summary>
        public static int RemoveFromChest(Container chest, ItemDrop.ItemData item, Inventory destination, int amount)
        {
            // Zero or negative amounts and missing arguments return 0 without touching the chest
            // or the network.
            if (chest == null || item == null || item.m_shared == null || destination == null || amount <= 0)
                return 0;

            ZNetView nview = chest.m_nview;
            if (nview == null || !nview.IsValid())
                return 0;

            // Claiming an ownerless chest lets the removal below run locally instead of being
            // routed.
            if (!nview.HasOwner())
                nview.ClaimOwnership();

            string sharedName = item.m_shared.m_name;
            // Moved items are measured from the change in matching stacks in the destination, not
            // from the request's return.
            int destinationBefore = CountMatching(destination, sharedName);

            // (-1,-1) passes no target slot, so placement in the destination is left to the called
            // code.
            Vector2i postLocalGridPos = new Vector2i(-1, -1);
            // ZDOID.None is sent when there is no local player.
            ZDOID sender = Player.m_localPlayer != null ? Player.m_localPlayer.GetZDOID() : ZDOID.None;
            MultiUserChest.RequestChestRemove request =
                ContainerHandler.RemoveItemFromChest(chest, item, destination, postLocalGridPos, sender, amount, null);

            int delta = CountMatching(destination, sharedName) - destinationBefore;

            // A routed request is applied by the owner later, so the delta read just above does
            // not count it.
            bool routed = ChestTake.WasRouted(request == null, request != null ? request.dragAmount : 0);
            if (routed)
            {
                Log.LogWarning($"Chest is managed by another player; routed a request for {request.dragAmount}x '{PrefabName(item)}'. " +
                    "The owner applies it asynchronously, so the moved count cannot be reported here yet; returning -1 (deferred).");
            }
            else if (ChestTake.DeliveredNothing(routed, delta))
            {
                Log.LogWarning($"MultiUserChest delivered nothing into the destination for '{PrefabName(item)}' " +
                    "(the chest may be empty or the destination full).");
            }

            // Routed requests give -1 (deferred); otherwise the result comes from the measured
            // delta.
            return ChestTake.Result(routed, delta);
        }

        /// <summary>
        /// Whether a take from this chest can be served right away, judged from the ownership of its ZDO.
        /// </summary>
        /// <returns>False when the container or its view is invalid.</returns>
        public static bool CanRemoveSynchronously(Container chest)
        {
            ZNetView nview = chest != null ? chest.m_nview : null;
            if (nview == null || !nview.IsValid())
                return false;
            // Both HasOwner and IsOwner are passed because a chest with no owner is judged
            // separately from one owned by someone else.
            return ChestTake.CanServeSynchronously(nview.HasOwner(), nview.IsOwner());
        }

        private static int CountMatching(Inventory inventory, string sharedName)
        {
            if (inventory == null || string.IsNullOrEmpty(sharedName))
                return 0;

            System.Collections.Generic.List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null)
                return 0;

            int total = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData current = items[i];
                // Items match on shared name with ordinal comparison, so the count covers every
                // stack of that item.
                if (current != null && current.m_shared != null && string.Equals(current.m_shared.m_name, sharedName, System.StringComparison.Ordinal))
                    total += current.m_stack;
            }
            return total;
        }

        private static string PrefabName(ItemDrop.ItemData item)
        {
            if (item == null)
                return "<null>";
            if (item.m_dropPrefab != null)
                return item.m_dropPrefab.name;
            return item.m_shared != null ? item.m_shared.m_name : "<unknown>";
        }
    }
}
