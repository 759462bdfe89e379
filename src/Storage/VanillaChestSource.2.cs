/*
 * Exposes one vanilla Container as a storage source. It counts items by drop prefab name, takes
 * them out through MultiUserChestBridge, and reports the facts Eligibility needs: ship or wagon
 * parent, player access, inventory presence and guard stone permission. Take keeps finding the
 * largest matching stack and handing it to the bridge with the amount still wanted. It stops when
 * the amount is met, nothing matches or the bridge moves nothing. The pull switch is read from the
 * ZDO of the view chosen by ViewOf, which prefers the container's root object override.
 */
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using Logic = CraftFromDrawersAndChests.Logic;
using UnityEngine;

namespace CraftFromDrawersAndChests.Storage
{
    public sealed class VanillaChestSource : IStorageSource
    {
        /// <summary>
        /// Most members check this for null, but Position requires a live container.
        /// </summary>
        private readonly Container _container;

        public VanillaChestSource(Container container)
        {
            _container = container;
        }

        public StorageKind Kind
        {
            get { return StorageKind.Chest; }
        }

        public Vec3 Position
        {
            get
            {
                Vector3 p = _container.transform.position;
                return new Vec3(p.x, p.y, p.z);
            }
        }

        public string ObjectName
        {
            get
            {
                GameObject go = _container != null ? _container.gameObject : null;
                return go != null ? go.name : null;
            }
        }

        public bool ToggledOff
        {
            get
            {
                // CFDAC_NoPull lives on the container's ZDO (the root object's,
                // for a container with a root object override).
                ZDO zdo = Zdo;

                return zdo != null && zdo.GetBool(NoPullHash, false);
            }
        }

        public bool IsValid
        {
            // A destroyed Unity object compares equal to null, so this also catches containers
            // destroyed after they were tracked.
            get { return _container != null && _container.gameObject != null; }
        }

        public bool CanTakeSynchronously
        {
            get { return MultiUserChestBridge.CanRemoveSynchronously(_container); }
        }

        public int Count(string itemName)
        {
            if (string.IsNullOrEmpty(itemName) || !IsValid)
            {
                return 0;
            }

            Inventory inventory = _container.GetInventory();
            if (inventory == null)
            {
                return 0;
            }

            var all = inventory.GetAllItems();
            if (all == null)
            {
                return 0;
            }

            int total = 0;
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                if (item == null || item.m_dropPrefab == null)
                {
                    continue;
                }

                // Matches on the drop prefab's object name with ordinal, case-sensitive
                // comparison, not on the display name. Items without a drop prefab never count.
                if (string.Equals(item.m_dropPrefab.name, itemName, System.StringComparison.Ordinal))
                {
                    // Sums all matching stacks; for example, stacks of 20 and 15 give 35.
                    total += item.m_stack;
                }
            }

            return total;
        }

        public int Take(string itemName, int amount, Inventory destination)
        {
            // A null destination ends the take here before the bridge is called.
            if (string.IsNullOrEmpty(itemName) || amount <= 0 || destination == null || !IsValid)
            {
                return 0;
            }

            Inventory inventory = _container.GetInventory();
            if (inventory == null)
            {
                return 0;
            }

            // One bridge call per stack, largest first, until the amount is met
            // or the chest has nothing more to give.
            int moved = 0;
            // Example: asking for 30 with stacks of 20 and 15, the first call targets the 20 stack
            // with 30 wanted. If it reports 20 moved, the next call targets the 15 stack with 10
            // wanted.
            while (moved < amount)
            {
                ItemDrop.ItemData target = FindLargestStack(inventory, itemName);
                if (target == null)
                {
                    break;
                }

                // The bridge gets the chosen stack and the amount still wanted, which may exceed
                // that stack's size.
                int result = MultiUserChestBridge.RemoveFromChest(_container, target, destination, amount - moved);

                // A -1 from the bridge is passed straight to the caller in place of a count.
                if (result == -1)
                    return -1;
                // Zero or any other negative stops the loop, so a stack the bridge won't move
                // can't cause endless retries.
                if (result <= 0)
                    break;

                moved += result;
            }

            return moved;
        }

