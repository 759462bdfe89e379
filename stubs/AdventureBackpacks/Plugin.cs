// Stand-in for the backpack mod the plug-in reads by reflection: its plugin, so the loader
// records it. Its API is in API.cs, its crafting scope in Features.cs.
using BepInEx;

namespace AdventureBackpacks
{
    [BepInPlugin("vapok.mods.adventurebackpacks", "AdventureBackpacks", "1.0.0")]
    public class AdventureBackpacksPlugin : BaseUnityPlugin
    {
    }
}
