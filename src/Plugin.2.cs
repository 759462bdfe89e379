/*
 * Starts the plugin: on load it binds every setting through a BepInEx ConfigFile, copies their
 * values into one shared FeatureFlags object, then applies every Harmony patch in this assembly
 * and logs which game methods were patched. PluginConfig keeps the ConfigEntry objects private and
 * exposes Flags plus three colour getters. Flags is refilled in place whenever any entry's
 * SettingChanged fires or Jotunn reports a configuration synchronisation, so every holder of that
 * same object sees new values without fetching them again. Init must run before ReadInto or any
 * getter, because the entries are null until it binds them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using CraftFromDrawersAndChests.Logic;
using CraftFromDrawersAndChests.Storage;

namespace CraftFromDrawersAndChests
{
    /// <summary>
    /// BepInEx will not load this plugin without Jotunn and MultiUserChest, loads it with or
    /// without the soft drawer dependency, and refuses it when either listed incompatible plugin is
    /// present.
    /// </summary>
    [BepInPlugin("TordeRex.CraftFromDrawersAndChests", "CraftFromDrawersAndChests", "1.0.11")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("com.maxsch.valheim.MultiUserChest")]
    [BepInDependency("kg.ItemDrawers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInIncompatibility("aedenthorn.CraftFromContainers")]
    [BepInIncompatibility("Azumatt.AzuCraftyBoxes")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [SynchronizationMode(AdminOnlyStrictness.IfOnServer)]
    public class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance;
        /// <summary>
        /// Goes through Instance, so any use before Awake has run throws a NullReferenceException.
        /// </summary>
        internal static ManualLogSource Log => Instance.Logger;
        /// <summary>
        /// GetPatchedMethods on this instance returns only the methods patched under its id, which
        /// is what the report counts.
        /// </summary>
        public static Harmony Harmony;

        private void Awake()
        {
            // Assigned first because the catch block below logs through Log, which dereferences
            // Instance.
            Instance = this;
            Harmony = new Harmony("TordeRex.CraftFromDrawersAndChests");

            // A failure here does not stop startup: the patches are still applied below, but with
            // ModEnabled forced off every config-gated feature stays inert.
            try
            {
                // Init binds the entries that ReadInto reads, so this order is required; the
                // SettingChanged handlers only fire on later changes, so this first copy is what
                // fills Flags at startup.
                PluginConfig.Init(Config);
                PluginConfig.ReadInto(PluginConfig.Flags);
            }
            catch (Exception ex)
            {
                // Flags can still be null when Init failed before creating it, and writing through
                // it then would throw inside the catch.
                if (PluginConfig.Flags != null)
                    PluginConfig.Flags.ModEnabled = false;
                Log.LogError("CraftFromDrawersAndChests: configuration initialisation failed; the mod is being left fully " +
                    "disabled until this is fixed (Harmony patches are still applied, but every config-gated feature is inert). " +
                    "Cause: " + ex);
            }

            //PatchAll is given this assembly explicitly rather than letting Harmony infer the calling assembly.
            Harmony.PatchAll(typeof(Plugin).Assembly);
            // Runs after PatchAll so the report reflects what Harmony actually applied.
            LogPatchReport();
        }

        /// <summary>
        /// Records what Harmony actually applied, and logs an error when nothing was applied.
        /// </summary>
        private static void LogPatchReport()
        {
            // Each entry is written as declaring type plus method name, and the list is sorted so
            // the log line keeps the same order from run to run.
            List<string> patched = new List<string>();
            foreach (MethodBase original in Harmony.GetPatchedMethods())
                patched.Add(original.DeclaringType.Name + "." + original.Name);
            patched.Sort();

            int count = patched.Count;
            // InferPatchAllAssembly is called from LogPatchReport, so the name it reports is the
            // assembly of this class rather than that of Awake's own caller.
            Log.LogInfo($"CraftFromDrawersAndChests 1.0.11: Harmony patched {count} game method(s): {string.Join(", ", patched.ToArray())} (Harmony's no-argument PatchAll() would have inferred '{InferPatchAllAssembly()}'.)");

            // Zero means PatchAll found nothing to apply or applied nothing, and only this error
            // records that state.
            if (count == 0)
            {
                Log.LogError("CraftFromDrawersAndChests: Harmony applied ZERO patches, so every feature is inert " +
                    "(no chest pulling, no drawer pulling, no per-storage switch, no console command). " +
                    "Nothing else in this log marks that state.");
            }
        }

        /// <summary>
        /// The name of the assembly declaring the caller's frame, which is what a no-argument PatchAll() would infer.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string InferPatchAllAssembly()
        {
            // Every failure returns a placeholder string instead of throwing, so a diagnostic
            // lookup can never abort startup logging.
            try
            {
                // Frame 0 is this method itself and frame 1 is its caller; NoInlining keeps this
                // method in its own frame so index 1 stays the caller.
                StackFrame frame = new StackTrace().GetFrame(1);
                if (frame == null) return "<null frame>";
                MethodBase method = frame.GetMethod();
                if (method == null) return "<null method>";
                // ReflectedType is the type the method was obtained through, and its assembly is
                // the one reported.
                Type declaring = method.ReflectedType;
                if (declaring == null) return "<null reflected type>";
                return declaring.Assembly.GetName().Name;
            }
            catch (Exception ex) { return "<threw " + ex.GetType().Name + ">"; }
        }
    }

    /// <summary>All configuration, mapped in one place.</summary>
    public static class PluginConfig
    {
        public static ConfigFile File;
        /// <summary>
        /// One object shared by all readers; ReadInto overwrites its fields rather than replacing
        /// it, so references held elsewhere stay current.
        /// </summary>
        public static FeatureFlags Flags;

        private static ConfigEntry<bool> modEnabled;
        private static ConfigEntry<bool> isDebug;
        private static ConfigEntry<float> maxRange;
        private static ConfigEntry<string> pullItemsKey;
        private static ConfigEntry<string> toggleStorageKey;
        private static ConfigEntry<string> preventModKey;
        private static ConfigEntry<string> fillAllModKey;
        private static ConfigEntry<bool> switchPrevent;
        private static ConfigEntry<bool> enableChests;
        private static ConfigEntry<bool> enableDrawers;
        private static ConfigEntry<bool> leaveOne;
        private static ConfigEntry<bool> pullByDistance;
        private static ConfigEntry<bool> pullFuel;
        private static ConfigEntry<bool> pullOre;
        private static ConfigEntry<bool> pullCooking;
        private static ConfigEntry<string> fuelDisallowTypes;
        private static ConfigEntry<string> oreDisallowTypes;
        private static ConfigEntry<string> resourceString;
        private static ConfigEntry<string> pulledMessage;
        private static ConfigEntry<Color> flashColor;
        private static ConfigEntry<Color> unFlashColor;
        private static ConfigEntry<string> blockedHintSuffix;
        private static ConfigEntry<Color> blockedColor;
        private static ConfigEntry<bool> blockedMessage;
        private static ConfigEntry<bool> ignoreShipContainers;
        private static ConfigEntry<bool> ignoreWagonContainers;
        private static ConfigEntry<bool> ignoreWoodChests;
        private static ConfigEntry<bool> ignorePrivateChests;
        private static ConfigEntry<bool> ignoreBlackMetalChests;
        private static ConfigEntry<bool> ignoreReinforcedChests;

        /// <summary>
        /// These three colours are read straight from their entries on each access, because
        /// ReadInto does not copy any colour into Flags; they throw if read before Init.
        /// </summary>
        public static Color FlashColor => flashColor.Value;
        public static Color UnFlashColor => unFlashColor.Value;
        public static Color BlockedColor => blockedColor.Value;

        /// <summary>
        /// The numeric prefixes on the section names make alphabetical listings show server
        /// settings, then keys, then debug.
        /// </summary>
        public static void Init(ConfigFile config)
        {
            File = config;
            // A second call would replace Flags, and anything still holding the old object would
            // no longer receive updates.
            Flags = new FeatureFlags();

            modEnabled = Bind(config, "1 - Server", "Enable mod", true, "Enable this mod.");
            maxRange = Bind(config, "1 - Server", "Maximum range", 10f,
                "The maximum distance at which storage is used. Measured from the player, or from the station for the " +
                "fuel, ore and cooking features. 0 or less means unlimited, matching CraftFromContainers.");
            enableChests = Bind(config, "1 - Server", "Enable chests", true, "Pull from vanilla chests.");
            enableDrawers = Bind(config, "1 - Server", "Enable drawers", true, "Pull from KG Item Drawers drawers.");
            leaveOne = Bind(config, "1 - Server", "Leave one", false, "Always leave the last item of each type in the source.");
            pullByDistance = Bind(config, "1 - Server", "Pull by distance", false, "Pull from the nearest storage first.");
            pullFuel = Bind(config, "1 - Server", "Pull fuel", true,
                "Let the mod feed fuel to fireplaces, smelters and shield generators.");
            pullOre = Bind(config, "1 - Server", "Pull ore", true, "Let the mod feed ore to smelters.");
            pullCooking = Bind(config, "1 - Server", "Pull cooking", true, "Let the mod feed cooking ingredients to cooking stations.");
            // Stored and copied as one raw comma-separated string; ReadInto does not split or
            // validate it.
            fuelDisallowTypes = Bind(config, "1 - Server", "Fuel disallow types", "RoundLog,FineWood",
                "Item prefab names that may not be used as fuel, comma-separated.");
            oreDisallowTypes = Bind(config, "1 - Server", "Ore disallow types", "RoundLog,FineWood",
                "Item prefab names that may not be used as ore, comma-separated.");
            resourceString = Bind(config, "1 - Server", "Resource string", "{0}/{1}",
                "Format used for the required/available resource readout; {0} is available and {1} is required. " +
                "Empty leaves it at the default.");
            pulledMessage = Bind(config, "1 - Server", "Pulled message", "Pulled items to inventory",
                "HUD message shown after pulling items into the inventory. Empty disables it.");
            flashColor = Bind(config, "1 - Server", "Flash color", Color.yellow,
                "Colour the resource readout flashes when the materials come from storage.");
            unFlashColor = Bind(config, "1 - Server", "Unflash color", Color.white,
                "Colour the resource readout alternates with while flashing. Set both colours equal to disable the flash.");
            blockedHintSuffix = Bind(config, "1 - Server", "Blocked hint suffix", " *",
                "Appended to a requirement's amount text when its shortfall is only in storage that is switched off or " +
                "locked. Empty leaves the numbers bare; the colour still applies.");
            blockedColor = Bind(config, "1 - Server", "Blocked color", new Color(1f, 0.647f, 0f),
                "Colour of a requirement's readout when its shortfall is only in storage that is switched off or locked.");
            blockedMessage = Bind(config, "1 - Server", "Blocked message", true,
                "Show a one-off message naming an ingredient that is nearby but held in storage that is switched off or locked.");

            ignoreShipContainers = Bind(config, "1 - Server", "Ignore ship containers", false, "Ignore chests aboard ships.");
            ignoreWagonContainers = Bind(config, "1 - Server", "Ignore wagon containers", false, "Ignore chests aboard carts.");
            ignoreWoodChests = Bind(config, "1 - Server", "Ignore wood chests", false, "Ignore wood chests.");
            ignorePrivateChests = Bind(config, "1 - Server", "Ignore private chests", false, "Ignore private chests.");
            ignoreBlackMetalChests = Bind(config, "1 - Server", "Ignore black metal chests", false, "Ignore black metal chests.");
            ignoreReinforcedChests = Bind(config, "1 - Server", "Ignore reinforced chests", false, "Ignore reinforced chests.");

            // Key settings are kept as plain strings; the toggle key is split and passed to
            // Input.GetKey, and the caller catches the exception an unknown key name raises and
            // treats it as not pressed.
            pullItemsKey = Bind(config, "2 - Keys", "Pull items key", "left ctrl",
                "Held key that pulls a recipe's ingredients into the inventory. Use a Unity key name.");
            toggleStorageKey = Bind(config, "2 - Keys", "Toggle storage key", "x",
                "Pressed to toggle a hovered storage on or off. The crosshair decides what it applies to, so a single " +
                "key is usual and a movement key must never be used: it would toggle whatever you look at while walking. " +
                "A combination such as \"left shift + e\" also works - every name but the last is held, and the last is " +
                "pressed. Empty leaves the toggle unbound.");
            preventModKey = Bind(config, "2 - Keys", "Prevent mod key", "left alt",
                "Held key that suppresses this mod's pulling. Use a Unity key name.");
            fillAllModKey = Bind(config, "2 - Keys", "Fill all mod key", "left shift",
                "Held key that asks storage for a station's whole remaining capacity instead of a single item, taking as " +
                "much of it as the storage can supply. Use a Unity key name.");
            switchPrevent = Bind(config, "2 - Keys", "Switch prevent", false,
                "If true, holding the prevent key enables this mod's pulling instead of suppressing it.");

            isDebug = Bind(config, "9 - Debug", "Debug", false, "Print debug messages to the log.");

            // Subscribed only after Flags exists, so RefreshFlags can rely on it being non-null
            // when the server's values arrive.
            SynchronizationManager.OnConfigurationSynchronized += RefreshFlags;
        }

        /// <summary>
        /// Copies every configured value into the given flags object. Called at startup, after a server
        /// synchronisation and whenever a setting changes.
        /// </summary>
        public static void ReadInto(FeatureFlags flags)
        {
            // Throws if flags is null or the entries are not yet bound; OnSettingChanged guards
            // the first case and Awake's catch absorbs the second.
            flags.ModEnabled = modEnabled.Value;
            flags.IsDebug = isDebug.Value;
            flags.MaxRange = maxRange.Value;
            flags.PullItemsKey = pullItemsKey.Value;
            flags.ToggleStorageKey = toggleStorageKey.Value;
            flags.PreventModKey = preventModKey.Value;
            flags.FillAllModKey = fillAllModKey.Value;
            flags.SwitchPrevent = switchPrevent.Value;
            flags.EnableChests = enableChests.Value;
            flags.EnableDrawers = enableDrawers.Value;
            flags.LeaveOne = leaveOne.Value;
            flags.PullByDistance = pullByDistance.Value;
            flags.PullFuel = pullFuel.Value;
            flags.PullOre = pullOre.Value;
            flags.PullCooking = pullCooking.Value;
            flags.FuelDisallowTypes = fuelDisallowTypes.Value;
            flags.OreDisallowTypes = oreDisallowTypes.Value;
            flags.ResourceString = resourceString.Value;
            flags.PulledMessage = pulledMessage.Value;
            flags.BlockedHintSuffix = blockedHintSuffix.Value;
            flags.BlockedMessage = blockedMessage.Value;
            flags.IgnoreShipContainers = ignoreShipContainers.Value;
            flags.IgnoreWagonContainers = ignoreWagonContainers.Value;
            flags.IgnoreWoodChests = ignoreWoodChests.Value;
            flags.IgnorePrivateChests = ignorePrivateChests.Value;
            flags.IgnoreBlackMetalChests = ignoreBlackMetalChests.Value;
            flags.IgnoreReinforcedChests = ignoreReinforcedChests.Value;
        }

        /// <summary>
        /// Ignores the event arguments and re-reads every entry, so whatever values the
        /// synchronisation changed end up in Flags.
        /// </summary>
        private static void RefreshFlags(object sender, ConfigurationSynchronizationEventArgs e)
        {
            ReadInto(Flags);
        }

        /// <summary>
        /// Every entry gets the same SettingChanged handler, so a change to any single value
        /// re-copies all of them into Flags.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(ConfigFile config, string section, string key, T defaultValue, string description)
        {
            //IsAdminOnly syncs every value to clients without granting them the ability to change it.
            ConfigEntry<T> entry = config.Bind(section, key, defaultValue, new ConfigDescription(description, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            entry.SettingChanged += OnSettingChanged;
            return entry;
        }

        private static void OnSettingChanged(object sender, EventArgs e)
        {
            // Read into a local once; ReadInto does not accept null, so a change arriving while
            // Flags is unset is simply ignored.
            FeatureFlags flags = Flags;
            if (flags != null) ReadInto(flags);
        }
    }
}
