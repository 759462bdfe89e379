/*
 * Exposes one drawer as an IStorageSource. Every read goes to the drawer's live ZDO instead of the
 * values cached in the DrawerHandle. A per-object ZDO bool acts as the "no pull" switch. Take
 * removes items in chunks. Before each chunk it checks that the destination has room. It then
 * claims ownership, sends the ForceRemove RPC and adds a freshly built stack to the destination. A
 * stack the destination refuses is sent back with the AddItem_Request RPC, and the loop stops
 * there.
 */
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using UnityEngine;

namespace CraftFromDrawersAndChests.Storage
{
    public sealed class DrawerSource : IStorageSource
    {
        /// <summary>
        /// VanillaChestSource uses the same key string, so one switch flag serves both chests and
        /// drawers.
        /// </summary>
        private static readonly int NoPullHash = "CFDAC_NoPull".GetStableHashCode();

        private readonly DrawerHandle _handle;
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        public DrawerSource(DrawerHandle handle)
        {
            _handle = handle;
        }

        public StorageKind Kind => StorageKind.Drawer;

        public Vec3 Position
        {
            get
            {
                // Dereferences View without a null check. StorageRegistry.CollectDrawers reads
                // Position only after IsValid.
                Vector3 p = _handle.View.transform.position;
                return new Vec3(p.x, p.y, p.z);
            }
        }

        public string ObjectName => _handle.View == null ? null : _handle.View.gameObject.name;

        /// <summary>
        /// False when the view or ZDO is missing, so an unsynced drawer never counts as switched
        /// off.
        /// </summary>
        public bool ToggledOff
        {
            get
            {
                ZDO zdo = _handle.View == null ? null : _handle.View.GetZDO();
                return zdo != null && zdo.GetBool(NoPullHash, false);
            }
        }

        public bool IsValid => _handle.View != null && _handle.View.IsValid();

        /// <summary>
        /// DrawerStock.CountFor decides how much of itemName the drawer's stored prefab and amount
        /// stand for. An empty name or an invalid view gives 0.
        /// </summary>
        public int Count(string itemName)
        {
            if (string.IsNullOrEmpty(itemName) || !IsValid)
            {
                return 0;
            }

            ZDO zdo = _handle.View.GetZDO();
            if (zdo == null)
            {
                return 0;
            }

            return DrawerStock.CountFor(
                zdo.GetString(DrawerApi.PrefabKey, string.Empty),
                zdo.GetInt(DrawerApi.AmountKey, 0),
                itemName);
        }

        // Reads the synced drawer state without pulling anything out of the drawer.
        public bool TryReadRaw(out string prefab, out int amount, out bool toggledOff)
        {
            // Defaults are set first, so a false return always leaves null, 0 and false.
            prefab = null;
            amount = 0;
            toggledOff = false;

            if (!IsValid)
            {
                return false;
            }

            ZDO zdo = _handle.View.GetZDO();
            if (zdo == null)
            {
                return false;
            }

            prefab = zdo.GetString(DrawerApi.PrefabKey, string.Empty);
            amount = zdo.GetInt(DrawerApi.AmountKey, 0);
            toggledOff = zdo.GetBool(NoPullHash, false);
            return true;
        }

