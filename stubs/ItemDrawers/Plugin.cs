// Stand-in for the item-drawers mod the plug-in reads by reflection: its plugin, so the loader
// records it. The drawers and their API are in DrawerComponent.cs.
using BepInEx;

namespace kg_ItemDrawers
{
    [BepInPlugin("kg.ItemDrawers", "ItemDrawers", "1.0.0")]
    public class ItemDrawersPlugin : BaseUnityPlugin
    {
    }
}