        private static ItemDrop.ItemData FindLargestStack(Inventory inventory, string itemName)
        {
            var all = inventory.GetAllItems();
            if (all == null)
            {
                return null;
            }

            ItemDrop.ItemData best = null;
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                if (item == null || item.m_dropPrefab == null)
                {
                    continue;
                }

                if (!string.Equals(item.m_dropPrefab.name, itemName, System.StringComparison.Ordinal))
                {
                    continue;
                }

                // Strict comparison, so on equal sizes the earlier stack wins.
                if (best == null || item.m_stack > best.m_stack)
                {
                    best = item;
                }
            }

            return best;
        }

        internal bool HasInventory
        {
            // GetInventory is called on each read; nothing is cached.
            get { return _container != null && _container.GetInventory() != null; }
        }

        /// <summary>
        /// Static, so the CheckAccess warning is logged once for all chests, not once per chest.
        /// </summary>
        private static bool accessWarningLogged;

        internal bool HasAccess
        {
            get
            {
                if (_container == null)
                    return false;

                // Without a local player nothing is accessible.
                Player player = Player.m_localPlayer;
                if (player == null)
                    return false;

                if (CheckAccessMethod == null)
                {
                    // Logged once rather than on every call.
                    if (!accessWarningLogged)
                    {
                        accessWarningLogged = true;
                        Log.LogWarning("Container.CheckAccess could not be reflected; no chest is treated as accessible.");
                    }
                    return false;
                }

                // Invoked with the local player's ID. A result that isn't a bool counts as no
                // access.
                object result = CheckAccessMethod.Invoke(_container, new object[] { player.GetPlayerID() });
                return result is bool b && b;
            }
        }

        internal bool ParentIsShip
        {
            get
            {
                if (_container == null)
                {
                    return false;
                }

                Transform parent = _container.transform.parent;
                // Only the direct parent is checked, not higher ancestors.
                return parent != null && parent.GetComponent<Ship>() != null;
            }
        }

        internal bool ParentIsWagon
        {
            get { return _container != null && _container.m_wagon != null; }
        }

        internal bool IsInsidePiece
        {
            // Unity's GetComponentInParent also checks the container's own object, so a Piece on
            // the chest itself counts.
            get { return _container != null && _container.GetComponentInParent<Piece>() != null; }
        }

        internal bool PassesGuardStone
        {
            get
            {
                if (_container == null)
                    return false;

                // Guard stone rules pass outright when the container doesn't check them; otherwise
                // PrivateArea.CheckAccess is asked at the container's position.
                return !_container.m_checkGuardStone || PrivateArea.CheckAccess(_container.transform.position, 0f, false, false);
            }
        }

        // The view whose ZDO holds the container's state: the root object's
        // when the container has a root object override.
        internal static ZNetView ViewOf(Container container)
        {
            if (container == null)
            {
                return null;
            }

            // A root override is read through its own ZNetView. If the override has none, the
            // result is null and the container's own view is not used.
            return container.m_rootObjectOverride != null
                ? container.m_rootObjectOverride.GetComponent<ZNetView>()
                : container.GetComponent<ZNetView>();
        }

        private ZDO Zdo
        {
            get
            {
                ZNetView view = ViewOf(_container);

                return view != null ? view.GetZDO() : null;
            }
        }

        /// <summary>
        /// Same hashed key as DrawerSource, so the switch is read the same way for both kinds.
        /// </summary>
        private static readonly int NoPullHash = StringExtensionMethods.GetStableHashCode("CFDAC_NoPull");
        /// <summary>
        /// Looked up by name once, non-public methods included. A null result is handled by
        /// HasAccess.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CheckAccessMethod =
            HarmonyLib.AccessTools.Method(typeof(Container), "CheckAccess");
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");
    }
}
