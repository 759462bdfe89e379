// The host's part: what the game and its mod loader do before the plug-in runs. It builds a
// stand-in world with a local player, runs the stand-in loader over the plug-in (and the mods it
// talks to), prints the log, then hands each line of standard input to the game's console and
// prints what the console shows.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    /// <summary>The world's managers and a local player standing at the origin.</summary>
    public static Player CreateWorld()
    {
        GameObject main = new GameObject("_GameMain");
        foreach (Type manager in new[] { typeof(ObjectDB), typeof(ZNetScene), typeof(ZoneSystem), typeof(DLCMan),
                     typeof(Hud), typeof(MessageHud), typeof(InventoryGui), typeof(Terminal) })
        {
            main.AddComponent(manager);
        }
        GameObject body = new GameObject("Player");
        body.AddComponent<ZNetView>();
        Player.m_localPlayer = body.AddComponent<Player>();
        return Player.m_localPlayer;
    }

    /// <summary>A chest piece with its network view, at a position.</summary>
    public static Container CreateChest(string name, Vector3 position)
    {
        GameObject chest = new GameObject(name);
        chest.transform.position = position;
        chest.AddComponent<ZNetView>();
        chest.AddComponent<Piece>();
        return chest.AddComponent<Container>();
    }

    /// <summary>Loads the plug-in as the mod loader does, with the mods it talks to, config files in a folder.</summary>
    public static GameObject LoadPlugins(string configFolder)
    {
        Paths.ConfigPath = configFolder;
        GameObject loader = new GameObject("BepInEx_Manager");
        Chainloader.Start(loader, typeof(Jotunn.Main), typeof(kg_ItemDrawers.ItemDrawersPlugin),
            typeof(AdventureBackpacks.AdventureBackpacksPlugin), typeof(Plateautem.PlateautemPlugin),
            typeof(DrawerDev.ItemDrawers.ItemDrawersPlugin),
            typeof(CraftFromDrawersAndChests.Plugin));
        return loader;
    }
}

public static class Program
{
    public static void Main()
    {
        BepInEx.Logging.Logger.MessageLogged += (level, source, message) => Console.WriteLine(BepInEx.Logging.Logger.Format(level, source, message));
        Host.CreateWorld();
        Host.LoadPlugins(Path.Combine(Path.GetTempPath(), "cfdac-example"));
        // Chests awake after the mods have loaded, as the world's objects do in the game.
        Host.CreateChest("piece_chest_wood", new Vector3(3f, 0f, 0f));

        Terminal terminal = UnityEngine.Object.FindAll<Terminal>()[0];
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // A frame passes between two typed lines.
            Time.Advance(0.02f);
            int shown = terminal.m_chatBuffer.Count;
            terminal.m_input.text = line;
            terminal.InputText();
            for (int i = shown; i < terminal.m_chatBuffer.Count; i++)
            {
                Console.WriteLine(terminal.m_chatBuffer[i]);
            }
        }
    }
}
