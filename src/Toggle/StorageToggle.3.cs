using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using CraftFromDrawersAndChests.Logic;
using CraftFromDrawersAndChests.Storage;

namespace CraftFromDrawersAndChests.Toggle
{
    /// <summary>
    /// Per-storage on/off switch via the ToggleStorageKey, stored as a flag on the storage's ZDO.
    /// </summary>
    public static class StorageToggle
    {
        /// <summary>
        /// This key string is stored on ZDOs in the world; renaming it drops every saved switch
        /// state.
        /// </summary>
        public static readonly int ZdoHash = StringExtensionMethods.GetStableHashCode("CFDAC_NoPull");

        public static bool IsOff(ZNetView view)
        {
            ZDO zdo = view != null ? view.GetZDO() : null;
            // A missing flag reads as false, so storage is on until it is switched off.
            return zdo != null && zdo.GetBool(ZdoHash, false);
        }

        /// <summary>
        /// Flips a storage's off flag, claiming ownership of its view first.
        /// </summary>
        public static void Flip(ZNetView view)
        {
            if (view == null)
                return;

            // Ownership is claimed before writing so this client is the one allowed to change the
            // ZDO.
            view.ClaimOwnership();

            ZDO zdo = view.GetZDO();
            if (zdo == null)
                return;

            // Each call inverts the stored value, so two presses in one frame would cancel each
            // other out.
            zdo.Set(ZdoHash, !zdo.GetBool(ZdoHash, false));
        }

        public static string HoverSuffix(bool off)
        {
            return ToggleRules.HoverSuffix(off);
        }

        /// <summary>The full appended hover text: state line plus the toggle hint.</summary>
        public static string HoverText(ZNetView view)
        {
            return view == null ? string.Empty : HoverSuffix(IsOff(view)) + ToggleHint();
        }

        public static string ToggleHint()
        {
            FeatureFlags flags = PluginConfig.Flags;
            return ToggleRules.ToggleHint(flags != null ? flags.ToggleStorageKey : null);
        }

        /// <summary>
        /// True when every part of the configured toggle key but the last is held and the last is pressed this frame.
        /// </summary>
        public static bool IsToggleKeyPressed()
        {
            FeatureFlags flags = PluginConfig.Flags;
            string[] parts = ToggleRules.SplitKeys(flags != null ? flags.ToggleStorageKey : null);
            // An empty or unset key binding gives no parts and leaves the toggle unbound.
            if (parts.Length == 0)
                return false;

            try
            {
                //the last part is the one pressed
                for (int i = 0; i < parts.Length - 1; i++)
                {
                    if (!Input.GetKey(parts[i]))
                        return false;
                }
                return Input.GetKeyDown(parts[parts.Length - 1]);
            }
            catch
            {
                // Input throws on a name Unity does not know; a bad binding then reads as "not
                // pressed" instead of failing every frame.
                return false;
            }
        }
    }

    /// <summary>
    /// Appends the switch state to chest hover text and flips the switch on the crosshair's target.
    /// </summary>
    [HarmonyPatch]
    internal static class TogglePatches
    {
        [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
        [HarmonyPostfix]
        private static void ContainerGetHoverTextPostfix(Container __instance, ref string __result)
        {
            AppendState(Storage.VanillaChestSource.ViewOf(__instance), ref __result);
        }

        [HarmonyPatch(typeof(Player), "Update")]
        [HarmonyPostfix]
        private static void PlayerUpdatePostfix(Player __instance)
        {
            // Player.Update runs for every player, but only the local player's keys and crosshair
            // count.
            if (__instance != Player.m_localPlayer)
                return;

            if (!StorageToggle.IsToggleKeyPressed())
                return;

            // Only the crosshair target is switched, which is why a movement key must not be
            // bound.
            ZNetView view = HoveredStorageView();
            if (view != null)
                StorageToggle.Flip(view);
        }

        /// <summary>The storage's ZNetView under the crosshair, if the crosshair is actually on storage.</summary>
        private static ZNetView HoveredStorageView()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
                return null;

            GameObject hover = player.GetHoverObject();
            if (hover == null)
                return null;

            //the hover object may be a child collider, so resolve upward to the owning storage
            Container container = hover.GetComponentInParent<Container>();
            if (container != null)
                return Storage.VanillaChestSource.ViewOf(container);

            // Checked after Container, so a chest is never treated as a drawer.
            ZNetView drawer = hover.GetComponentInParent<ZNetView>();
            if (drawer != null && DrawerApi.IsDrawer(drawer))
                return drawer;

            return null;
        }

        /// <summary>Appends the state line and the toggle hint.</summary>
        private static void AppendState(ZNetView view, ref string text)
        {
            if (view == null)
                return;

            text += StorageToggle.HoverText(view);
        }
    }

    /// <summary>
    /// The hover suffix on a KG Item Drawers drawer, patched only when the drawer component type is present.
    /// </summary>
    [HarmonyPatch]
    internal static class DrawerHoverTextPatch
    {
        private const string DrawerComponentFullName = "kg_ItemDrawers.DrawerComponent";

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // Without kg.ItemDrawers loaded the type is missing and the patch is skipped instead
            // of failing.
            return DrawerComponentType() != null;
        }

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            Type drawerType = DrawerComponentType();
            return drawerType != null ? AccessTools.Method(drawerType, "GetHoverText") : null;
        }

        [HarmonyPostfix]
        private static void Postfix(object __instance, ref string __result)
        {
            Component component = __instance as Component;
            ZNetView view = component != null ? component.GetComponent<ZNetView>() : null;

            // The component's view is checked again because not every DrawerComponent view has to
            // count as a drawer.
            if (view == null || !DrawerApi.IsDrawer(view))
                return;

            __result += StorageToggle.HoverText(view);
        }

        private static Type DrawerComponentType()
        {
            return AccessTools.TypeByName(DrawerComponentFullName);
        }
    }
}
