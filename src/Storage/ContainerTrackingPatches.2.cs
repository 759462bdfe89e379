using System.Collections.Generic;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using HarmonyLib;
using UnityEngine;

namespace CraftFromDrawersAndChests.Storage
{
    /// <summary>
    /// Discovers vanilla chest (Container) storage through the Container.Awake and Container.OnDestroyed postfixes.
    /// </summary>
    [HarmonyPatch(typeof(Container))]
    internal static class ContainerTrackingPatches
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");
        /// <summary>
        /// The "creator" ZDO value is nonzero for player-built pieces; ShouldTrack uses it when the
        /// name does not match a prefix.
        /// </summary>
        private static readonly int CreatorHash = StringExtensionMethods.GetStableHashCode("creator");

        //Object name prefixes that are always tracked.
        private const string BuiltPiecePrefix = "piece_";
        private const string ContainerNamePrefix = "Container";

        /// <summary>
        /// The list keeps Unity objects; OnDestroyed removes them so destroyed chests do not stay
        /// listed.
        /// </summary>
        private static readonly List<Container> TrackedContainers = new List<Container>();

        //ONE launch breadcrumb on whether the patch runs at all.
        private static bool breadcrumbLogged;

        internal static IReadOnlyList<Container> Tracked => TrackedContainers;

        internal static void Clear()
        {
            TrackedContainers.Clear();
        }

        [HarmonyPatch(nameof(Container.Awake))]
        [HarmonyPostfix]
        private static void AwakePostfix(Container __instance)
        {
            ZNetView view = VanillaChestSource.ViewOf(__instance);
            bool track = ShouldTrack(__instance, view);

            //one breadcrumb: did the patch run, and did it classify the container
            if (!breadcrumbLogged)
            {
                // Set before logging, so the message appears only once per launch even if the log
                // call throws.
                breadcrumbLogged = true;
                Log.LogInfo("CraftFromDrawersAndChests: tracking patch is live; first Container.Awake was '" +
                    (__instance != null && __instance.gameObject != null ? __instance.name : "<null>") +
                    "', inventory=" + (__instance != null && __instance.GetInventory() != null) +
                    ", zdo=" + (view != null && view.GetZDO() != null) +
                    " -> " + (track ? "tracked" : "rejected"));
            }

            // AddUnique guards against Awake running again for a container that is already
            // tracked.
            if (track)
                AddUnique(__instance);
        }

        [HarmonyPatch(nameof(Container.OnDestroyed))]
        [HarmonyPostfix]
        private static void OnDestroyedPostfix(Container __instance)
        {
            TrackedContainers.Remove(__instance);
        }

        //A container is tracked when it has an inventory and a ZDO, and either its name carries one of the
        //prefixes above or its ZDO records a creator.
        internal static bool ShouldTrack(Container container, ZNetView view)
        {
            // The gameObject check catches a component whose object Unity has already destroyed.
            if (container == null || container.gameObject == null)
                return false;

            if (container.GetInventory() == null)
                return false;

            if (view == null)
                return false;

            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return false;

            string prefabName = container.name;

            if (prefabName != null)
            {
                if (prefabName.StartsWith(BuiltPiecePrefix, System.StringComparison.Ordinal)
                    || prefabName.StartsWith(ContainerNamePrefix, System.StringComparison.Ordinal))
                    return true;
            }

            // Containers without a matching prefix are kept only when a creator is recorded, which
            // excludes ones with a zero creator.
            return zdo.GetLong(CreatorHash, 0L) != 0L;
        }

        private static void AddUnique(Container container)
        {
            if (!TrackedContainers.Contains(container))
                TrackedContainers.Add(container);
        }
    }
}
