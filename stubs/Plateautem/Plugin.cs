// Stand-in for the fuel-totem mod the plug-in patches by reflection: its plugin, so the loader
// records it and binds the totem's capacity settings, and the totem, which takes its selected fuel
// (stone when none is selected) from the user's inventory into its store.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Plateautem
{
    [BepInPlugin("com.erkle64.Plateautem", "Plateautem", "1.0.0")]
    public class PlateautemPlugin : BaseUnityPlugin
    {
        public void Awake()
        {
            Plateautem.configMaximumFuel = Config.Bind("General", "Maximum fuel", 20);
            Plateautem.configMaximumStone = Config.Bind("General", "Maximum stone", 10);
        }
    }

    public class Plateautem : MonoBehaviour
    {
        public class FuelItem
        {
            public string prefabName;
            public float fuelValue;
        }

        /// <summary>The fuels the totem burns, with what one item adds to its store.</summary>
        public static List<FuelItem> fuelItems = new List<FuelItem>();
        public static ConfigEntry<int> configMaximumFuel;
        public static ConfigEntry<int> configMaximumStone;

        /// <summary>The selected fuel; -1 selects stone.</summary>
        public int currentFuelItemIndex = -1;
        private float fuelStored;

        public float currentStoneStored { get; private set; }

        public float GetTotalFuelStored() => fuelStored;

        /// <summary>Takes one of the selected item from the user's inventory, or all that fit when held.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            bool stone = currentFuelItemIndex < 0;
            if (!stone && currentFuelItemIndex >= fuelItems.Count)
            {
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(stone ? "Stone" : fuelItems[currentFuelItemIndex].prefabName);
            float value = stone ? 1f : fuelItems[currentFuelItemIndex].fuelValue;
            float room = stone ? configMaximumStone.Value - currentStoneStored : configMaximumFuel.Value - fuelStored;
            if (prefab == null || value <= 0f)
            {
                return false;
            }
            Inventory inventory = user.GetInventory();
            string itemName = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            int units = Mathf.Min(inventory.CountItems(itemName), (int)(room / value));
            units = hold ? units : Mathf.Min(units, 1);
            if (units <= 0)
            {
                return false;
            }
            inventory.RemoveItem(itemName, units);
            if (stone)
            {
                currentStoneStored += units;
            }
            else
            {
                fuelStored += units * value;
            }
            return true;
        }
    }
}
