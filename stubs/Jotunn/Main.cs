// Stand-in for the mod library's own plugin: it only has to be loaded, so plugins that hard-depend
// on it ("com.jotunn.jotunn") load after it.
using BepInEx;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
    }
}
