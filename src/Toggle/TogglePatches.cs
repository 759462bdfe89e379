using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

using System.Reflection.Emit;


namespace CraftFromDrawersAndChests.Toggle {
    /// <summary>Patches that surface and drive the per-storage toggle.</summary>
    [HarmonyPatch]
    internal static class TogglePatches {
	/// <summary>Hover text: state and toggle hint for vanilla chests.</summary>
	[HarmonyPatch(typeof(Container), "GetHoverText")]
	[HarmonyPostfix]
	private static void ContainerGetHoverTextPostfix(Container __instance,
						       ref string __result) {
	    // ViewOf may return null; AppendState then leaves the hover text unchanged.
	    AppendState(Storage.VanillaChestSource.ViewOf(__instance), ref __result);
	}

	/// <summary>Toggle key handler on the local player.</summary>
	[HarmonyPatch(typeof(Player), "Update")]
	[HarmonyPostfix]
	private static void PlayerUpdatePostfix(Player __instance) {
	    // Update runs for every player, but only the local player's keys and hover matter, and
	    // not while its input goes elsewhere (chat, console or a text field).
	    if (__instance != Player.m_localPlayer || !__instance.TakeInput())
		return;
	    if (!StorageToggle.IsToggleKeyPressed())
		return;

	    // Only a hovered chest or drawer is flipped. Any other hovered object is ignored.
	    var view = HoveredStorageView();
	    if (view != null)
		StorageToggle.Flip(view);
	}

	/// <summary>Storage the local player is hovering over right now, or null.</summary>
	private static ZNetView HoveredStorageView() {
	    var player = Player.m_localPlayer;
	    if (player == null)
		return null;

	    var hover = player.GetHoverObject();
	    if (hover == null)
		return null;

	    // The Container check comes first, so a chest's own view wins over any ZNetView further up
	    // the hierarchy.
	    var container = hover.GetComponentInParent<Container>();
	    if (container != null) {
		return Storage.VanillaChestSource.ViewOf(container);
	    }

	    // A ZNetView found here counts only if DrawerApi recognises it as a drawer.
	    var view = hover.GetComponentInParent<ZNetView>();
	    return view != null && Storage.DrawerApi.IsDrawer(view) ? view : null;
	}

	private static void AppendState(ZNetView view, ref string text) {
	    if (view == null)
		return;
	    text += StorageToggle.HoverText(view);
	}
    }

    /// <summary>Hover text for drawers.</summary>
    [HarmonyPatch]
    internal static class DrawerHoverTextPatch {
	private const string DrawerComponentFullName =
	    "kg_ItemDrawers.DrawerComponent";

	/// <summary>
	/// Returning false skips this patch when the drawer mod is not loaded, since it is only a soft
	/// dependency.
	/// </summary>
	[HarmonyPrepare]
	private static bool Prepare() => DrawerComponentType() != null;

	[HarmonyTargetMethod]
	private static MethodBase TargetMethod() {
	    var type = DrawerComponentType();
	    return type != null
		       ? AccessTools.Method(type, "GetHoverText")
		       : null;
	}

	[HarmonyPostfix]
	private static void Postfix(object __instance, ref string __result) {
	    // Typed as object because the drawer type is only resolved at runtime. A non-Component
	    // instance is ignored.
	    var drawer = __instance as Component;
	    var view = drawer != null ? drawer.GetComponent<ZNetView>() : null;
	    if (view == null || !Storage.DrawerApi.IsDrawer(view))
		return;
	    __result += StorageToggle.HoverText(view);
	}

	private static System.Type DrawerComponentType() =>
	    AccessTools.TypeByName(DrawerComponentFullName);
    }
}
