/*
 * Exposes one Item Drawer as a storage source. It reports the drawer's position, name, per-item
 * count and the CFDAC_NoPull switch from the drawer's ZDO, and moves items out into an inventory.
 * Take caps the request through DrawerTake and looks up the item's ItemDrop template in ObjectDB.
 * Then, for each chunk, it checks the destination's room, removes the chunk with the ForceRemove
 * RPC and adds a cloned stack to the destination. A chunk the destination refuses is sent back
 * with the AddItem_Request RPC, and each RPC is preceded by claiming ownership of the drawer's
 * view.
 */
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using Logic = CraftFromDrawersAndChests.Logic;
using UnityEngine;

namespace CraftFromDrawersAndChests.Storage
{
    // The ZDO keys and both RPC names the take relies on live on DrawerApi.

    public sealed class DrawerSource : IStorageSource
    {
        /// <summary>
        /// Only the handle's View is used here; counts and takes re-read the live ZDO.
        /// </summary>
        private readonly DrawerHandle _handle;

        public DrawerSource(DrawerHandle handle)
        {
            _handle = handle;
        }

        public StorageKind Kind
        {
            get { return StorageKind.Drawer; }
        }

        public Vec3 Position
        {
            get
            {
                // Reads the transform without a null check, so this requires a valid view.
                Vector3 v = _handle.View.transform.position;
                return new Vec3(v.x, v.y, v.z);
            }
        }

        public string ObjectName
        {
            get
            {
                GameObject go = _handle.View != null ? _handle.View.gameObject : null;
                return go != null ? go.name : null;
            }
        }

        public bool ToggledOff
        {
            get
            {
                // CFDAC_NoPull lives on the drawer's own ZDO.
                ZDO zdo = _handle.View != null ? _handle.View.GetZDO() : null;

                // A missing ZDO or an unset key both mean the drawer is not switched off.
                return zdo != null && zdo.GetBool(NoPullHash, false);
            }
        }

        public bool IsValid
        {
            // Both the Unity object and its network registration must be live; Count, TryReadRaw
            // and Take check this first.
            get { return _handle.View != null && _handle.View.IsValid(); }
        }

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

            // Only the drawer's one prefab name and amount go to DrawerStock.CountFor, which
            // decides how much of that matches itemName.
            return
                DrawerStock.CountFor(zdo.GetString(DrawerApi.PrefabKey, string.Empty), zdo.GetInt(DrawerApi.AmountKey, 0), itemName);
        }

        // Reads the drawer's own ZDO.
        public bool TryReadRaw(out string prefab, out int amount, out bool toggledOff)
        {
            // Outputs are reset first, so a false return leaves null, 0 and false.
            prefab = null;
            amount = 0;
            toggledOff = false;

            if (!IsValid)
                return false;

            ZDO zdo = _handle.View.GetZDO();
            if (zdo == null)
                return false;

            prefab = zdo.GetString(DrawerApi.PrefabKey, string.Empty);
            amount = zdo.GetInt(DrawerApi.AmountKey, 0);
            toggledOff = zdo.GetBool(NoPullHash, false);
            return true;
        }

