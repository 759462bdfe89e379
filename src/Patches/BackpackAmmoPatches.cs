using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using CraftFromDrawersAndChests.Logic;
using HarmonyLib;
using UnityEngine;

namespace CraftFromDrawersAndChests.Patches
{
    // Reads ammunition out of an equipped Adventure Backpacks backpack when the player's own
    // inventory has none. The backpack is a wearable storage container, so what it holds can be
    // used to fire a bow or crossbow.
    //
    // Both the inventory reader and the backpack API are resolved by reflection rather than
    // referenced, so the mod does not depend on which build of Adventure Backpacks is installed.
    [HarmonyPatch]
    internal static class BackpackAmmoPatches
    {
        private const string BackpackGuid = "vapok.mods.adventurebackpacks";
        private const string BackpackApiTypeName = "AdventureBackpacks.API.ABAPI";

        private static MethodBase getAmmoItemMethod;
        private static MethodInfo tryGetBackpack;
        private static int prepared;

        // Shared with sibling patch classes, so the resolution runs only once.
        internal static bool EnsurePrepared()
        {
            if (prepared == 0)
            {
                // Tri-state: 0 not yet tried, 1 resolved, 2 failed. A failure is cached too, so
                // the warning is logged once and resolution is never retried.
                prepared = Resolve() ? 1 : 2;
            }
            return prepared == 1;
        }

        /// <summary>
        /// Returning false makes Harmony skip this patch class entirely when the add-on or its API
        /// is absent.
        /// </summary>
        [HarmonyPrepare]
        private static bool Prepare() => EnsurePrepared();

        internal static Inventory BackpackFor(Player player) => EquippedBackpack(player);

        internal static void Trace(FeatureFlags flags, string message) => Debug(flags, message);

        internal static string PrefabLabel(ItemDrop.ItemData item, string fallback)
        {
            // The label prefers the prefab name, then the shared display name, then the caller's
            // fallback.
            if (item != null && item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name;
            }
            return item != null && item.m_shared != null ? item.m_shared.m_name : fallback;
        }

        private static bool Resolve()
        {
            // No warning here: the add-on not being installed is the normal case.
            if (!Chainloader.PluginInfos.ContainsKey(BackpackGuid))
            {
                return false;
            }

            getAmmoItemMethod = AccessTools.Method(
                typeof(Inventory),
                "GetAmmoItem",
                new Type[] { typeof(string), typeof(string) });

            Type backpackApi = AccessTools.TypeByName(BackpackApiTypeName);
            tryGetBackpack = backpackApi != null
                ? AccessTools.Method(
                    backpackApi,
                    "TryGetEquippedBackpackInventory",
                    new Type[] { typeof(Player), typeof(Inventory).MakeByRefType() })
                : null;

            // Either member missing means the installed build does not match, and all backpack
            // patches stay off.
            if (getAmmoItemMethod == null || tryGetBackpack == null || !tryGetBackpack.IsStatic)
            {
                LogWarning(
                    "CraftFromDrawersAndChests: Adventure Backpacks was found but its backpack API " +
                    "could not be resolved, so ammunition in a backpack will not be usable for a " +
                    "bow or crossbow by this mod. (expected Inventory.GetAmmoItem(string,string) and " +
                    "ABAPI.TryGetEquippedBackpackInventory(Player, out Inventory))");
                return false;
            }

            return true;
        }

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod() => getAmmoItemMethod;

        // Patches the reader rather than each caller, so every path that asks the player's
        // inventory for ammunition sees what the backpack holds.
        [HarmonyPostfix]
        private static void GetAmmoItemPostfix(
            Inventory __instance,
            string ammoName,
            string matchPrefabName,
            ref ItemDrop.ItemData __result)
        {
            // A null result is the only case handled. When the postfix runs again for the
            // backpack's own GetAmmoItem call, the player-inventory check below stops it, because
            // that instance is not the player's inventory.
            if (__result != null || __instance == null || string.IsNullOrEmpty(ammoName))
            {
                return;
            }

            FeatureFlags flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return;
            }

            if (!PullKeyPatches.AllowByKey())
            {
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory())
            {
                return;
            }

            Inventory backpack = EquippedBackpack(player);
            if (backpack == null)
            {
                return;
            }

            // Only a backpack answer is added. The player's own stack still wins when both hold
            // the ammo, because this postfix never overrides a non-null result. An empty backpack
            // contains nothing, so it answers null and the vanilla "no ammo" behaviour stands.
            __result = backpack.GetAmmoItem(ammoName, matchPrefabName);

            if (__result != null && loggedAnswers.Add(ammoName))
            {
                Debug(
                    flags,
                    "Backpack ammo: answering '" + PrefabLabel(__result, ammoName) +
                    "' from the equipped backpack (" + __result.m_stack + "x there). " +
                    "Logged once per ammo type.");
            }
        }

