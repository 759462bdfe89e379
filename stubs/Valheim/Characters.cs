// Stand-in for the game's characters: a humanoid with an inventory and equipped ammunition, the
// player (crafting and building requirements, resource consumption, piece placement and repair, hover,
// messages), and the attack's ammunition handling.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Humanoid : MonoBehaviour
{
    public Inventory m_inventory = new Inventory("Inventory", 8, 4);
    public ItemDrop.ItemData m_ammoItem;

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;

    /// <summary>
    /// Every item equipped here goes into the ammunition slot, while the game picks the slot by the
    /// item's type.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item))
        {
            return false;
        }
        if (m_ammoItem != null)
        {
            m_ammoItem.m_equipped = false;
        }
        m_ammoItem = item;
        item.m_equipped = true;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild
    }

    public enum PlacementStatus
    {
        Valid,
        Invalid
    }

    public long m_playerID = ZNet.LocalPeer;
    public Dictionary<string, int> m_knownStations = new Dictionary<string, int>();
    public CraftingStation m_currentStation;
    public PieceTable m_buildPieces;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus;
    public GameObject m_hovering;
    public bool m_inputBlocked;
    /// <summary>The pieces this player has placed, newest last.</summary>
    public List<GameObject> m_placedPieces = new List<GameObject>();
    private ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public long GetPlayerID() => m_playerID;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public GameObject GetHoverObject() => m_hovering;
    public bool InPlaceMode() => m_buildPieces != null;
    public bool TakeInput() => !m_inputBlocked;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0)
    {
        // The amount is dropped here, while the game passes it on to the message display.
        MessageHud.instance?.ShowMessage(type, msg);
    }

    /// <summary>Whether the inventory holds a recipe's cost (or, when discovering, any of each).</summary>
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null)
            {
                continue;
            }
            int need = req.GetAmount(qualityLevel) * amount;
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (discover ? have <= 0 && need > 0 : have < need)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A piece's station, DLC and material rules for the build menu.</summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece.m_craftingStation != null)
        {
            if (mode == RequirementMode.IsKnown || mode == RequirementMode.CanAlmostBuild)
            {
                if (!m_knownStations.ContainsKey(piece.m_craftingStation.m_name))
                {
                    return false;
                }
            }
            else if (CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null
                && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
            {
                return false;
            }
        }
        if (!string.IsNullOrEmpty(piece.m_dlc) && DLCMan.instance != null && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
        {
            return false;
        }
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null || req.m_amount <= 0)
            {
                continue;
            }
            int have = m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanBuild ? have < req.m_amount : mode == RequirementMode.CanAlmostBuild && have <= 0)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Removes a cost from the inventory.</summary>
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem != null)
            {
                m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(qualityLevel) * multiplier, itemQuality);
            }
        }
    }

    public void Update()
    {
        if (this == m_localPlayer)
        {
            UpdatePlacement(TakeInput(), Time.deltaTime);
        }
    }

    /// <summary>Places the selected piece at the ghost on a place press, paying its cost; repair mode repairs the hovered piece.</summary>
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode() || !takeInput || !ZInput.GetButtonDown("Attack"))
        {
            return;
        }
        Piece piece = m_buildPieces.GetSelectedPiece();
        if (piece != null && piece.m_repairPiece)
        {
            // Repair mode mends the hovered piece instead of placing one.
            Piece hovered = m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;
            if (hovered != null)
            {
                // Only this message is shown; the hovered piece is not mended here, while the game
                // restores its health.
                Message(MessageHud.MessageType.TopLeft, "$msg_repaired " + hovered.m_name);
            }
            return;
        }
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            return;
        }
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        ConsumeResources(piece.m_resources, 0);
        // A bare object named after the piece stands for the build, while the game instantiates
        // the piece's prefab at the ghost.
        GameObject placed = new GameObject(piece.name);
        placed.transform.position = m_placementGhost.transform.position;
        m_placedPieces.Add(placed);
    }
}

/// <summary>A weapon's use of ammunition.</summary>
public class Attack
{
    /// <summary>Equips ammunition of the weapon's type from the inventory; false when there is none.</summary>
    public static bool EquipAmmoItem(Humanoid character, ItemDrop.ItemData weapon)
    {
        string ammoType = weapon.m_shared.m_ammoType;
        ItemDrop.ItemData equipped = character.GetAmmoItem();
        if (equipped != null && character.GetInventory().ContainsItem(equipped) && equipped.m_shared.m_ammoType == ammoType)
        {
            return true;
        }
        ItemDrop.ItemData ammo = character.GetInventory().GetAmmoItem(ammoType);
        return ammo != null && character.EquipItem(ammo);
    }

    /// <summary>Fires the weapon once, spending one unit of ammunition; false when there is none.</summary>
    public static bool Fire(Humanoid character, ItemDrop.ItemData weapon)
    {
        if (string.IsNullOrEmpty(weapon.m_shared.m_ammoType))
        {
            return true;
        }
        if (!EquipAmmoItem(character, weapon))
        {
            return false;
        }
        Inventory inventory = character.GetInventory();
        ItemDrop.ItemData ammo = character.GetAmmoItem();
        if (ammo == null || !inventory.ContainsItem(ammo))
        {
            ammo = inventory.GetAmmoItem(weapon.m_shared.m_ammoType);
        }
        return ammo != null && inventory.RemoveItem(ammo, 1);
    }
}
