// Stand-in for the game's stations: a fireplace, a smelter (ore queue and fuel), a ward's shield
// generator, a cooking station and a turret. Using one with an item from the inventory removes
// the item and sends the station's RPC; the RPC, run by the station's owner, raises the fuel,
// queue, slots or ammunition kept in the station's ZDO.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>The fuel RPC every station shares: its owner adds one unit, up to the maximum.</summary>
internal static class StationFuel
{
    internal static void AddOne(ZNetView view, float max)
    {
        if (view.IsOwner() || !view.HasOwner())
        {
            view.GetZDO().Set(ZDOVars.s_fuel, Mathf.Min(max, view.GetZDO().GetFloat(ZDOVars.s_fuel) + 1f));
        }
    }
}

/// <summary>
/// Fuel here only rises, through RPC_AddFuel; nothing burns it down, unlike the game's fireplace,
/// whose fuel drops over time while it burns.
/// </summary>
public class Fireplace : MonoBehaviour
{
    public string m_name = "$piece_fire";
    public float m_maxFuel = 10f;
    public ItemDrop m_fuelItem;
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        Inventory inventory = user.GetInventory();
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (GetFuel() + 1f > m_maxFuel)
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return false;
        }
        if (!inventory.HaveItem(fuel))
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_outof " + fuel);
            return false;
        }
        inventory.RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender) => StationFuel.AddOne(m_nview, m_maxFuel);

    public string GetHoverText() => m_name + " ( $piece_fire_fuel " + Mathf.CeilToInt(GetFuel()) + "/" + (int)m_maxFuel + " )\n[E] $piece_use";
}

/// <summary>
/// Queued ore here is only stored, never smelted, and fuel is never spent, unlike the game's
/// smelter, which turns queued ore into its product over time and burns fuel doing so.
/// </summary>
public class Smelter : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
    }

    public string m_name = "$piece_smelter";
    public ItemDrop m_fuelItem;
    public int m_maxOre = 10;
    public int m_maxFuel = 20;
    public string m_addOreTooltip = "$piece_smelter_additem";
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    private int GetQueueSize() => m_nview.GetZDO().GetInt(ZDOVars.s_queued);

    /// <summary>The queued ore, oldest first.</summary>
    public string GetQueuedOre(int index) => m_nview.GetZDO().GetString("item" + index);

    private bool IsOre(ItemDrop.ItemData item) => m_conversion.Any(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    public bool OnAddOre(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        if (item == null)
        {
            item = inventory.GetAllItems().FirstOrDefault(IsOre);
        }
        if (item == null || !IsOre(item))
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_noprocessableitems");
            return false;
        }
        if (GetQueueSize() >= m_maxOre)
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        string prefab = item.m_dropPrefab.name;
        bool cheated = item.m_cheated;
        inventory.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddOre", prefab, cheated);
        return true;
    }

    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if (item != null && item.m_shared.m_name != fuel)
        {
            return false;
        }
        if (!inventory.HaveItem(fuel))
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_donthaveany " + fuel);
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        inventory.RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender) => StationFuel.AddOne(m_nview, m_maxFuel);

    private void RPC_AddOre(long sender, string prefab, bool cheated)
    {
        if ((m_nview.IsOwner() || !m_nview.HasOwner()) && GetQueueSize() < m_maxOre)
        {
            ZDO zdo = m_nview.GetZDO();
            zdo.Set("item" + GetQueueSize(), prefab);
            zdo.Set(ZDOVars.s_queued, GetQueueSize() + 1);
        }
    }

    public string OnHoverAddFuel() => m_name + " ($piece_smelter_fuel " + (int)GetFuel() + "/" + m_maxFuel + ")\n[E] $piece_smelter_add " + m_fuelItem.m_itemData.m_shared.m_name;

    public string OnHoverAddOre() => m_name + " ($piece_smelter_ore " + GetQueueSize() + "/" + m_maxOre + ")\n[E] " + m_addOreTooltip;
}

public class ShieldGenerator : MonoBehaviour
{
    public string m_name = "$piece_shieldgenerator";
    public string m_add = "$piece_shieldgenerator_add";
    public int m_maxFuel = 10;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    public bool OnAddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        ItemDrop fuel = m_fuelItems.FirstOrDefault(f => item != null
            ? f.m_itemData.m_shared.m_name == item.m_shared.m_name
            : inventory.HaveItem(f.m_itemData.m_shared.m_name));
        if (fuel == null)
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_donthaveany");
            return false;
        }
        if (GetFuel() > m_maxFuel - 1)
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        inventory.RemoveItem(fuel.m_itemData.m_shared.m_name, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender) => StationFuel.AddOne(m_nview, m_maxFuel);

    public string OnHoverAddFuel() => m_name + " (" + (int)GetFuel() + "/" + m_maxFuel + ")\n[E] " + m_add;
}