        /// <summary>
        /// Never cleared, so each ammo name is logged at most once per session, whichever backpack
        /// answered.
        /// </summary>
        private static readonly HashSet<string> loggedAnswers = new HashSet<string>();

        private static Inventory EquippedBackpack(Player player)
        {
            if (tryGetBackpack == null)
            {
                return null;
            }

            object[] args = new object[] { player, null };
            try
            {
                // The instance argument is null, which is why Resolve requires the method to be
                // static. The out Inventory is written back into args[1].
                object returned = tryGetBackpack.Invoke(null, args);
                // Any non-bool return counts as not found, so args[1] is ignored unless the API
                // reports success.
                bool found = returned is bool && (bool)returned;
                return found ? args[1] as Inventory : null;
            }
            catch (Exception ex)
            {
                LogWarning(
                    "CraftFromDrawersAndChests: Adventure Backpacks' backpack could not be read, " +
                    "so backpack ammunition is not used for this shot: " + ex.Message);
                return null;
            }
        }

        private static void Debug(FeatureFlags flags, string message)
        {
            if (flags != null && flags.IsDebug)
            {
                Plugin.Log.LogInfo(message);
            }
        }

        private static void LogWarning(string message)
        {
            Plugin.Log.LogWarning(message);
        }
    }

    // Removes ammunition from the backpack when that is where it came from: the item is not in
    // the local player's own inventory but is in the equipped backpack.
    [HarmonyPatch]
    internal static class BackpackAmmoRemovePatches
    {
        [HarmonyPrepare]
        private static bool Prepare() => BackpackAmmoPatches.EnsurePrepared();

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Inventory), "RemoveItem", new Type[] { typeof(ItemDrop.ItemData), typeof(int) });
        }

        [HarmonyPrefix]
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int amount, ref bool __result)
        {
            if (item == null || amount <= 0 || __instance == null)
            {
                return true;
            }

            FeatureFlags flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return true;
            }

            if (!PullKeyPatches.AllowByKey())
            {
                return true;
            }

            Player player = Player.m_localPlayer;
            if (player == null || __instance != player.GetInventory())
            {
                return true;
            }

            bool onBody = __instance.ContainsItem(item);
            // Ammo carried on the body always goes through vanilla removal.
            if (onBody)
            {
                return true;
            }

            Inventory backpack = BackpackAmmoPatches.BackpackFor(player);
            if (backpack == null)
            {
                return true;
            }

            bool inBackpack = backpack.ContainsItem(item);
            if (!BackpackAmmoRules.ShouldSpendFromBackpack(onBody, inBackpack))
            {
                return true;
            }

            string ammoName = item.m_shared != null ? item.m_shared.m_name : null;
            string label = BackpackAmmoPatches.PrefabLabel(item, ammoName);
            // Counts every quality (-1), so the log shows the real drop. Example: 20 arrows
            // before, amount 1, after 19, logged as "spent 1x ... (19 left there)". A missing name
            // gives 0 and 0.
            int before = string.IsNullOrEmpty(ammoName) ? 0 : backpack.CountItems(ammoName, -1, false);

            // The backpack's own RemoveItem runs this prefix again, but that instance is not the
            // player's inventory, so it falls through to vanilla.
            __result = backpack.RemoveItem(item, amount);

            if (__result)
            {
                int after = string.IsNullOrEmpty(ammoName) ? 0 : backpack.CountItems(ammoName, -1, false);
                BackpackAmmoPatches.Trace(
                    flags,
                    "Backpack ammo: spent " + (before - after) + "x '" + label +
                    "' from the equipped backpack (" + after + " left there).");
            }

            // Skips vanilla removal on the player's inventory, which does not hold the item;
            // __result carries the backpack's answer.
            return false;
        }
    }

    // Lets the local player equip ammunition that the inventory lookup found in the backpack
    // rather than in the player's own inventory.
    [HarmonyPatch]
    internal static class BackpackAmmoEquipPatches
    {
        [HarmonyPrepare]
        private static bool Prepare() => BackpackAmmoPatches.EnsurePrepared();

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Attack), "EquipAmmoItem", new Type[] { typeof(Humanoid), typeof(ItemDrop.ItemData) });
        }

        /// <summary>
        /// Parameters are bound by position (__0, __1), not by name.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(Humanoid __0, ItemDrop.ItemData __1, ref bool __result)
        {
            Player player = __0 as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return true;
            }

            if (__1 == null || __1.m_shared == null || string.IsNullOrEmpty(__1.m_shared.m_ammoType))
            {
                return true;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return true;
            }

            // This call passes through the postfix, so it can return an item that lives only in
            // the backpack.
            ItemDrop.ItemData ammoItem = inventory.GetAmmoItem(__1.m_shared.m_ammoType, null);
            if (ammoItem == null || inventory.ContainsItem(ammoItem))
            {
                return true;
            }

            // The item is not in the player's inventory, so vanilla's equip step is skipped and
            // success is reported. The attack then proceeds with the backpack stack.
            __result = true;
            return false;
        }
    }
}
