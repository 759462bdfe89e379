/*
 * Binds every setting of the mod into the BepInEx config file as admin-only entries and copies
 * their values into one shared FeatureFlags object that the rest of the mod reads. Init must run
 * first: it creates Flags, binds the entries and subscribes to Jotunn's synchronisation event, and
 * ReadInto then dereferences those entries, which stay null until bound. After that, two paths
 * keep Flags current. Each entry's SettingChanged event handles local edits, and RefreshFlags
 * handles a server push; both re-read every entry into the same Flags instance. The three colours
 * bypass Flags and are read from their entries through getters.
 */
using BepInEx.Configuration;
using CraftFromDrawersAndChests.Logic;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CraftFromDrawersAndChests {
    public static class PluginConfig {
    // Config file
    public static ConfigFile File;

    // Current values of all settings
    public static FeatureFlags Flags;

    // @formatter:off
    private static readonly bool ForceDebugForDiagnostics = false;

    // Private variables used for config
    private static ConfigEntry<bool> _modEnabled = null;
    /// <summary>
    /// Bound last in Init, under its own "9 - Debug" section, but still admin-only like every other
    /// entry because Bind sets that flag for all of them.
    /// </summary>
    private static ConfigEntry<bool> _isDebug = null;

    // Key binds
    private static ConfigEntry<float> _maxRange = null;
    /// <summary>
    /// Key settings hold Unity key names as plain strings and are copied to Flags unparsed, so a
    /// misspelt name is not rejected here.
    /// </summary>
    private static ConfigEntry<string> _pullItemsKey = null;
    /// <summary>
    /// May name a combination: StorageToggle splits it, requires every name but the last to be held
    /// and fires on the last name's key-down, so "left shift + e" needs shift held at the moment e
    /// is pressed.
    /// </summary>
    private static ConfigEntry<string> _toggleStorageKey = null;
    private static ConfigEntry<string> _preventModKey = null;
    private static ConfigEntry<string> _fillAllModKey = null;
    /// <summary>
    /// Inverts the meaning of the prevent key: false means holding it suppresses pulling, true
    /// means holding it is what enables pulling.
    /// </summary>
    private static ConfigEntry<bool> _switchPrevent = null;

    // Misc features
    private static ConfigEntry<bool> _enableChests = null;
    private static ConfigEntry<bool> _enableDrawers = null;
    private static ConfigEntry<bool> _leaveOne = null;
    private static ConfigEntry<bool> _pullByDistance = null;
    private static ConfigEntry<bool> _pullFuel = null;
    private static ConfigEntry<bool> _pullOre = null;
    private static ConfigEntry<bool> _pullCooking = null;
    /// <summary>
    /// Both disallow lists are single comma-separated strings of prefab names, copied to Flags
    /// verbatim and not parsed here.
    /// </summary>
    private static ConfigEntry<string> _fuelDisallowTypes = null;
    private static ConfigEntry<string> _oreDisallowTypes = null;

    // HUD
    private static ConfigEntry<string> _resourceString = null;
    private static ConfigEntry<string> _pulledMessage = null;
    private static ConfigEntry<Color> _flashColor = null;
    private static ConfigEntry<Color> _unFlashColor;
    private static ConfigEntry<string> _blockedHintSuffix = null;
    private static ConfigEntry<Color> _blockedColor;
    private static ConfigEntry<bool> _blockedMessage = null;

    // Special container types
    private static ConfigEntry<bool> _ignoreShipContainers = null;
    private static ConfigEntry<bool> _ignoreWagonContainers = null;
    private static ConfigEntry<bool> _ignoreWoodChests = null;
    private static ConfigEntry<bool> _ignorePrivateChests = null;
    private static ConfigEntry<bool> _ignoreBlackMetalChests = null;
    private static ConfigEntry<bool> _ignoreReinforcedChests = null;

    // Getters...
    public static Color FlashColor => _flashColor.Value;
    /// <summary>
    /// These getters read the entries directly, so a local change or server sync shows at once
    /// without going through Flags, but they throw a NullReferenceException if used before Init has
    /// bound the entries.
    /// </summary>
    public static Color UnFlashColor => _unFlashColor.Value;
    public static Color BlockedColor => _blockedColor.Value;
    // @formatter:on

    public static void Init(ConfigFile config) {
      // Each call to Init replaces Flags with a fresh FeatureFlags whose fields keep that type's
      // own defaults until ReadInto runs; Plugin.Awake calls ReadInto right after Init to fill it.
      File = config;
      Flags = new FeatureFlags();

      // Bind every entry to its private field
      _modEnabled =
          Bind(config, "1 - Server", "Enable mod", true, "Enable this mod.");

      // The default only seeds a new config file: BepInEx returns the value already stored under
      // this section and key, so changing ConfigModel.DefaultMaxRange does not alter an existing
      // file.
      _maxRange =
          Bind(config,
               "1 - Server",
               "Maximum range",
               ConfigModel.DefaultMaxRange,
               "The maximum distance at which storage is used. Measured from "
                   + "the player, or from the station for the fuel, ore and "
                   + "cooking features. 0 or less means unlimited, matching "
                   + "CraftFromContainers.");

      _enableChests =
          Bind(config, "1 - Server", "Enable chests", true,
               "Pull from vanilla chests.");

      _enableDrawers =
          Bind(config, "1 - Server", "Enable drawers", true,
               "Pull from KG Item Drawers drawers.");

      _leaveOne =
          Bind(config, "1 - Server", "Leave one", false,
               "Always leave the last item of each type in the source.");

      _pullByDistance =
          Bind(config, "1 - Server", "Pull by distance", false,
               "Pull from the nearest storage first.");

      _pullFuel =
          Bind(config, "1 - Server", "Pull fuel", true,
               "Let the mod feed fuel to fireplaces, smelters and shield "
                   + "generators.");

      _pullOre =
          Bind(config, "1 - Server", "Pull ore", true,
               "Let the mod feed ore to smelters.");

      _pullCooking =
          Bind(config, "1 - Server", "Pull cooking", true,
               "Let the mod feed cooking ingredients to cooking stations.");

      // Both disallow lists share the same default, so fuel and ore feeding each start out
      // excluding RoundLog and FineWood until edited.
      _fuelDisallowTypes =
          Bind(config,
               "1 - Server",
               "Fuel disallow types",
               "RoundLog,FineWood",
               "Item prefab names that may not be used as fuel, "
                   + "comma-separated.");

      _oreDisallowTypes =
          Bind(config,
               "1 - Server",
               "Ore disallow types",
               "RoundLog,FineWood",
               "Item prefab names that may not be used as ore, "
                   + "comma-separated.");

      // The format string reaches Flags as written; with "{0}/{1}", 3 available and 5 required
      // would read "3/5".
      _resourceString =
          Bind(config,
               "1 - Server",
               "Resource string",
               "{0}/{1}",
               "Format used for the required/available resource readout; {0} "
                   + "is available and {1} is required. Empty leaves it at the "
                   + "default.");

      _pulledMessage =
          Bind(config,
               "1 - Server",
               "Pulled message",
               "Pulled items to inventory",
               "HUD message shown after pulling items into the inventory. "
                   + "Empty disables it.");

      _flashColor =
          Bind(config,
               "1 - Server",
               "Flash color",
               Color.yellow,
               "Colour the resource readout flashes when the materials come "
                   + "from storage.");
      _unFlashColor =
          Bind(config,
               "1 - Server",
               "Unflash color",
               Color.white,
               "Colour the resource readout alternates with while flashing. "
                   + "Set both colours equal to disable the flash.");

      // The default suffix starts with a space so it stays apart from the amount text it is
      // appended to, giving for example "3/5 *".
      _blockedHintSuffix =
          Bind(config,
               "1 - Server",
               "Blocked hint suffix",
               " *",
               "Appended to a requirement's amount text when its shortfall is "
                   + "only in storage that is switched off or locked. Empty "
                   + "leaves the numbers bare; the colour still applies.");

      _blockedColor =
          Bind(config,
               "1 - Server",
               "Blocked color",
               new Color(1f, 0.647f, 0f),
               "Colour of a requirement's readout when its shortfall is "
                   + "only in storage that is switched off or locked.");

      _blockedMessage =
          Bind(config,
               "1 - Server",
               "Blocked message",
               true,
               "Show a one-off message naming an ingredient that is nearby "
                   + "but held in storage that is switched off or locked.");

      _ignoreShipContainers =
          Bind(config,
               "1 - Server",
               "Ignore ship containers",
               false,
               "Ignore chests aboard ships.");

      _ignoreWagonContainers =
          Bind(config,
               "1 - Server",
               "Ignore wagon containers",
               false,
               "Ignore chests aboard carts.");

      _ignoreWoodChests =
          Bind(config, "1 - Server", "Ignore wood chests", false,
               "Ignore wood chests.");

      _ignorePrivateChests =
          Bind(config, "1 - Server", "Ignore private chests", false,
               "Ignore private chests.");

      _ignoreBlackMetalChests =
          Bind(config, "1 - Server", "Ignore black metal chests", false,
               "Ignore black metal chests.");

      _ignoreReinforcedChests =
          Bind(config, "1 - Server", "Ignore reinforced chests", false,
               "Ignore reinforced chests.");

      // Keys sit in their own section, yet Bind marks them admin-only too, so when Jotunn
      // synchronises config from a server these key choices come from the server as well.
      _pullItemsKey =
          Bind(config, "2 - Keys", "Pull items key", "left ctrl",
               "Held key that pulls a recipe's ingredients into the inventory. "
                   + "Use a Unity key name.");

      _toggleStorageKey =
          Bind(config,
               "2 - Keys",
               "Toggle storage key",
               "x",
               "Pressed to toggle a hovered storage on or off. The crosshair "
                   + "decides what it applies to, so a single key is usual and "
                   + "a movement key must never be used: it would toggle "
                   + "whatever you look at while walking. A combination such "
                   + "as \"left shift + e\" also works - every name but the "
                   + "last is held, and the last is pressed. Empty leaves the "
                   + "toggle unbound.");

      _preventModKey =
          Bind(config, "2 - Keys", "Prevent mod key", "left alt",
               "Held key that suppresses this mod's pulling. Use a Unity key "
                   + "name.");

      _fillAllModKey =
          Bind(config, "2 - Keys", "Fill all mod key", "left shift",
               "Held key that asks storage for a station's whole remaining "
                   + "capacity instead of a single item, taking as much of it "
                   + "as the storage can supply. Use a Unity key name.");

      _switchPrevent =
          Bind(config, "2 - Keys", "Switch prevent", false,
               "If true, holding the prevent key enables this mod's pulling "
                   + "instead of suppressing it.");

      _isDebug =
          Bind(config, "9 - Debug", "Debug", false, "Print debug messages to the log.");

      // After Jotunn writes synchronised server values into the local entries, this handler
      // re-reads all of them; subscribing last means every entry is already bound before it can
      // fire.
      SynchronizationManager.OnConfigurationSynchronized +=
          RefreshFlags;
    }

    // Copy all values from a configs into a plugin flags
    public static void ReadInto(FeatureFlags flags) {

      // Server (admin only)
      flags.ModEnabled = _modEnabled.Value;
      // ReadInto needs Init to have run, because every .Value here dereferences a bound entry.
      // Debug is on when either the config entry or the ForceDebugForDiagnostics field is true;
      // with that field false, the entry alone decides.
      flags.IsDebug = _isDebug.Value || ForceDebugForDiagnostics;

      flags.MaxRange = _maxRange.Value;

      // Key binds
      flags.PullItemsKey = _pullItemsKey.Value;
      // Fields are overwritten on the passed object in place, so code holding a reference to Flags
      // sees the new values without fetching it again.
      flags.ToggleStorageKey = _toggleStorageKey.Value;
      flags.PreventModKey = _preventModKey.Value;
      flags.FillAllModKey = _fillAllModKey.Value;
      flags.SwitchPrevent = _switchPrevent.Value;

      // Misc features
      flags.EnableChests = _enableChests.Value;
      flags.EnableDrawers = _enableDrawers.Value;
      flags.LeaveOne = _leaveOne.Value;
      flags.PullByDistance = _pullByDistance.Value;
      flags.PullFuel = _pullFuel.Value;
      flags.PullOre = _pullOre.Value;
      flags.PullCooking = _pullCooking.Value;
      flags.FuelDisallowTypes = _fuelDisallowTypes.Value;
      flags.OreDisallowTypes = _oreDisallowTypes.Value;

      // HUD
      flags.ResourceString = _resourceString.Value;
      flags.PulledMessage = _pulledMessage.Value;
      // No colour is copied here: FlashColor, UnFlashColor and BlockedColor are read live from
      // their entries through the getters above.
      flags.BlockedHintSuffix = _blockedHintSuffix.Value;
      flags.BlockedMessage = _blockedMessage.Value;

      // Special container types
      flags.IgnoreShipContainers = _ignoreShipContainers.Value;
      flags.IgnoreWagonContainers = _ignoreWagonContainers.Value;
      flags.IgnoreWoodChests = _ignoreWoodChests.Value;
      flags.IgnorePrivateChests = _ignorePrivateChests.Value;
      flags.IgnoreBlackMetalChests = _ignoreBlackMetalChests.Value;
      flags.IgnoreReinforcedChests = _ignoreReinforcedChests.Value;
    }

    // Event handler: pull values from the config files and update the global
    // flags after a server synchronisation.
    private static void RefreshFlags(object sender,
                                 ConfigurationSynchronizationEventArgs e) {
      // Writes into Flags without a null check, relying on Init having assigned Flags before it
      // subscribed this handler.
      ReadInto(Flags);
    }

    // Bind a new config file to a variable
    private static ConfigEntry<T> Bind<T>(ConfigFile config,
                                          string section,
                                          string key,
                                          T defaultValue,
                                          string description) {

      // Create a new ConfigEntry
      ConfigEntry<T> entry = config.Bind(
          section,
          key,
          defaultValue,
          new ConfigDescription(
              description,
              null /* No range */,
              new ConfigurationManagerAttributes { IsAdminOnly = true}));

      // Every entry gets this hook, so a change to any single setting re-copies all of them into
      // Flags rather than just the changed field.
      entry.SettingChanged += OnSettingChanged;
      return entry;
    }
    private static void
    OnSettingChanged(object sender, EventArgs e) {
      // Flags is read once into a local so the null check and the ReadInto call act on the same
      // object.
      FeatureFlags flags = Flags;
      if (flags != null) {
        ReadInto(flags);
      }
    }
  }
}
