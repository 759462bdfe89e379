// Stand-in for the rest of the game's world: chests (Container), wards (PrivateArea), ships,
// world-wide keys, DLC ownership, the HUD, button input, localisation, on-screen messages, the
// world level and the console (Terminal).
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting
    {
        Private,
        Public
    }

    public string m_name = "Chest";
    public int m_width = 5;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Component m_wagon;
    public ZNetView m_rootObjectOverride;
    public ZNetView m_nview;
    public Inventory m_inventory;

    public void Awake()
    {
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>A private chest opens only for the player who built it.</summary>
    public bool CheckAccess(long playerID)
    {
        ZDO zdo = m_nview != null ? m_nview.GetZDO() : null;
        return m_privacy != PrivacySetting.Private || (zdo != null && zdo.GetLong(ZDOVars.s_creator) == playerID);
    }

    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;

    /// <summary>The chest is broken: it and its contents are gone.</summary>
    public void OnDestroyed() => Destroy(gameObject);
}

/// <summary>A ward: inside its radius only the players it permits have access.</summary>
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> AllAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();

    public void Awake() => AllAreas.Add(this);
    public void OnDestroy() => AllAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long player = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
        return !AllAreas.Any(a => a != null && a.m_enabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius
            && !a.m_permitted.Contains(player));
    }
}

/// <summary>A ship; what stands on it is parented to it.</summary>
public class Ship : MonoBehaviour
{
}

public enum GlobalKeys
{
    NoWorkbench
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;

    public void Awake() => instance = this;
    /// <summary>The stand-in world sets no global keys.</summary>
    public bool GetGlobalKey(GlobalKeys key) => false;
}

public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public List<string> m_installed = new List<string>();

    public void Awake() => instance = this;
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public bool m_pieceSelectionVisible;

    public void Awake() => instance = this;
    public static bool IsPieceSelectionVisible() => instance != null && instance.m_pieceSelectionVisible;
}

/// <summary>Named buttons, read from the keys they are bound to.</summary>
public static class ZInput
{
    private static readonly Dictionary<string, string> Bindings = new Dictionary<string, string>
    {
        { "Attack", "mouse 0" },
        { "Use", "e" }
    };

    public static bool GetButtonDown(string name) => Bindings.TryGetValue(name, out string key) && Input.GetKeyDown(key);
}

/// <summary>Replaces each $token with its translation; a token without one is left as it is.</summary>
public class Localization
{
    public static Localization instance = new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }
        return System.Text.RegularExpressions.Regex.Replace(text, @"\$\w+",
            m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    /// <summary>Every message shown, oldest first, localised.</summary>
    public List<string> m_shown = new List<string>();

    public void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text)
    {
        m_shown.Add(Localization.instance.Localize(text));
    }
}

public static class Game
{
    public static int m_worldLevel;
}

/// <summary>The console: a line typed into its input field is run, and what it prints is kept.</summary>
public class Terminal : MonoBehaviour
{
    public TMP_InputField m_input;
    /// <summary>Every line the console has shown, oldest first.</summary>
    public List<string> m_chatBuffer = new List<string>();

    public void Awake() => m_input = gameObject.AddComponent<TMP_InputField>();

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs the typed line: the game knows only "help" and "clear".</summary>
    public void InputText()
    {
        string line = m_input.text.Trim();
        AddString(line);
        string command = line.Split(' ')[0].ToLowerInvariant();
        if (command == "help")
        {
            AddString("help - this list; clear - clears the console");
        }
        else if (command == "clear")
        {
            m_chatBuffer.Clear();
        }
        else if (command.Length > 0)
        {
            AddString("Unknown command: " + command);
        }
        m_input.text = string.Empty;
    }
}
