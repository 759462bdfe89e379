using System.Collections.Generic;
using HarmonyLib;

namespace CraftFromDrawersAndChests.Chest;

/// <summary>
/// A take from another peer's chest, on its way: the owner answers it with the items.
/// </summary>
public class RequestChestRemove
{
    public readonly int dragAmount;

    public RequestChestRemove(int dragAmount)
    {
        this.dragAmount = dragAmount;
    }
}

/// <summary>
/// Takes items out of a chest. Where this peer owns the chest (or nobody does) the items move at
/// once; otherwise the request goes to the owner over the chest's ZNetView, the owner's copy of
/// this layer removes the items and sends them back, and this peer's copy adds them to the
/// destination recorded for the request.
/// </summary>
[HarmonyPatch]
public static class ContainerHandler
{
    private const string RemoveRequestRpc = "CFDAC_RequestRemove";
    private const string RemoveResponseRpc = "CFDAC_RemoveResponse";
    private const string ReturnItemsRpc = "CFDAC_ReturnItems";

    private static readonly Dictionary<long, PendingRemove> Pending = new Dictionary<long, PendingRemove>();
    private static long nextRequestId;

    public static RequestChestRemove RemoveItemFromChest(Container chest, ItemDrop.ItemData item, Inventory destination,
        Vector2i gridPos, ZDOID sender, int amount, object state)
    {
        ZNetView view = chest.m_nview;
        if (Logic.ChestTake.CanServeSynchronously(view.HasOwner(), view.IsOwner()))
        {
            Inventory inventory = chest.GetInventory();
            if (!inventory.ContainsItem(item))
            {
                return null;
            }

            int moved = System.Math.Min(System.Math.Min(amount, item.m_stack), Room(destination, item));
            if (moved > 0)
            {
                ItemDrop.ItemData carried = item.Clone();
                carried.m_stack = moved;
                destination.AddItem(carried);
                inventory.RemoveItem(item, moved);
            }

            return null;
        }

        long id = ++nextRequestId;
        Pending[id] = new PendingRemove(chest, destination, item.Clone());
        view.InvokeRPC(RemoveRequestRpc, id, item.m_dropPrefab.name, item.m_quality, amount);
        return new RequestChestRemove(amount);
    }

    // How much of the item the inventory can still take, in matching stacks and empty slots.
    private static int Room(Inventory inventory, ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize;
        int room = (inventory.m_width * inventory.m_height - inventory.m_inventory.Count) * max;
        foreach (ItemDrop.ItemData stack in inventory.m_inventory)
        {
            if (stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality
                && stack.m_worldLevel == item.m_worldLevel)
            {
                room += System.Math.Max(0, max - stack.m_stack);
            }
        }

        return room;
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    [HarmonyPostfix]
    private static void RegisterHandlers(Container __instance)
    {
        ZNetView view = __instance.m_nview;
        if (view == null || !view.IsValid())
        {
            return;
        }

        view.Register<long, string, int, int>(RemoveRequestRpc,
            (sender, id, prefab, quality, amount) => OnRemoveRequest(__instance, sender, id, prefab, quality, amount));
        view.Register<long, int>(RemoveResponseRpc, (sender, id, amount) => OnRemoveResponse(id, amount));
        view.Register<string, int, int>(ReturnItemsRpc,
            (sender, prefab, quality, amount) => OnReturnItems(__instance, prefab, quality, amount));
    }

    // Runs on the owner: removes up to the amount asked from the chest and answers with what left it.
    private static void OnRemoveRequest(Container chest, long sender, long id, string prefab, int quality, int amount)
    {
        Inventory inventory = chest.GetInventory();
        int removed = 0;
        foreach (ItemDrop.ItemData stack in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
        {
            if (removed >= amount)
            {
                break;
            }

            if (stack.m_dropPrefab != null && stack.m_dropPrefab.name == prefab && stack.m_quality == quality)
            {
                int taken = System.Math.Min(amount - removed, stack.m_stack);
                inventory.RemoveItem(stack, taken);
                removed += taken;
            }
        }

        Log.LogInfo($"Removed {removed}x '{prefab}' from chest '{chest.name}' for peer {sender}.");
        chest.m_nview.InvokeRPC(sender, RemoveResponseRpc, id, removed);
    }

    // Runs on the requester: the items land in the destination recorded for the request; what no
    // longer fits goes back to the chest.
    private static void OnRemoveResponse(long id, int amount)
    {
        if (!Pending.TryGetValue(id, out PendingRemove pending))
        {
            return;
        }

        Pending.Remove(id);
        int fits = System.Math.Min(amount, Room(pending.Destination, pending.Item));
        if (fits > 0)
        {
            ItemDrop.ItemData carried = pending.Item.Clone();
            carried.m_stack = fits;
            pending.Destination.AddItem(carried);
        }

        if (amount > fits && pending.Chest != null)
        {
            pending.Chest.m_nview.InvokeRPC(ReturnItemsRpc, pending.Item.m_dropPrefab.name, pending.Item.m_quality, amount - fits);
        }
    }

    // Runs on the owner: puts back what the requester had no room for.
    private static void OnReturnItems(Container chest, string prefab, int quality, int amount)
    {
        UnityEngine.GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData item = itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = itemPrefab;
        item.m_quality = quality;
        item.m_stack = amount;
        chest.GetInventory().AddItem(item);
    }

    private sealed class PendingRemove
    {
        public readonly Container Chest;
        public readonly Inventory Destination;
        public readonly ItemDrop.ItemData Item;

        public PendingRemove(Container chest, Inventory destination, ItemDrop.ItemData item)
        {
            Chest = chest;
            Destination = destination;
            Item = item;
        }
    }
}
