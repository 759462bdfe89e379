// Stand-in for the game's items: item prefabs (ItemDrop), item instances (ItemData with their
// shared data), grid inventories that really hold stacks, and the prefab registries (ObjectDB,
// ZNetScene) the host fills when it builds a world.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public byte m_worldLevel;
        public bool m_cheated;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            // The shared data is shared, as its name says; the instance fields are copied.
            return (ItemData)MemberwiseClone();
        }

        public class SharedData
        {
            public string m_name = string.Empty;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public string m_ammoType = string.Empty;
        }
    }

    /// <summary>Host side: a new item prefab registered with ObjectDB and ZNetScene.</summary>
    public static ItemDrop CreatePrefab(string prefabName, string sharedName, int maxStack, string ammoType = "")
    {
        GameObject go = new GameObject(prefabName);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = sharedName;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        drop.m_itemData.m_shared.m_ammoType = ammoType;
        drop.m_itemData.m_dropPrefab = go;
        ObjectDB.instance?.m_items.Add(go);
        ZNetScene.instance?.m_prefabs.Add(go);
        return drop;
    }
}

/// <summary>A grid inventory: each stack takes one slot.</summary>
public class Inventory
{
    public string m_name;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, int width, int height)
    {
        m_name = name;
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public int NrOfItems() => m_inventory.Count;

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    private static bool Matches(ItemDrop.ItemData item, string name, int quality) =>
        item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => Matches(i, name, quality)).Sum(i => i.m_stack);

    public bool HaveItem(string name, bool matchWorldLevel = true) => m_inventory.Any(i => Matches(i, name, -1));

    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false) =>
        m_inventory.FirstOrDefault(i => isPrefabName
            ? i.m_dropPrefab != null && i.m_dropPrefab.name == name && (quality < 0 || i.m_quality == quality)
            : Matches(i, name, quality));

    public ItemDrop.ItemData GetAmmoItem(string ammoName, string matchPrefabName = null) =>
        m_inventory.FirstOrDefault(i => i.m_shared.m_ammoType == ammoName && !string.IsNullOrEmpty(ammoName)
            && (matchPrefabName == null || (i.m_dropPrefab != null && i.m_dropPrefab.name == matchPrefabName)));

    private static bool SameStack(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel;

    /// <summary>Whether the whole stack fits, in matching stacks and empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        int amount = stack < 0 ? item.m_stack : stack;
        int max = item.m_shared.m_maxStackSize;
        int room = m_inventory.Where(i => SameStack(i, item)).Sum(i => Math.Max(0, max - i.m_stack));
        room += (m_width * m_height - m_inventory.Count) * max;
        return room >= amount;
    }

    /// <summary>Adds the whole stack, or nothing when it does not fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item))
        {
            return false;
        }
        int left = item.m_stack;
        int max = item.m_shared.m_maxStackSize;
        foreach (ItemDrop.ItemData existing in m_inventory.Where(i => SameStack(i, item)))
        {
            int moved = Math.Min(left, max - existing.m_stack);
            if (moved > 0)
            {
                existing.m_stack += moved;
                left -= moved;
            }
        }
        while (left > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Math.Min(left, max);
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Adds a number of an item prefab's items, quality 1; false when they do not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_worldLevel = (byte)Game.m_worldLevel;
        return AddItem(item);
    }

    /// <summary>Removes up to amount of the named item, smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => Matches(i, name, itemQuality)).OrderBy(i => i.m_stack).ToList())
        {
            if (amount <= 0)
            {
                break;
            }
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0)
            {
                m_inventory.Remove(item);
            }
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || !m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void Changed() => m_onChanged?.Invoke();
}

/// <summary>The item prefabs of the world, by prefab name.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
}

/// <summary>Every networked prefab of the world, by name.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}
