// Stand-in for the game's crafting and building: pieces and their costs, the build menu's piece
// table, recipes, crafting stations, and the crafting panel (InventoryGui) that crafts an item
// and shows each material row's amount.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public string m_name = string.Empty;
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_repairPiece;
    public string m_dlc = string.Empty;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        /// <summary>The cost at a quality level: the base amount for a new item, per level for an upgrade.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<Piece> m_pieces = new List<Piece>();
    public int m_selectedPiece;

    public Piece GetSelectedPiece() => m_selectedPiece >= 0 && m_selectedPiece < m_pieces.Count ? m_pieces[m_selectedPiece] : null;
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_requireOnlyOneIngredient;

    /// <summary>How many items a craft of <paramref name="craftMultiplier"/> yields.</summary>
    public int GetAmount(int quality, out int need, out ItemDrop.ItemData singleReqItem, int craftMultiplier = 1)
    {
        // This stub ignores quality and m_requireOnlyOneIngredient, so the yield is always
        // m_amount times the multiplier, need stays 0 and singleReqItem stays null. The game's
        // version fills in these values for a recipe that needs only one ingredient and can change
        // its yield.
        need = 0;
        singleReqItem = null;
        return m_amount * craftMultiplier;
    }
}

public class CraftingStation : MonoBehaviour
{
    private static readonly List<CraftingStation> AllStations = new List<CraftingStation>();

    public string m_name = string.Empty;
    public float m_rangeBuild = 20f;
    public bool m_upgrader;

    public void Awake() => AllStations.Add(this);
    public void OnDestroy() => AllStations.Remove(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point) =>
        AllStations.FirstOrDefault(s => s != null && s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
}

/// <summary>The inventory and crafting panel.</summary>
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe)
        {
            Recipe = recipe;
        }

        public Recipe Recipe { get; }
    }

    public RecipeDataPair m_selectedRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_multiCrafting;
    public int m_multiCraftAmount = 1;
    public int m_craftBonusAmount;
    public float m_craftDuration = 1f;
    public Animator m_animator;
    /// <summary>One row per material of the selected recipe, each with a "res_amount" text.</summary>
    public List<Transform> m_recipeRequirementList = new List<Transform>();
    private float m_craftTimer = -1f;

    public void Awake()
    {
        instance = this;
        m_animator = gameObject.AddComponent<Animator>();
        for (int i = 0; i < 4; i++)
        {
            GameObject row = new GameObject("req" + i);
            row.transform.SetParent(transform);
            GameObject amount = new GameObject("res_amount");
            amount.transform.SetParent(row.transform);
            amount.AddComponent<TextMeshProUGUI>();
            m_recipeRequirementList.Add(row.transform);
        }
    }

    public void Show() => m_animator.SetBool("visible", true);

    public void Hide() => m_animator.SetBool("visible", false);

    public void SetRecipe(Recipe recipe)
    {
        m_selectedRecipe = new RecipeDataPair(recipe);
        UpdateCraftingPanel(false);
    }

    private int SelectedQuality() => m_craftUpgradeItem != null ? m_craftUpgradeItem.m_quality + 1 : 1;

    private int Multiplier() => m_multiCrafting && m_multiCraftAmount > 0 ? m_multiCraftAmount : 1;

    /// <summary>Fills each material row of the selected recipe.</summary>
    public void UpdateCraftingPanel(bool focusView)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        Player player = Player.m_localPlayer;
        for (int i = 0; i < m_recipeRequirementList.Count; i++)
        {
            Piece.Requirement req = recipe != null && i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            SetupRequirement(m_recipeRequirementList[i], req, player, true, SelectedQuality(), Multiplier());
        }
    }

    /// <summary>Shows a row's required amount, red when the inventory holds less.</summary>
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        TMP_Text text = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        if (req == null || req.m_resItem == null || player == null)
        {
            text.text = string.Empty;
            return false;
        }
        int amount = req.GetAmount(quality) * craftMultiplier;
        text.text = amount.ToString();
        text.color = player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < amount ? Color.red : Color.white;
        return true;
    }

    /// <summary>The craft button: starts the craft when the inventory holds the cost.</summary>
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        Recipe recipe = m_selectedRecipe.Recipe;
        if (player == null || recipe == null)
        {
            return;
        }
        if (!player.HaveRequirementItems(recipe, false, SelectedQuality(), Multiplier()))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        m_craftTimer = 0f;
    }

    /// <summary>Counts the running craft down and completes it.</summary>
    public void Update()
    {
        if (m_craftTimer < 0f)
        {
            return;
        }
        m_craftTimer += Time.deltaTime;
        if (m_craftTimer >= m_craftDuration)
        {
            m_craftTimer = -1f;
            DoCrafting(Player.m_localPlayer);
        }
    }

    /// <summary>Crafts the selected recipe: checks the cost and room, yields the item, consumes the cost.</summary>
    public void DoCrafting(Player player)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        if (player == null || recipe == null)
        {
            return;
        }
        int quality = SelectedQuality();
        int multiplier = Multiplier();
        if (!player.HaveRequirementItems(recipe, false, quality, multiplier))
        {
            return;
        }
        // Upgrading makes a new item here, one quality above m_craftUpgradeItem, and leaves that
        // item in the inventory; the game instead takes the item out and puts it back with its
        // quality raised.
        ItemDrop.ItemData output = recipe.m_item.m_itemData.Clone();
        output.m_dropPrefab = recipe.m_item.gameObject;
        output.m_quality = quality;
        output.m_worldLevel = (byte)Game.m_worldLevel;
        output.m_stack = recipe.GetAmount(quality, out _, out _, multiplier);
        if (!player.GetInventory().CanAddItem(output))
        {
            player.Message(MessageHud.MessageType.Center, "$inventory_full");
            return;
        }
        player.ConsumeResources(recipe.m_resources, quality, -1, multiplier);
        player.GetInventory().AddItem(output);
    }
}