        // Claim ownership, then issue one ForceRemove per chunk. Stop at the first chunk
        // that cannot be delivered; the result counts only delivered items.
        public int Take(string itemName, int amount, Inventory destination)
        {
            // The request is derived from the amount asked, the drawer's live count and whether a
            // destination was given. Zero or less ends the call before any RPC is sent.
            int request = DrawerTake.AmountToRemove(amount, Count(itemName), destination != null);
            if (request <= 0)
            {
                return 0;
            }

            // itemName is treated as an ObjectDB prefab name. The template must have a positive
            // max stack size, because chunk sizes are derived from it.
            GameObject prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(itemName);
            ItemDrop itemDrop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData template = itemDrop == null ? null : itemDrop.m_itemData;
            if (template == null || template.m_shared == null || template.m_shared.m_maxStackSize <= 0)
            {
                Log.LogWarning($"Drawer '{ObjectName}' reports prefab '{itemName}' that has no usable ItemDrop; taking nothing.");
                return 0;
            }

            int maxStack = template.m_shared.m_maxStackSize;
            // The shared item name, not the prefab name, is the key used to match existing stacks
            // in the destination.
            string itemKey = template.m_shared.m_name;
            int quality = CurrentQuality();
            // Truncated to a byte, the same width as ItemData.m_worldLevel, so matching and the
            // built stack use the same value.
            int worldLevel = (byte)Game.m_worldLevel;
            int moved = 0;
            int chunk;
            while ((chunk = DrawerTake.NextChunk(request, moved, maxStack)) > 0)
            {
                // Recomputed on every pass, because the chunk just added may have filled matching
                // stacks or empty slots.
                int stackSpace = DrawerTake.MatchingFreeStackSpace(
                    itemKey,
                    quality,
                    worldLevel,
                    DestinationStacks(destination));
                int emptySlots = DestinationEmptySlots(destination);
                if (!DrawerTake.CanDeliver(chunk, maxStack, stackSpace, emptySlots))
                {
                    Log.LogWarning(
                        $"No room in the destination inventory for the next {chunk}x '{itemName}'; " +
                        $"delivered {moved} of {request}.");
                    break;
                }

                // Ownership is claimed before every ForceRemove. Items leave the drawer before the
                // destination accepts them, which is why a refusal needs the refund below.
                _handle.View.ClaimOwnership();
                _handle.View.InvokeRPC(DrawerApi.ForceRemoveRpcName, chunk);

                // Build the delivered stack from the item's ObjectDB template, with the
                // drawer's quality and the current world level.
                ItemDrop.ItemData carried = template.Clone();
                carried.m_dropPrefab = prefab;
                carried.m_stack = chunk;
                carried.m_quality = quality;
                carried.m_worldLevel = (byte)worldLevel;

                // A refused chunk is refunded and not counted in moved, so the return value
                // reflects only items that reached the destination.
                if (!destination.AddItem(carried))
                {
                    Log.LogError(
                        $"A drawer gave up {chunk}x '{itemName}' but the destination refused them; " +
                        "refunding them to the drawer.");
                    Refund(itemName, chunk, quality);
                    break;
                }

                moved += chunk;
            }

            return moved;
        }

        /// <summary>
        /// The stored quality with a floor of 1; for example, a stored 0 or -2 yields 1, and a
        /// missing ZDO also yields 1.
        /// </summary>
        private int CurrentQuality()
        {
            ZDO zdo = _handle.View == null ? null : _handle.View.GetZDO();
            int quality = zdo == null
                ? 1
                : zdo.GetInt(DrawerApi.QualityKey, 1);

            return quality >= 1
                ? quality
                : 1;
        }

        /// <summary>
        /// Snapshots each destination item as an InventoryStack with name, quality, world level,
        /// stack size and max stack. Entries with null shared data are skipped.
        /// </summary>
        private static System.Collections.Generic.List<DrawerTake.InventoryStack> DestinationStacks(Inventory destination)
        {
            System.Collections.Generic.List<DrawerTake.InventoryStack> stacks =
                new System.Collections.Generic.List<DrawerTake.InventoryStack>();
            if (destination == null || destination.m_inventory == null)
            {
                return stacks;
            }

            for (int i = 0; i < destination.m_inventory.Count; i++)
            {
                ItemDrop.ItemData item = destination.m_inventory[i];
                if (item == null || item.m_shared == null)
                {
                    continue;
                }

                stacks.Add(new DrawerTake.InventoryStack(
                    item.m_shared.m_name,
                    item.m_quality,
                    item.m_worldLevel,
                    item.m_stack,
                    item.m_shared.m_maxStackSize));
            }

            return stacks;
        }

        private static int DestinationEmptySlots(Inventory destination)
        {
            if (destination == null || destination.m_inventory == null)
            {
                return 0;
            }

            // Grid size minus occupied entries; for example, an 8 by 4 inventory holding 30 items
            // leaves 2 empty slots.
            return destination.m_width * destination.m_height - destination.m_inventory.Count;
        }

        // Give a refused chunk back to the drawer; claim ownership again before refunding.
        private void Refund(string prefabName, int amount, int quality)
        {
            // Sends AddItem_Request with the prefab name, amount and quality. The outcome is not
            // checked here.
            _handle.View.ClaimOwnership();
            _handle.View.InvokeRPC(
                DrawerApi.AddItemRequestRpcName,
                prefabName,
                amount,
                quality);
        }
    }
}
