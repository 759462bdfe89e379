// Stand-in for the fuel-totem mod the plug-in patches by reflection: its plugin, so the loader
// records it. The totem itself comes with the totem job.
using BepInEx;

namespace Plateautem
{
    [BepInPlugin("com.erkle64.Plateautem", "Plateautem", "1.0.0")]
    public class PlateautemPlugin : BaseUnityPlugin
    {
    }
}
