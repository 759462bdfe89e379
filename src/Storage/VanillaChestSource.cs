/*
 * Exposes a vanilla Container as an IStorageSource. Items are counted and taken by ordinal match
 * on their drop prefab's name. Take repeatedly pulls from the largest matching stack through
 * MultiUserChestBridge, which can report the chest as busy. The internal properties supply
 * StorageRegistry's eligibility inputs: ship or wagon parent, piece membership, access through a
 * reflected Container.CheckAccess, and guard stone checks. The "no pull" switch is a ZDO bool on
 * the view found by ViewOf.
 */
using System.Reflection;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using HarmonyLib;

namespace CraftFromDrawersAndChests.Storage
{
    public sealed class VanillaChestSource : IStorageSource
    {
        /// <summary>
        /// Same key string as DrawerSource, so one switch flag serves both kinds of storage.
        /// </summary>
        private static readonly int NoPullHash = "CFDAC_NoPull".GetStableHashCode();
        /// <summary>
        /// Null when Harmony cannot find the method. HasAccess then returns false for every chest.
        /// </summary>
        private static readonly MethodInfo CheckAccessMethod = AccessTools.Method(typeof(Container), "CheckAccess");
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");
        /// <summary>
        /// Static, so the missing-method warning is logged once per process rather than once per
        /// chest.
        /// </summary>
        private static bool accessWarningLogged;

        private readonly Container _container;

        public VanillaChestSource(Container container)
        {
            _container = container;
        }

        public StorageKind Kind => StorageKind.Chest;

        public Vec3 Position
        {
            get
            {
                // Dereferences _container without a null check. StorageRegistry reads Position
                // only after IsValid.
                UnityEngine.Vector3 p = _container.transform.position;
                return new Vec3(p.x, p.y, p.z);
            }
        }

        public string ObjectName => _container == null ? null : _container.gameObject.name;

        public bool ToggledOff
        {
            get
            {
                ZDO zdo = Zdo;
                return zdo != null && zdo.GetBool(NoPullHash, false);
            }
        }

        /// <summary>
        /// Unity's overloaded null check treats destroyed objects as null.
        /// </summary>
        public bool IsValid => _container != null && _container.gameObject != null;

        public bool CanTakeSynchronously => MultiUserChestBridge.CanRemoveSynchronously(_container);

        /// <summary>
        /// Case-sensitive match on the drop prefab name that sums all stacks; for example, stacks
        /// of 20 and 7 give 27. Items without a drop prefab are never counted.
        /// </summary>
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

            System.Collections.Generic.List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null)
            {
                return 0;
            }

            int total = 0;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item != null && item.m_dropPrefab != null
                    && string.Equals(item.m_dropPrefab.name, itemName, System.StringComparison.Ordinal))
                {
                    total += item.m_stack;
                }
            }

            return total;
        }

        public int Take(string itemName, int amount, Inventory destination)
        {
            // A missing destination or a non-positive amount moves nothing.
            if (string.IsNullOrEmpty(itemName) || amount <= 0 || destination == null || !IsValid)
            {
                return 0;
            }

            Inventory source = _container.GetInventory();
            if (source == null)
            {
                return 0;
            }

            // Pull from the largest matching stack each pass; a chest may hold several
            // stacks of the item, so repeat until enough has moved. -1 from the bridge
            // means the chest is busy and is passed on; a pass that moves nothing ends
            // the loop.
            int moved = 0;
            while (moved < amount)
            {
                ItemDrop.ItemData stack = FindLargestStack(source, itemName);
                if (stack == null)
                {
                    break;
                }

                // Asks only for the remainder. For example, with 30 wanted and stacks of 20 and
                // 15, a bridge that moves the whole first stack is next asked for 10 from the 15.
                int movedNow = MultiUserChestBridge.RemoveFromChest(_container, stack, destination, amount - moved);
                if (movedNow == ChestTake.Deferred)
                {
                    // ChestTake.Deferred is returned as is, in place of any count moved by earlier
                    // passes.
                    return ChestTake.Deferred;
                }

                if (movedNow <= 0)
                {
                    break;
                }

                moved += movedNow;
            }

            return moved;
        }

        /// <summary>
        /// Uses a strict greater-than, so among equal stacks the first in inventory order wins.
        /// </summary>
        private static ItemDrop.ItemData FindLargestStack(Inventory inventory, string itemName)
        {
            System.Collections.Generic.List<ItemDrop.ItemData> items = inventory.GetAllItems();
            if (items == null)
            {
                return null;
            }

            ItemDrop.ItemData best = null;
            for (int i = 0; i < items.Count; i++)
            {
                ItemDrop.ItemData item = items[i];
                if (item == null || item.m_dropPrefab == null
                    || !string.Equals(item.m_dropPrefab.name, itemName, System.StringComparison.Ordinal))
                {
                    continue;
                }

                if (best == null || item.m_stack > best.m_stack)
                {
                    best = item;
                }
            }

            return best;
        }

        /// <summary>
        /// Calls GetInventory on each read.
        /// </summary>
        internal bool HasInventory => _container != null && _container.GetInventory() != null;

        internal bool HasAccess
        {
            get
            {
                if (_container == null)
                {
                    return false;
                }

                // Without a local player no chest counts as accessible.
                Player player = Player.m_localPlayer;
                if (player == null)
                {
                    return false;
                }

                if (CheckAccessMethod == null)
                {
                    if (!accessWarningLogged)
                    {
                        accessWarningLogged = true;
                        Log.LogWarning("Container.CheckAccess could not be reflected; no chest is treated as accessible.");
                    }

                    return false;
                }

                // Passes the local player's id. Any result other than a boxed true counts as no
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

                // Checks the immediate parent only. A Ship further up the hierarchy is not
                // detected.
                UnityEngine.Transform parent = _container.transform.parent;
                return parent != null && parent.GetComponent<Ship>() != null;
            }
        }

        // m_wagon is set only for a chest that belongs to a cart.
        internal bool ParentIsWagon
        {
            get { return _container != null && _container.m_wagon != null; }
        }

        // Called with the real container during pre-filtering. The pure eligibility
        // core receives the boolean as part of StorageCandidate.
        internal bool IsInsidePiece =>
            _container != null && _container.GetComponentInParent<Piece>() != null;

        // A chest that checks guard stones passes only where the local player has
        // ward access.
        internal bool PassesGuardStone => _container != null && (
            !_container.m_checkGuardStone
            || PrivateArea.CheckAccess(_container.transform.position, 0f, flash: false));

        // With a root object override set, the ZNetView lives on that object rather
        // than on the container itself.
        internal static ZNetView ViewOf(Container container)
        {
            if (container == null)
            {
                return null;
            }

            UnityEngine.Component root = container.m_rootObjectOverride;
            return root != null
                ? root.GetComponent<ZNetView>()
                : container.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Null when the container has no ZNetView through ViewOf, which makes ToggledOff false.
        /// </summary>
        private ZDO Zdo
        {
            get
            {
                ZNetView view = ViewOf(_container);
                return view == null ? null : view.GetZDO();
            }
        }
    }
}
