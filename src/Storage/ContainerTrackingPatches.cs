using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CraftFromDrawersAndChests.Storage {
    /// <summary>
    /// Maintains the live container list: a Container.Awake postfix adds
    /// containers and an OnDestroyed postfix removes them, so the world never
    /// has to be scanned.
    /// </summary>
    [HarmonyPatch(typeof(Container))]
    internal static class ContainerTrackingPatches {
	private static readonly ManualLogSource Log =
	    BepInEx.Logging.Logger.CreateLogSource(
		"CraftFromDrawersAndChests");
	private static readonly int CreatorHash =
	    StringExtensionMethods.GetStableHashCode("creator");

	/// <summary>
	/// Set on the first Awake so that a single log line confirms the tracking patch runs, whether
	/// or not that container was tracked.
	/// </summary>
	private static bool breadcrumbLogged;

	/// <summary>
	/// Every live tracked container. Members can be Unity-destroyed while the list still references them - always check for null before use.
	/// </summary>
	internal static IReadOnlyList<Container> Tracked => TrackedContainers;

	private static readonly List<Container> TrackedContainers =
	    new List<Container>();

	/// <summary>
	/// Containers already reported as rejected this session, keyed by name.
	/// Awake runs every time a chest streams in, so without this the log
	/// fills with one line per chest.
	/// </summary>
	private static readonly HashSet<string> rejectedLogged =
	    new HashSet<string>(StringComparer.Ordinal);

	/// <summary>
	/// Drops the tracked list.
	/// </summary>
	internal static void Clear() => TrackedContainers.Clear();

	[HarmonyPatch("Awake")]
	[HarmonyPostfix]
	private static void AwakePostfix(Container __instance) {
	    var view = VanillaChestSource.ViewOf(__instance);

	    // Decided before the breadcrumb, so the breadcrumb shows the same verdict that is then
	    // applied.
	    bool accepted = ShouldTrack(__instance, view);
	    if (!breadcrumbLogged) {
		breadcrumbLogged = true;

		Log.LogInfo("CraftFromDrawersAndChests: tracking patch is live; first Container.Awake was '" + ((__instance != null && __instance.gameObject != null)
					                                                                                      ? __instance.name
					                                                                                      : "<null>") +
			        "', inventory=" + (__instance != null && __instance.GetInventory() != null) +
			        ", zdo=" + (view != null && view.GetZDO() != null) +
			        " -> " + (accepted ? "tracked" : "rejected"));
	    }

	    // AddUnique guards against the same container being added twice.
	    if (accepted) AddUnique(__instance);
	    else LogRejectionOnce(__instance, view);
	}

	/// <summary>
	/// Says why a container was turned away, once per name, and only
	/// while Debug is on.
	/// </summary>
	private static void LogRejectionOnce(Container container, ZNetView view) {
	    var flags = PluginConfig.Flags;
	    if (container == null || flags == null || !flags.IsDebug)
		return;

	    var name = container.name;
	    // Add returns false for a name already reported. A null name is keyed as "<null>".
	    if (!rejectedLogged.Add(name ?? "<null>"))
		return;

	    var zdo = view != null ? view.GetZDO() : null;
	    Log.LogInfo("[chest] not tracked: '" + name + "'" + " inventory=" + (container.GetInventory() != null) + " zdo=" + (zdo != null) + " creator=" + (zdo != null ? zdo.GetLong(CreatorHash, 0) : 0L) + " insidePiece=" + InsidePiece(container) +
		        " (tracked when it has an inventory and a ZDO and either " +
		        "a piece_/Container name, a creator, or a parent Piece)");
	}

	private static bool InsidePiece(Container container) =>
	    container != null && container.GetComponentInParent<Piece>() != null;

	/// <summary>
	/// Remove does nothing for a container that was never tracked.
	/// </summary>
	[HarmonyPatch("OnDestroyed")]
	[HarmonyPostfix]
	private static void OnDestroyedPostfix(Container __instance) =>
	    TrackedContainers.Remove(__instance);

	/// <summary>
	/// Whether a container belongs in the tracked set.
	/// </summary>
	internal static bool ShouldTrack(Container container,
					 ZNetView    view) {
	    // The gameObject check also catches a Unity-destroyed container that is not yet null in
	    // C#.
	    if (container == null || container.gameObject == null)
		return false;
	    if (container.GetInventory() == null)
		return false;

	    // A container without a network view or ZDO cannot be tracked.
	    if (view == null)
		return false;

	    var zdo = view.GetZDO();
	    if (zdo == null)
		return false;

	    var containerName = container.name;
	    // The inventory and ZDO arguments are always true here, because both cases returned early
	    // above.
	    return Logic.StorageTrackingRules.ShouldTrack(container.GetInventory() != null, zdo != null, containerName, zdo != null && zdo.GetLong(CreatorHash, 0) != 0, InsidePiece(container));
	}

	private static void AddUnique(Container container) {
	    // Contains is a linear scan over the whole list on every tracked Awake.
	    if (!TrackedContainers.Contains(container))
		TrackedContainers.Add(container);
	}
    }
}