        public int Take(string itemName, int amount, Inventory destination)
        {
            // DrawerTake.AmountToRemove combines the asked amount, the live count and whether a
            // destination exists. A result of 0 or less ends the take before any lookup.
            int request = DrawerTake.AmountToRemove(amount, Count(itemName), destination != null);
            if (request <= 0)
            {
                return 0;
            }

            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(itemName) : null;
            var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var template = itemDrop != null ? itemDrop.m_itemData : null;
            // Without an ItemDrop, shared data and a positive max stack there is no template to
            // clone, so the take stops before anything is removed from the drawer.
            if (template == null || template.m_shared == null || template.m_shared.m_maxStackSize <= 0)
            {
                Log.LogWarning($"Drawer '{ObjectName}' reports prefab '{itemName}' that has no usable ItemDrop; taking nothing.");
                return 0;
            }

            int itemMaxStack = template.m_shared.m_maxStackSize;
            string itemDisplayName = template.m_shared.m_name;

            int quality = CurrentQuality();
            // The byte cast keeps only the low byte, the same width as the ItemData field it is
            // later stored in.
            int worldLevel = (byte)Game.m_worldLevel;

            // One RPC per chunk, each bounded by what the destination can
            // actually deliver at that point.
            int moved = 0;
            int chunk;
            // NextChunk gets the request, the amount moved so far and the item's max stack. The
            // loop ends when it returns 0 or less.
            while ((chunk = DrawerTake.NextChunk(request, moved, itemMaxStack)) > 0)
            {
                // Recomputed on every pass because the previous chunk changed the destination's
                // stacks and free slots.
                int freeMatchingSpace =
                    DrawerTake.MatchingFreeStackSpace(itemDisplayName, quality, worldLevel, DestinationStacks(destination));
                int emptySlots = DestinationEmptySlots(destination);

                if (!DrawerTake.CanDeliver(chunk, itemMaxStack, freeMatchingSpace, emptySlots))
                {
                    Log.LogWarning(
                        $"No room in the destination inventory for the next {chunk}x '{itemName}'; "
                            + $"delivered {moved} of {request}."
                    );
                    break;
                }

                // Removal happens before the add. If the add then fails, Refund sends the chunk
                // back.
                _handle.View.ClaimOwnership();
                _handle.View.InvokeRPC(DrawerApi.ForceRemoveRpcName, new object[] { chunk });

                // A fresh clone per chunk keeps added stacks from sharing one ItemData. Each clone
                // gets the drawer's quality and the world level read above.
                ItemDrop.ItemData stack = template.Clone();
                stack.m_dropPrefab = prefab;
                stack.m_stack = chunk;
                stack.m_quality = quality;
                stack.m_worldLevel = (byte)worldLevel;

                if (!destination.AddItem(stack))
                {
                    Log.LogError(
                        $"A drawer gave up {chunk}x '{itemName}' but the destination refused them; "
                            + $"refunding them to the drawer."
                    );
                    // The refused chunk is not counted in moved, and the loop stops so no further
                    // chunk leaves the drawer.
                    Refund(itemName, chunk, quality);
                    break;
                }

                moved += chunk;
            }

            // Counts only what reached the destination. This can be below the request when room
            // runs out or a chunk is refused.
            return moved;
        }

        // The quality the drawer publishes, never below 1.
        private int CurrentQuality()
        {
            ZDO zdo = _handle.View != null ? _handle.View.GetZDO() : null;
            int quality = zdo != null ? zdo.GetInt(DrawerApi.QualityKey, 1) : 1;
            // Example: a stored quality of 0 or -1 becomes 1, and a missing key or ZDO also gives
            // 1.
            return quality >= 1 ? quality : 1;
        }

        private static System.Collections.Generic.List<Logic.DrawerTake.InventoryStack> DestinationStacks(Inventory destination)
        {
            // Copies the destination's stacks into the plain form DrawerTake works with. Null
            // entries and entries without shared data are skipped, and a null destination gives an
            // empty list.
            var stacks = new System.Collections.Generic.List<Logic.DrawerTake.InventoryStack>();
            if (destination == null || destination.m_inventory == null)
                return stacks;

            for (int i = 0; i < destination.m_inventory.Count; i++)
            {
                ItemDrop.ItemData item = destination.m_inventory[i];
                if (item != null && item.m_shared != null)
                {
                    stacks.Add(
                        new Logic.DrawerTake.InventoryStack(
                            item.m_shared.m_name,
                            item.m_quality,
                            item.m_worldLevel,
                            item.m_stack,
                            item.m_shared.m_maxStackSize
                        )
                    );
                }
            }

            return stacks;
        }

        private static int DestinationEmptySlots(Inventory destination)
        {
            if (destination == null || destination.m_inventory == null)
                return 0;

            // Grid size minus occupied entries, counting each inventory entry as one cell. For
            // example, an 8 by 4 grid holding 10 items gives 22 empty slots.
            return (destination.m_width * destination.m_height) - destination.m_inventory.Count;
        }

        private void Refund(string prefabName, int amount, int quality)
        {
            _handle.View.ClaimOwnership();
            // Sends the prefab name, amount and quality in that order.
            _handle.View.InvokeRPC(DrawerApi.AddItemRequestRpcName, new object[] { prefabName, amount, quality });
        }

        private static readonly int NoPullHash = StringExtensionMethods.GetStableHashCode("CFDAC_NoPull");
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");
    }
}
