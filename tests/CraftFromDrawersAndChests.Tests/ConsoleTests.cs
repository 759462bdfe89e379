/*
 * Drives the mod's console command through the terminal's input and compares the reply lines it
 * adds. Covers status by name and by alias in any letter case, status with no loaded player, the
 * help shown for a missing or unknown verb, a line left to the game's own command, and a reset
 * that rereads a range edited in the config file.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

public class ConsoleTests
{
    [Fact]
    public void ConsoleCommandReportsStatusResetsAndHelpsAndLeavesOtherLinesToTheGame()
    {
        Player player = TestHost.NewWorld();
        Host.CreateChest("piece_chest_wood", new Vector3(1f, 0f, 1f));
        DrawerTests.Drawer(new Vector3(1f, 0f, 0f), 5);
        DrawerTests.Drawer(new Vector3(0f, 0f, 5f), 5);
        Time.Advance(0.02f);
        Terminal terminal = Object.FindAll<Terminal>()[0];
        // Skipping the lines already in the buffer plus the first new one leaves only the lines
        // after it for comparison.
        string[] Run(string line)
        {
            int shown = terminal.m_chatBuffer.Count;
            terminal.m_input.text = line;
            terminal.InputText();
            return terminal.m_chatBuffer.Skip(shown + 1).ToArray();
        }

        // The chest at about 1.4 m and the drawers at 1 m and 5 m are all in range: 1 chest + 2
        // drawers = 3.
        string[] status = { "Sources in range of the player: 3 (1 chest, 2 drawers)", "Item Drawers API: resolved" };
        Assert.Equal(status, Run("cfdac status"));
        Assert.Equal(status, Run("CraftFromDrawersAndChests Status"));
        Player.m_localPlayer = null;
        Assert.Equal("Sources in range: unknown (no player is loaded)", Run("CFDAC status")[0]);
        Player.m_localPlayer = player;
        string[] help = Run("cfdac");
        Assert.StartsWith("Usage: craftfromdrawersandchests (alias: cfdac) <status|reset>", help[0]);
        Assert.Equal(help, Run("cfdac bogus"));
        // Plain "help" is not this command's, so only the game's own reply appears.
        Assert.Equal(new[] { "help - this list; clear - clears the console" }, Run("help"));

        // A range edited on disk takes effect; the tracked chest is forgotten until a chest awakes.
        TestHost.Set("1 - Server", "Maximum range", 10f);
        string file = Path.Combine(TestHost.ConfigFolder, "TordeRex.CraftFromDrawersAndChests.cfg");
        File.WriteAllText(file, File.ReadAllText(file).Replace("Maximum range = 10", "Maximum range = 2"));
        Assert.Equal(new[] { Logic.ConsoleCommandRules.ResetMessage }, Run("cfdac reset"));
        Time.Advance(0.02f);
        // At range 2, the drawer 5 m away drops out and only the one at 1 m counts.
        Assert.Equal("Sources in range of the player: 1 (0 chests, 1 drawer)", Run("cfdac status")[0]);
        Host.CreateChest("piece_chest_wood", new Vector3(0f, 0f, 1f));
        Time.Advance(0.02f);
        Assert.Equal("Sources in range of the player: 2 (1 chest, 1 drawer)", Run("cfdac status")[0]);
    }
}
