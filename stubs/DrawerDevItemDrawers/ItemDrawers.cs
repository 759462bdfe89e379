// Stand-in for the item-drawers mod (plugin drawerdev.itemdrawers): its plugin, and a drawer that
// holds a number of one item and fills itself from a chest by removing that item's stacks from the
// chest's inventory.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace DrawerDev.ItemDrawers
{
    /// <summary>The mod's plugin; being loaded is all the host needs of it.</summary>
    [BepInPlugin("drawerdev.itemdrawers", "ItemDrawers", "1.0.0")]
    public class ItemDrawersPlugin : BaseUnityPlugin
    {
    }

    /// <summary>A drawer: a number of one item, named by its prefab.</summary>
    public class ItemDrawer : MonoBehaviour
    {
        public string m_prefab = "";
        public int m_amount;

        /// <summary>Moves every stack of the drawer's item out of the chest into the drawer; returns how many moved.</summary>
        public int PullFrom(Container chest)
        {
            Inventory inventory = chest.GetInventory();
            int pulled = 0;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (item.m_dropPrefab == null || item.m_dropPrefab.name != m_prefab)
                {
                    continue;
                }

                int amount = item.m_stack;
                if (inventory.RemoveItem(item, amount))
                {
                    m_amount += amount;
                    pulled += amount;
                }
            }

            return pulled;
        }
    }
}