/// <summary>
/// Slots here only fill; nothing cooks or empties them over time, unlike the game's cooking
/// station, which turns a raw item into its cooked form after a cooking time.
/// </summary>
public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "$piece_cookingstation";
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_slots = 2;
    public bool m_requireFire;
    public float m_fireCheckRadius = 2f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
        m_nview.Register<string>("RPC_AddItem", RPC_AddItem);
    }

    private float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);

    /// <summary>The prefab cooking in a slot, or "" for an empty slot.</summary>
    public string GetSlot(int slot) => m_nview.GetZDO().GetString("slot" + slot);

    private int GetFreeSlot()
    {
        for (int i = 0; i < m_slots; i++)
        {
            if (GetSlot(i) == string.Empty)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>A slot holding a cooked item.</summary>
    private bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots; i++)
        {
            if (m_conversion.Any(c => c.m_to.gameObject.name == GetSlot(i)))
            {
                return true;
            }
        }
        return false;
    }

    private bool IsFireLit() =>
        Object.FindAll<Fireplace>().Any(f => Vector3.Distance(f.transform.position, transform.position) <= m_fireCheckRadius && f.GetFuel() > 0f);

    private ItemConversion ConversionFor(ItemDrop.ItemData item) =>
        m_conversion.FirstOrDefault(c => c.m_from.m_itemData.m_shared.m_name == item.m_shared.m_name);

    /// <summary>Puts the first cookable item of the inventory on a free slot.</summary>
    public bool OnInteract(Humanoid user)
    {
        if (HaveDoneItem() || GetFreeSlot() == -1 || (m_requireFire && !IsFireLit()))
        {
            return false;
        }
        ItemDrop.ItemData item = user.GetInventory().GetAllItems().FirstOrDefault(i => ConversionFor(i) != null);
        if (item == null)
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_nocookitems");
            return false;
        }
        string prefab = item.m_dropPrefab.name;
        user.GetInventory().RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddItem", prefab);
        return true;
    }

    public bool OnAddFuelSwitch(Humanoid user, ItemDrop.ItemData item)
    {
        string fuel = m_fuelItem.m_itemData.m_shared.m_name;
        if ((item != null && item.m_shared.m_name != fuel) || !user.GetInventory().HaveItem(fuel) || GetFuel() > m_maxFuel - 1)
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_cantaddmore");
            return false;
        }
        user.GetInventory().RemoveItem(fuel, 1);
        m_nview.InvokeRPC("RPC_AddFuel");
        return true;
    }

    private void RPC_AddFuel(long sender) => StationFuel.AddOne(m_nview, m_maxFuel);

    private void RPC_AddItem(long sender, string prefab)
    {
        int slot = GetFreeSlot();
        if ((m_nview.IsOwner() || !m_nview.HasOwner()) && slot != -1)
        {
            m_nview.GetZDO().Set("slot" + slot, prefab);
        }
    }
}

/// <summary>
/// This turret never aims or shoots, so its ammunition only rises, unlike the game's turret, which
/// spends ammunition as it fires.
/// </summary>
public class Turret : MonoBehaviour
{
    public class AmmoType
    {
        public ItemDrop m_ammo;
    }

    public int m_maxAmmo = 40;
    public List<AmmoType> m_allowedAmmo = new List<AmmoType>();
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<string>("RPC_AddAmmo", RPC_AddAmmo);
    }

    public int GetAmmo() => m_nview.GetZDO().GetInt(ZDOVars.s_ammo);

    /// <summary>The loaded ammunition's prefab; an empty turret takes its first allowed ammunition.</summary>
    public string GetAmmoType()
    {
        string loaded = m_nview.GetZDO().GetString(ZDOVars.s_ammoType);
        return loaded.Length > 0 || m_allowedAmmo.Count == 0 ? loaded : m_allowedAmmo[0].m_ammo.gameObject.name;
    }

    /// <summary>Loads one unit of the turret's ammunition from the inventory.</summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        Inventory inventory = user.GetInventory();
        if (item == null)
        {
            item = inventory.GetItem(GetAmmoType(), -1, true);
        }
        if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != GetAmmoType())
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }
        if (GetAmmo() >= m_maxAmmo)
        {
            user.GetComponent<Player>()?.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }
        inventory.RemoveItem(item, 1);
        m_nview.InvokeRPC("RPC_AddAmmo", item.m_dropPrefab.name);
        return true;
    }

    private void RPC_AddAmmo(long sender, string prefab)
    {
        if ((m_nview.IsOwner() || !m_nview.HasOwner()) && GetAmmo() < m_maxAmmo)
        {
            m_nview.GetZDO().Set(ZDOVars.s_ammoType, prefab);
            m_nview.GetZDO().Set(ZDOVars.s_ammo, GetAmmo() + 1);
        }
    }
}
