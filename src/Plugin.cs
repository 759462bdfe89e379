using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Chest;
using Jotunn.Utils;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Diagnostics;
using HarmonyLib;
using CraftFromDrawersAndChests.Logic;

namespace CraftFromDrawersAndChests {
  [BepInPlugin("TordeRex.CraftFromDrawersAndChests", "CraftFromDrawersAndChests", "2.2.2")]
  [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
  [BepInDependency("kg.ItemDrawers", BepInDependency.DependencyFlags.SoftDependency)]
  [BepInIncompatibility("com.maxsch.valheim.MultiUserChest")]
  [BepInIncompatibility("aedenthorn.QuickStore")]
  [BepInIncompatibility("aedenthorn.SimpleSort")]
  [BepInIncompatibility("org.bepinex.plugins.valheim.quick_stack")]
  [BepInIncompatibility("aedenthorn.CraftFromContainers")]
  [BepInIncompatibility("Azumatt.AzuCraftyBoxes")]
  [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
  [SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
  public class Plugin : BaseUnityPlugin {
    public static Plugin Instance;

    /// <summary>
    /// Reads through Instance, so any log call made before Awake sets Instance throws
    /// NullReferenceException.
    /// </summary>
    internal static ManualLogSource Log => Instance.Logger;

    public static Harmony Harmony;

    private void Awake() {
      // Must come first: Log goes through Instance, and the catch block below logs through it.
      Instance = this;
      Harmony = new Harmony("TordeRex.CraftFromDrawersAndChests");
      try {
        // Init creates Flags before it binds anything, so if a Bind throws, the catch can still
        // find Flags and switch ModEnabled off.
        PluginConfig.Init(Config);
        PluginConfig.ReadInto(PluginConfig.Flags);
      } catch (Exception e) {
        // Leave the mod disabled rather than half configured.
        if (PluginConfig.Flags != null) PluginConfig.Flags.ModEnabled = false;
        Log.LogError("CraftFromDrawersAndChests: configuration initialisation failed; the mod is being left fully disabled until this is fixed (Harmony patches are still applied, but every config-gated feature is inert). Cause: " + e);
      }
      // The storage layer logs through this entry point; the debug gate is a
      // delegate so that layer does not depend on PluginConfig.
      ChestPatches.InitialiseLogging(Log,
        () => PluginConfig.Flags != null && PluginConfig.Flags.IsDebug);
      // The assembly is passed explicitly; the patch report compares it with what the no-argument
      // PatchAll would infer.
      Harmony.PatchAll(typeof(Plugin).Assembly);
      // Runs after PatchAll as a separate step, so these patches count in the report only if they
      // were applied.
      ChestPatches.ApplyCompatPatches(Harmony);
      LogPatchReport();
    }

    // Logs every method Harmony actually patched, so a patching failure that
    // leaves every feature inert shows up in the log.
    private static void LogPatchReport() {
      List<string> patchedMethods = new List<string>();
      foreach (MethodBase method in Harmony.GetPatchedMethods()) {
        patchedMethods.Add(method.DeclaringType.Name + "." + method.Name);
      }
      // Sorted so the report lists methods in the same order on every run.
      patchedMethods.Sort();

      int patchedCount = patchedMethods.Count;

      // InferPatchAllAssembly is called from here, so the name it reports is that of
      // LogPatchReport's declaring type, not Awake's.
      Log.LogInfo($"CraftFromDrawersAndChests 2.2.2: Harmony patched {patchedCount} game method(s): {string.Join(", ", patchedMethods.ToArray())} (Harmony's no-argument PatchAll() would have inferred '{InferPatchAllAssembly()}'.)");

      if (patchedCount == 0) {
        Log.LogError("CraftFromDrawersAndChests: Harmony applied ZERO patches, so every feature is inert (no chest pulling, no drawer pulling, no per-storage switch, no console command). Nothing else in this log marks that state.");
      }
    }

    // Reproduces what Harmony.PatchAll() does when its assembly argument is
    // null: take the caller's frame and ask it for its assembly. NoInlining
    // keeps the inspected frame that of the direct caller.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string InferPatchAllAssembly() {
      try {
        // Frame 0 is this method, frame 1 is its caller.
        StackFrame caller = new StackTrace().GetFrame(1);
        // Each lookup step can come back null; each returns a marker string so the report line is
        // still written.
        if (caller == null) return "<null frame>";
        MethodBase method = caller.GetMethod();
        if (method == null) return "<null method>";
        Type type = method.ReflectedType;
        if (type == null) return "<null reflected type>";
        return type.Assembly.GetName().Name;
      } catch (Exception e) {
        // Never throws. Any failure becomes a marker inside the log line.
        return $"<threw {e.GetType().Name}>";
      }
    }
  }

}
