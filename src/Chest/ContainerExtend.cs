/*
 * Maps each container's inventory to an owner wrapper, so code holding only an Inventory can find
 * its Container through GetContainer.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CraftFromDrawersAndChests.Chest
{
    public class ContainerExtend : MonoBehaviour
    {
        /// <summary>
        /// Keys are held weakly, so an entry does not keep an inventory alive; OnDestroy also
        /// removes it.
        /// </summary>
        private static readonly ConditionalWeakTable<Inventory, ContainerInventoryOwner> Containers = new();
        private Inventory inventory;

        private void Awake()
        {
            if (!TryGetComponent<Container>(out var container))
            {
                return;
            }

            inventory = container.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // TryAdd leaves any existing entry for the same inventory in place.
            Containers.TryAdd(inventory, new ContainerInventoryOwner(container));
        }

        private void OnDestroy()
        {
            if (inventory != null)
            {
                Containers.Remove(inventory);
            }
        }

        public static bool GetContainer(Inventory inventory, out ContainerInventoryOwner container)
        {
            return Containers.TryGetValue(inventory, out container);
        }
    }
}
