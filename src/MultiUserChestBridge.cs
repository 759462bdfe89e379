using System;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Chest;

namespace CraftFromDrawersAndChests {
  /// <summary>
  /// Moves items out of chests through MultiUserChest's ContainerHandler. The chest may be owned by
  /// another client, in which case the move happens on that client.
  /// </summary>
  public static class MultiUserChestBridge {
    /// <summary>
    /// Uses the same source name as the plugin, so these lines appear under the mod's name in the
    /// log.
    /// </summary>
    private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

    // Take as much of the requested item as the destination can hold, returning the number moved (-1 if the chest is managed by another player and the request is routed to that
    // player's client)
    //
    // destination must be the inventory the moved stack lands in (the player's main inventory for crafting, a station's fuel inventory for the fuel feature, etc).
    //
    // For the routed case this returns -1 without the item having moved yet: the owner applies it asynchronously.
    public static int RemoveFromChest(Container chest, ItemDrop.ItemData item, Inventory destination, int amount) {
      if (chest == null) return 0;
      if (item == null || item.m_shared == null) return 0;
      if (destination == null || amount <= 0) return 0;

      ZNetView view = chest.m_nview;
      // With no valid view there is no ZDO to send the request against, so nothing is attempted.
      if (view == null || !view.IsValid()) return 0;

      // Claim a chest nobody owns before asking for its contents.
      if (!view.HasOwner()) view.ClaimOwnership();

      string sharedName = item.m_shared.m_name;
      // The amount gained is measured by counting the destination before and after, by shared
      // name. Matching stacks already there cancel out. Example: 10 before and 15 after gives 5.
      int destinationBefore = CountMatching(destination, sharedName);

      // (-1,-1) passes no target slot.
      Vector2i emptyGrid = new Vector2i(-1, -1);
      // ZDOID.None when there is no local player.
      ZDOID playerId = Player.m_localPlayer != null
                           ? Player.m_localPlayer.GetZDOID()
                           : ZDOID.None;

      RequestChestRemove req = ContainerHandler.RemoveItemFromChest(
          chest, item, destination, emptyGrid, playerId, amount, null);

      int gained = CountMatching(destination, sharedName) - destinationBefore;

      // A routed request has not moved anything yet, so the count taken here cannot be used as the
      // result.
      bool routed = Logic.ChestTake.WasRouted(req == null,
                                             req != null ? req.dragAmount : 0);
      int result = Logic.ChestTake.Result(routed, gained);

      if (routed) {
        Log.LogWarning("Chest is managed by another player; routed a request for " + req.dragAmount + "x '" + PrefabName(item) + "'. The owner applies it asynchronously, so the moved count cannot be reported here yet; returning " + Logic.ChestTake.Deferred + " (deferred).");
      } else if (Logic.ChestTake.DeliveredNothing(routed, gained)) {
        // Nothing arrived: the chest may be empty or the destination full.
        Log.LogWarning("MultiUserChest delivered nothing into the destination for '" + PrefabName(item) + "' (the chest may be empty or the destination full).");
      }

      return result;
    }

    // True when the chest's contents can be taken synchronously by the
    // local player right now.
    public static bool CanRemoveSynchronously(Container chest) {
      ZNetView view = chest != null ? chest.m_nview : null;
      if (view == null || !view.IsValid()) return false;

      bool hasOwner = view.HasOwner();
      bool isOwner = view.IsOwner();
      return Logic.ChestTake.CanServeSynchronously(hasOwner, isOwner);
    }

    private static int CountMatching(Inventory inventory, string sharedName) {
      // A null inventory or an empty name counts as 0.
      if (inventory == null || string.IsNullOrEmpty(sharedName)) return 0;

      System.Collections.Generic.List<ItemDrop.ItemData> all =
          inventory.GetAllItems();
      if (all == null) return 0;

      int total = 0;
      for (int i = 0; i < all.Count; i++) {
        ItemDrop.ItemData data = all[i];
        if (data == null || data.m_shared == null) continue;
        // An ordinal comparison, so names must match exactly, including case.
        if (!string.Equals(data.m_shared.m_name, sharedName,
                           StringComparison.Ordinal)) {
          continue;
        }
        total += data.m_stack;
      }

      return total;
    }

    // Log name for an item: the prefab name, with the shared name as the
    // fallback when it is missing.
    private static string PrefabName(ItemDrop.ItemData item) {
      if (item == null) return "<null>";

      if (item.m_dropPrefab != null) return item.m_dropPrefab.name;
      if (item.m_shared == null) return "<unknown>";

      return item.m_shared.m_name;
    }
  }
}
