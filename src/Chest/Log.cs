namespace CraftFromDrawersAndChests.Chest;

/// <summary>
/// The chest layer's log: writes through the plugin's log source once it is set, and prints
/// transpiler instructions only while the debug probe answers true.
/// </summary>
internal static class Log
{
    private static BepInEx.Logging.ManualLogSource source;
    private static System.Func<bool> debugProbe;

    internal static void Init(BepInEx.Logging.ManualLogSource log)
    {
        source = log;
    }

    internal static void SetDebugProbe(System.Func<bool> isDebug)
    {
        debugProbe = isDebug;
    }

    internal static void LogInfo(string message)
    {
        // Before Init there is nowhere to write, so the line is dropped.
        if (source != null)
        {
            source.LogInfo(message);
        }
    }

    internal static void LogCodeInstruction(string message)
    {
        // Without a probe, debug output stays off.
        if (debugProbe != null && debugProbe())
        {
            LogInfo(message);
        }
    }
}
