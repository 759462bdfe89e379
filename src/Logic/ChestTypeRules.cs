using System;

namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// Per-object ignore decisions. Drawer eligibility is the separate enable-drawers setting.
    /// </summary>
    public class ChestTypeRules
    {
        public bool IgnoreShipContainers;
        public bool IgnoreWagonContainers;
        public bool IgnoreWoodChests;
        public bool IgnorePrivateChests;
        public bool IgnoreBlackMetalChests;
        public bool IgnoreReinforcedChests;

        /// <summary>
        /// The values are copied here, so later changes to the flags do not reach this object until
        /// it is built again.
        /// </summary>
        public static ChestTypeRules FromFlags(FeatureFlags flags)
        {
            return new ChestTypeRules
            {
                IgnoreShipContainers = flags.IgnoreShipContainers,
                IgnoreWagonContainers = flags.IgnoreWagonContainers,
                IgnoreWoodChests = flags.IgnoreWoodChests,
                IgnorePrivateChests = flags.IgnorePrivateChests,
                IgnoreBlackMetalChests = flags.IgnoreBlackMetalChests,
                IgnoreReinforcedChests = flags.IgnoreReinforcedChests,
            };
        }

        // Prefab names ship every vanilla instance with a "(Clone)" suffix appended.
        private const string WoodChestPrefix = "piece_chest_wood(";
        private const string PrivateChestPrefix = "piece_chest_private(";
        private const string BlackMetalChestPrefix = "piece_chest_blackmetal(";
        /// <summary>
        /// The opening parenthesis matters: "piece_chest(" cannot match "piece_chest_wood(" or the
        /// other chest names, so each prefix names a single type.
        /// </summary>
        private const string ReinforcedChestPrefix = "piece_chest(";

        /// <param name="objectName">The container's game object name, with any "(Clone)" suffix.</param>
        /// <param name="parentIsShip">True when the container is parented under a Ship.</param>
        /// <param name="parentIsWagon">True when the container is parented under a Wagon.</param>
        public bool IsExcluded(string objectName, bool parentIsShip, bool parentIsWagon)
        {
            // Each ignore setting checks only its own condition; the first one that matches
            // excludes the container.
            if (IgnoreShipContainers && parentIsShip)
            {
                return true;
            }

            if (IgnoreWagonContainers && parentIsWagon)
            {
                return true;
            }

            // The match is ordinal and case-sensitive. A null objectName would throw, so callers
            // must pass a non-null string; Eligibility passes an empty string in place of null.
            if (IgnoreWoodChests && objectName.StartsWith(WoodChestPrefix, StringComparison.Ordinal))
            {
                return true;
            }

            if (IgnorePrivateChests && objectName.StartsWith(PrivateChestPrefix, StringComparison.Ordinal))
            {
                return true;
            }

            if (IgnoreBlackMetalChests && objectName.StartsWith(BlackMetalChestPrefix, StringComparison.Ordinal))
            {
                return true;
            }

            if (IgnoreReinforcedChests && objectName.StartsWith(ReinforcedChestPrefix, StringComparison.Ordinal))
            {
                return true;
            }

            return false;
        }
    }
}
