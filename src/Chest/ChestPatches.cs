/*
 * One-time setup for the chest layer: logging is wired from a supplied log source and debug probe,
 * and the item-drawers compatibility class is patched through Harmony only when that plugin is
 * loaded. Each entry point runs its work at most once.
 */
namespace CraftFromDrawersAndChests.Chest;

internal static class ChestPatches
{
    internal const string UpstreamName = "MultiUserChest";
    internal const string UpstreamGuid = "com.ralmezo.valheim.MultiUserChest";
    internal const string UpstreamVersion = "0.6.2";

    private const string ItemDrawersGuid = "drawerdev.itemdrawers";

    private static bool loggingReady;
    private static bool compatApplied;

    internal static void InitialiseLogging(BepInEx.Logging.ManualLogSource log, System.Func<bool> isDebug)
    {
        // A null log leaves loggingReady false, so a later call with a real log can still
        // initialise.
        if (loggingReady || log == null)
        {
            return;
        }

        loggingReady = true;
        Log.Init(log);
        Log.SetDebugProbe(isDebug);
    }

    /* The item-drawers compatibility is patched only when its plugin GUID is present. */
    internal static void ApplyCompatPatches(HarmonyLib.Harmony harmony)
    {
        if (compatApplied || harmony == null)
        {
            return;
        }

        // Set before the plugin check, so later calls return early even when the item-drawers
        // plugin was absent.
        compatApplied = true;
        if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(ItemDrawersGuid))
        {
            harmony.CreateClassProcessor(typeof(ItemDrawerCompat)).Patch();
            Log.LogInfo($"{UpstreamName} layer: item-drawers compatibility patched.");
        }
    }
}
