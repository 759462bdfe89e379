/*
 * Loads a fresh world and checks the start-up output. The settings file must have a "name = " line
 * for every setting, and one patch report must name each patched game method, with no zero-patch
 * or error lines.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace CraftFromDrawersAndChests.Tests;

public class StartTests
{
    [Fact]
    public void LoadingWritesEverySettingAndReportsThePatchedGameMethods()
    {
        TestHost.NewWorld();

        string file = File.ReadAllText(Path.Combine(TestHost.ConfigFolder, "TordeRex.CraftFromDrawersAndChests.cfg"));
        // Every public constant string of ConfigModel counts as a setting name, except the section
        // and default constants and the ZDO key.
        foreach (var setting in typeof(Logic.ConfigModel).GetFields()
                     .Where(f => f.IsLiteral && f.FieldType == typeof(string) && !f.Name.StartsWith("Section") && !f.Name.StartsWith("Default") && f.Name != "ZdoKey"))
        {
            Assert.Contains(setting.GetValue(null) + " = ", file);
        }
        string report = Assert.Single(TestHost.Log, l => l.Contains("Harmony patched"));
        foreach (string method in new[] { "InventoryGui.DoCrafting", "Player.ConsumeResources", "Player.HaveRequirementItems", "Container.Awake",
                     "Terminal.InputText", "Fireplace.Interact", "Smelter.OnAddOre", "Turret.UseItem", "Player.UpdatePlacement" })
        {
            Assert.Contains(method, report);
        }
        Assert.DoesNotContain(TestHost.Log, l => l.Contains("ZERO patches") || l.Contains("[Error"));
    }
}
