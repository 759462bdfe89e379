/*
 * Plain mutable bag of the mod's settings: enable switches, range, key strings, pull categories,
 * message texts and ignore filters. It holds no logic of its own.
 */
namespace CraftFromDrawersAndChests.Logic;

public sealed class FeatureFlags
{
    public bool ModEnabled { get; set; }
    public bool IsDebug { get; set; }

    public float MaxRange { get; set; }

    public string PullItemsKey { get; set; }
    public string ToggleStorageKey { get; set; }
    public string PreventModKey { get; set; }
    public string FillAllModKey { get; set; }

    public bool SwitchPrevent { get; set; }

    public bool EnableChests { get; set; }
    public bool EnableDrawers { get; set; }

    public bool LeaveOne { get; set; }
    public bool PullByDistance { get; set; }

    public bool PullFuel { get; set; }
    public bool PullOre { get; set; }
    public bool PullCooking { get; set; }
    public string FuelDisallowTypes { get; set; }
    public string OreDisallowTypes { get; set; }

    /// <summary>
    /// PullKeyRules.ResourceAmountText reads a string like this as a format, with {0} the available
    /// and {1} the required amount; blank or malformed text yields only the required count.
    /// </summary>
    public string ResourceString { get; set; }
    public string PulledMessage { get; set; }
    public string BlockedHintSuffix { get; set; }

    public bool BlockedMessage { get; set; }

    public bool IgnoreShipContainers { get; set; }
    public bool IgnoreWagonContainers { get; set; }

    public bool IgnoreWoodChests { get; set; }
    public bool IgnorePrivateChests { get; set; }
    public bool IgnoreBlackMetalChests { get; set; }
    public bool IgnoreReinforcedChests { get; set; }
}
