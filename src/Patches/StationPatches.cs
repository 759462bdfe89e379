/*
 * Feeds fuel, ore, cooking inputs and turret ammo into game stations from nearby storage by
 * running as Harmony prefixes, plus postfixes that add a Fill-all hint to hover text. Each prefix
 * checks the config, the player and the station's live capacity, which is read through private
 * members bound once by reflection. It then asks FeedStation to repeat two steps: a pull callback
 * that moves items from storage into the player's inventory, and FeedStationFromInventory, which
 * removes one unit at a time and sends it to the station by RPC. A prefix returns false, skipping
 * the vanilla method, only when at least one unit was fed. Otherwise vanilla runs as if unpatched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using CraftFromDrawersAndChests.Pull;
using HarmonyLib;
using UnityEngine;

namespace CraftFromDrawersAndChests.Patches
{
    /// <summary>
    /// Pulls ingredients from nearby storage when a station is fed. This covers fuel for
    /// campfires, smelters, wards and cooking stations, ore for smelters, cooking inputs and
    /// turret ammo. Holding the Fill-all key feeds the station up to its free space instead of
    /// adding a single unit.
    ///
    /// Private vanilla members (Smelter's GetQueueSize/GetFuel, ShieldGenerator's GetFuel,
    /// CookingStation's GetFuel, HaveDoneItem, GetFreeSlot and IsFireLit) are bound once by name.
    /// If one cannot be found, a warning is logged and stations of that kind are not fed.
    /// </summary>
    [HarmonyPatch]
    internal static class StationPatches
    {
        /// <summary>
        /// One log source shared by every warning, error and debug line in this class.
        /// </summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        /// <summary>
        /// Bound during static initialisation of this class, before any patch runs. A null here
        /// makes TryInvoke fail, so the prefix that needs the member returns true and leaves that
        /// station to vanilla.
        /// </summary>
        private static readonly MethodInfo SmelterGetQueueSize = Resolve(typeof(Smelter), "GetQueueSize");
        private static readonly MethodInfo SmelterGetFuel = Resolve(typeof(Smelter), "GetFuel");
        private static readonly MethodInfo ShieldGeneratorGetFuel = Resolve(typeof(ShieldGenerator), "GetFuel");
        private static readonly MethodInfo CookingStationGetFuel = Resolve(typeof(CookingStation), "GetFuel");
        private static readonly MethodInfo CookingStationHaveDoneItem = Resolve(typeof(CookingStation), "HaveDoneItem");
        private static readonly MethodInfo CookingStationGetFreeSlot = Resolve(typeof(CookingStation), "GetFreeSlot");
        private static readonly MethodInfo CookingStationIsFireLit = Resolve(typeof(CookingStation), "IsFireLit");

        /// <summary>
        /// Both flags are shared by all bound members, so only the first invoke failure and the
        /// first unexpected return type are ever logged, whichever member caused them.
        /// </summary>
        private static bool _invokeFailureLogged;
        private static bool _returnTypeFailureLogged;

        /// <summary>
        /// Action text passed to FillAllHint for both smelter fuel and campfire hovers, since those
        /// hover patches have no action text of their own.
        /// </summary>
        private const string AddFuelHintToken = "$piece_smelter_add";

        /// <summary>
        /// Binds a vanilla member by name. Logs a warning and returns null if it cannot be resolved.
        /// </summary>
        private static MethodInfo Resolve(Type type, string name)
        {
            MethodInfo method;
            try
            {
                // AccessTools.Method also finds non-public members. Any exception it throws is
                // turned into a logged null, so a member that cannot be bound disables only that
                // station kind and does not break type initialisation.
                method = AccessTools.Method(type, name);
            }
            catch (Exception e)
            {
                Log.LogWarning(
                    "StationPatches: resolving vanilla member " + type.Name + "." + name + "() threw; stations of this kind will not be fed from storage. " + e.Message);
                return null;
            }

            if (method == null)
            {
                Log.LogWarning(
                    "StationPatches: vanilla member " + type.Name + "." + name + "() was not found; stations of this kind will not be fed from storage.");
            }

            return method;
        }

        /// <summary>
        /// Calls a bound parameterless member on the instance. It returns false for a null member
        /// or instance and for any exception, so every caller can treat false as "leave this
        /// station to vanilla".
        /// </summary>
        private static bool TryInvoke(MethodInfo method, object instance, out object result)
        {
            result = null;
            if (method == null || instance == null)
            {
                return false;
            }

            try
            {
                // The null argument array matches the parameterless members bound above. The raw
                // boxed result is returned unchecked, and the typed wrappers below check it.
                result = method.Invoke(instance, null);
                return true;
            }
            catch (Exception e)
            {
                if (!_invokeFailureLogged)
                {
                    _invokeFailureLogged = true;
                    Log.LogWarning(
                        "StationPatches: a vanilla station member threw on invoke; affected stations will not be fed. " + e.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Only the first mismatch is logged. A null result is reported as "null" because it has no
        /// type to name.
        /// </summary>
        private static void LogUnexpectedReturnType(string expected, object actual)
        {
            if (_returnTypeFailureLogged)
            {
                return;
            }

            _returnTypeFailureLogged = true;
            Log.LogWarning(
                "StationPatches: a vanilla station member returned "
                    + (actual == null ? "null" : actual.GetType().Name)
                    + " where " + expected
                    + " was expected; affected stations will not be fed. Vanilla may have changed shape.");
        }

        /// <summary>
        /// A boxed result passes only if it is exactly an int. A null result or any other type logs
        /// once and returns false with value 0, so callers never cast a bad value.
        /// </summary>
        private static bool TryInvokeInt(MethodInfo method, object instance, out int value)
        {
            value = 0;
            object result;
            if (!TryInvoke(method, instance, out result))
            {
                return false;
            }

            if (!(result is int))
            {
                LogUnexpectedReturnType("int", result);
                return false;
            }

            value = (int)result;
            return true;
        }

        /// <summary>
        /// Same pattern as TryInvokeInt for float members such as GetFuel. A double or int return
        /// would be rejected here, not converted.
        /// </summary>
        private static bool TryInvokeFloat(MethodInfo method, object instance, out float value)
        {
            value = 0f;
            object result;
            if (!TryInvoke(method, instance, out result))
            {
                return false;
            }

            if (!(result is float))
            {
                LogUnexpectedReturnType("float", result);
                return false;
            }

            value = (float)result;
            return true;
        }

        /// <summary>
        /// Same pattern for bool members such as HaveDoneItem and IsFireLit. A failed read reports
        /// false, so callers must test the return before trusting value.
        /// </summary>
        private static bool TryInvokeBool(MethodInfo method, object instance, out bool value)
        {
            value = false;
            object result;
            if (!TryInvoke(method, instance, out result))
            {
                return false;
            }

            if (!(result is bool))
            {
                LogUnexpectedReturnType("bool", result);
                return false;
            }

            value = (bool)result;
            return true;
        }

        // =================================================================
        // Campfire fuel - Fireplace.Interact
        //
        // Pulls the fuel item when the player has none, or when Fill-all is held, up to the
        // fireplace's remaining fuel capacity. Held interactions are left to vanilla.
        // =================================================================
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        [HarmonyPrefix]
        private static bool FireplaceInteractPrefix(
            Fireplace __instance,
            Humanoid user,
            bool hold,
            ZNetView ___m_nview,
            ref bool __result)
        {
            // Returning true lets vanilla Interact run untouched. Held interactions, a missing
            // view or a missing instance are never fed from storage.
            if (__instance == null || ___m_nview == null || hold)
            {
                return true;
            }

            // Enabled returns null when the mod is off, the pull key does not allow it or fuel
            // pulling is disabled. Each of these cases leaves vanilla in charge.
            var flags = Enabled(PullSetting.Fuel);
            if (flags == null)
            {
                return true;
            }

            // Only a Player has an inventory to stage items in, so any other Humanoid falls
            // through to vanilla.
            var player = user as Player;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return true;
            }

            var fuelItem = __instance.m_fuelItem;
            if (!HasItemData(fuelItem))
            {
                return true;
            }

            // The Fill-all key state is read once here, and the same value drives the feed
            // decision, the amount and the fill variant of the pull.
            var fillAll = FillAllHeld(flags);
            if (!StationFeedRules.ShouldAttemptFeed(fillAll, inventory.HaveItem(SharedName(fuelItem))))
            {
                return true;
            }

            var nview = ___m_nview;
            var zdo = nview.GetZDO();
            // Current fuel comes straight from the synced ZDO float, with 0 used when there is no
            // ZDO, so no reflection is needed for campfires.
            var currentFuel = zdo != null ? zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f;
            var remaining = StationFeedRules.RemainingFuelCapacity(__instance.m_maxFuel, currentFuel);
            if (remaining <= 0)
            {
                return true;
            }

            // Disallow lists are matched against the game object name, not the shared item name.
            var prefab = PrefabName(fuelItem);
            if (StationFeedRules.IsDisallowedType(flags.FuelDisallowTypes, prefab))
            {
                return true;
            }

            var origin = __instance.transform.position;
            // The pull callback returns the prefab only when the pull succeeded, and null ends the
            // feed loop. The remaining-capacity callback re-reads the same ZDO each time, so the
            // check after each RPC sees the live value.
            var fed = FeedStation(
                player, inventory, nview, flags,
                StationFeedRules.FillAmount(fillAll, remaining), AddFuelRpc,
                wanted =>
                {
                    if (!PullFromStorage(player, origin, prefab, fuelItem, flags, wanted, fillAll))
                    {
                        return null;
                    }

                    return prefab;
                },
                () => FuelRemaining(__instance, () => zdo != null ? zdo.GetFloat(ZDOVars.s_fuel, 0f) : 0f));
            // __result is true only if something was fed. Returning false then skips vanilla
            // Interact. When nothing was fed, vanilla runs and produces its own outcome.
            __result = fed > 0;
            return fed <= 0;
        }

        // =================================================================
        // Smelter ore - Smelter.OnAddOre
        //
        // Only runs when no item is attached. Pulls the station's inputs, in conversion order,
        // when the player holds none of them or Fill-all is held, and feeds them up to the free
        // queue space. The fed ores are summed up in a message.
        // =================================================================
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddOre))]
        [HarmonyPrefix]
        private static bool SmelterOnAddOrePrefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ZNetView ___m_nview, ref bool __result)
        {
            // A non-null item means the player is using a specific item on the smelter. Vanilla
            // handles that path, and this patch only acts on a bare interact.
            if (__instance == null || item != null)
            {
                return true;
            }

            var flags = Enabled(PullSetting.Ore);
            if (flags == null)
            {
                return true;
            }

            var player = user as Player;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return true;
            }

            // Resolves GetQueueSize(), check for a null result before using it as an int.
            if (!TryInvokeInt(SmelterGetQueueSize, __instance, out var queueSize))
            {
                return true;
            }

            // The queue size is read once for the target amount. FeedStation later re-reads it
            // through QueueRemaining for the per-unit arrival check.
            var remaining = StationFeedRules.RemainingCapacity(__instance.m_maxOre, queueSize);
            if (remaining <= 0)
            {
                return true;
            }

            var fillAll = FillAllHeld(flags);
            // The list keeps null entries for conversions without an input. PullFirstInputs skips
            // them, and SharedName returns null for them, so they never match the inventory.
            var inputs = InputItems(__instance.m_conversion);
            if (!StationFeedRules.ShouldAttemptFeed(fillAll, InventoryHasInput(inventory, inputs)))
            {
                return true;
            }

            var origin = __instance.transform.position;
            // Filled only through the Tally callback, keyed by the prefab name FeedStation reports
            // for each batch. It is used afterwards to build the summary message.
            var fedByPrefab = new Dictionary<string, int>(StringComparer.Ordinal);
            // FeedStation pulls the first reachable input in conversion order and feeds it one
            // unit per RPC until `remaining` units were fed or nothing more can be pulled.
            var fed = FeedStation(
                player, inventory, ___m_nview, flags,
                StationFeedRules.FillAmount(fillAll, remaining), AddOreRpc,
                wanted => PullFirstInputs(player, inventory, origin, inputs, flags.OreDisallowTypes, flags, wanted, fillAll),
                () => QueueRemaining(__instance),
                (prefab, units) => Tally(fedByPrefab, prefab, units));
            if (fed > 0)
            {
                __result = true;
                // The summary is shown only when something was fed, and only here. The other
                // stations feed without a message.
                ShowFedOres(player, inputs, fedByPrefab);
            }

            return fed <= 0;
        }

        /// <summary>
        /// Builds the prefab order and display names from the station's inputs.
        /// StationFeedRules.OrderFed then orders the tally by them, and the result is shown as one
        /// top-left message. Entries whose prefab has no name fall back to the prefab key.
        /// </summary>
        private static void ShowFedOres(
            Player player,
            List<ItemDrop> inputs,
            Dictionary<string, int> fedByPrefab)
        {
            if (player == null || fedByPrefab == null || fedByPrefab.Count == 0)
            {
                return;
            }

            var prefabOrder = new List<string>();
            var nameByPrefab = new Dictionary<string, string>(StringComparer.Ordinal);
            if (inputs != null)
            {
                // Inputs without a game object name are skipped. If the same prefab appears in two
                // conversions it is added to prefabOrder twice, and its name is simply overwritten
                // with the same value.
                for (var i = 0; i < inputs.Count; i++)
                {
                    var input = inputs[i];
                    var prefab = PrefabName(input);
                    if (string.IsNullOrEmpty(prefab))
                    {
                        continue;
                    }

                    prefabOrder.Add(prefab);
                    nameByPrefab[prefab] = DisplayName(input);
                }
            }

            var byPrefab = StationFeedRules.OrderFed(fedByPrefab, prefabOrder);
            var amounts = new List<StationFeedRules.FedAmount>(byPrefab.Count);
            for (var i = 0; i < byPrefab.Count; i++)
            {
                if (!nameByPrefab.TryGetValue(byPrefab[i].Key, out var displayName)
                    || string.IsNullOrEmpty(displayName))
                {
                    // A fed prefab that is missing from the inputs, or whose localized name came
                    // out empty, is shown by its raw prefab name.
                    displayName = byPrefab[i].Key;
                }

                amounts.Add(new StationFeedRules.FedAmount(displayName, byPrefab[i].Value));
            }

            var summary = StationFeedRules.FeedSummary(amounts);
            if (string.IsNullOrEmpty(summary))
            {
                return;
            }

            player.Message(MessageHud.MessageType.TopLeft, summary);
        }

        /// <summary>
        /// Adds units to a running total. A missing key reads as 0, so the first batch of 6 stores
        /// 6 and a second batch of 4 makes it 10. Empty prefabs and non-positive counts are
        /// ignored.
        /// </summary>
        private static void Tally(Dictionary<string, int> tally, string prefab, int units)
        {
            if (tally == null || string.IsNullOrEmpty(prefab) || units <= 0)
            {
                return;
            }

            tally.TryGetValue(prefab, out var existing);
            tally[prefab] = existing + units;
        }

        private static bool InventoryHolds(Inventory inventory, ItemDrop item)
        {
            if (inventory == null || !HasItemData(item))
            {
                return false;
            }

            var shared = SharedName(item);
            // Matched by shared name, like InventoryHasInput, so it asks whether the inventory
            // holds the item's type, not a particular prefab stack.
            return !string.IsNullOrEmpty(shared) && inventory.GetItem(shared, -1, false) != null;
        }

        // =================================================================
        // Smelter/blast furnace/charcoal kiln fuel - Smelter.OnAddFuel
        //
        // Same shape as the campfire: the fuel item is pulled when the player has none, or when
        // Fill-all is held, up to the remaining fuel capacity.
        // =================================================================
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnAddFuel))]
        [HarmonyPrefix]
        private static bool SmelterOnAddFuelPrefix(Smelter __instance, Humanoid user, ItemDrop.ItemData item, ZNetView ___m_nview, ref bool __result)
        {
            // Same guard as the ore prefix: an explicit item means vanilla's own add-fuel path
            // applies.
            if (__instance == null || item != null)
            {
                return true;
            }

            var flags = Enabled(PullSetting.Fuel);
            if (flags == null)
            {
                return true;
            }

            var player = user as Player;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return true;
            }

            // Resolves GetFuel(), check for a null result before using it as a float.
            if (!TryInvokeFloat(SmelterGetFuel, __instance, out var fuelCurrent))
            {
                return true;
            }

            // Fuel is a float, but the rules turn it into a whole count of units the smelter can
            // still take. That count becomes the upper bound of the feed.
            var remaining = StationFeedRules.RemainingFuelCapacity(__instance.m_maxFuel, fuelCurrent);
            if (remaining <= 0)
            {
                return true;
            }

            var fuelItem = __instance.m_fuelItem;
            if (!HasItemData(fuelItem))
            {
                return true;
            }

            var fillAll = FillAllHeld(flags);
            // The player's own fuel is checked by shared name, while storage pulls and disallow
            // checks use the prefab name.
            if (!StationFeedRules.ShouldAttemptFeed(
                    fillAll,
                    inventory.HaveItem(SharedName(fuelItem))))
            {
                return true;
            }

            var prefab = PrefabName(fuelItem);
            if (StationFeedRules.IsDisallowedType(flags.FuelDisallowTypes, prefab))
            {
                return true;
            }

            var origin = __instance.transform.position;
            // Structurally identical to the campfire feed, except that capacity is re-read through
            // the reflected GetFuel in SmelterFuelRemaining instead of a ZDO float.
            var fed = FeedStation(
                player, inventory, ___m_nview, flags,
                StationFeedRules.FillAmount(fillAll, remaining), AddFuelRpc,
                wanted =>
                {
                    if (!PullFromStorage(player, origin, prefab, fuelItem, flags, wanted, fillAll))
                    {
                        return null;
                    }

                    return prefab;
                },
                () => SmelterFuelRemaining(__instance));
            if (fed > 0)
            {
                __result = true;
            }

            // Returning false skips vanilla OnAddFuel only when at least one unit reached the feed
            // loop's count.
            return fed <= 0;
        }

        // =================================================================
        // Ward fuel - ShieldGenerator.OnAddFuel
        //
        // The ward accepts any of its m_fuelItems. The first allowed one that can be pulled is
        // fed, when the player holds none of them or Fill-all is held.
        // =================================================================
        [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.OnAddFuel))]
        [HarmonyPrefix]
        private static bool ShieldGeneratorOnAddFuelPrefix(ShieldGenerator __instance, Humanoid user, ItemDrop.ItemData item, ZNetView ___m_nview, ref bool __result)
        {
            if (__instance == null || item != null)
            {
                return true;
            }

            var flags = Enabled(PullSetting.Fuel);
            if (flags == null)
            {
                return true;
            }

            var player = user as Player;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return true;
            }

            // Resolves GetFuel(), check for a null result before using it as a float.
            if (!TryInvokeFloat(ShieldGeneratorGetFuel, __instance, out var fuelCurrent))
            {
                return true;
            }

            var remaining = StationFeedRules.RemainingFuelCapacity(__instance.m_maxFuel, fuelCurrent);
            if (remaining <= 0)
            {
                return true;
            }

            // FuelItems drops entries without item data, so an empty list means the ward has no
            // usable fuel type and vanilla takes over.
            var fuels = FuelItems(__instance.m_fuelItems);
            if (fuels.Count == 0)
            {
                return true;
            }

            var fillAll = FillAllHeld(flags);
            // Holding any one of the ward's fuel types counts as holding fuel, so without Fill-all
            // nothing is pulled if the player already carries an accepted fuel.
            if (!StationFeedRules.ShouldAttemptFeed(fillAll, InventoryHasInput(inventory, fuels)))
            {
                return true;
            }

            var origin = __instance.transform.position;
            var fed = FeedStation(
                player, inventory, ___m_nview, flags,
                StationFeedRules.FillAmount(fillAll, remaining), AddFuelRpc,
                wanted => PullFirstInputs(player, inventory, origin, fuels, flags.FuelDisallowTypes, flags, wanted, fillAll),
                () => ShieldFuelRemaining(__instance));
            if (fed > 0)
            {
                __result = true;
            }

            return fed <= 0;
        }

        // =================================================================
        // Ward hover - ShieldGenerator.OnHoverAddFuel. A postfix appends the shared
        // Fill-all hint to the add-fuel action text.
        // =================================================================
        [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.OnHoverAddFuel))]
        [HarmonyPostfix]
        private static void ShieldGeneratorOnHoverAddFuelPostfix(ShieldGenerator __instance, ref string __result)
        {
            // The hint needs the ward's add-action text. A ward with an empty m_add gets no hint.
            if (__instance == null || string.IsNullOrEmpty(__instance.m_add))
            {
                return;
            }

            AppendFillAllHint(ref __result, __instance.m_add, PullSetting.Fuel);
        }

        // =================================================================
        // Cooking station fuel - CookingStation.OnAddFuelSwitch
        //
        // A single unit of fuel is pulled and fed only when the player holds none; Fill-all
        // does not apply here.
        // =================================================================
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnAddFuelSwitch))]
        [HarmonyPrefix]
        private static bool CookingStationOnAddFuelSwitchPrefix(CookingStation __instance, Humanoid user, ItemDrop.ItemData item, ZNetView ___m_nview, ref bool __result)
        {
            if (__instance == null || item != null)
            {
                return true;
            }

            var flags = Enabled(PullSetting.Fuel);
            if (flags == null)
            {
                return true;
            }

            var player = user as Player;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return true;
            }

            // Resolves GetFuel(), check for a null result before using it as a float.
            if (!TryInvokeFloat(CookingStationGetFuel, __instance, out var fuelCurrent)
                || StationFeedRules.RemainingFuelCapacity(__instance.m_maxFuel, fuelCurrent) <= 0)
            {
                return true;
            }

            var fuelItem = __instance.m_fuelItem;
            if (!HasItemData(fuelItem))
            {
                return true;
            }

            // Fill-all is never consulted here. Carrying any of the fuel item means vanilla uses
            // it, and storage is touched only when the player has none.
            if (inventory.HaveItem(SharedName(fuelItem)))
            {
                return true;
            }

            var prefab = PrefabName(fuelItem);
            if (StationFeedRules.IsDisallowedType(flags.FuelDisallowTypes, prefab))
            {
                return true;
            }

            var origin = __instance.transform.position;
            // The target is always one unit, and the pull uses the regular variant, so at most one
            // unit moves from storage into the inventory and then to the station.
            var fed = FeedStation(
                player, inventory, ___m_nview, flags, 1, AddFuelRpc,
                wanted =>
                {
                    if (!PullFromStorage(player, origin, prefab, fuelItem, flags, wanted, fillUpTo: false))
                    {
                        return null;
                    }

                    return prefab;
                },
                () => CookingFuelRemaining(__instance));
            if (fed > 0)
            {
                __result = true;
            }

            return fed <= 0;
        }

        /// <summary>
        /// -1 tells FeedStationFromInventory that capacity could not be read, so the arrival check
        /// is skipped. The fuel value is read lazily through readFuel, so each call sees the
        /// current ZDO.
        /// </summary>
        private static int FuelRemaining(Fireplace fireplace, Func<float> readFuel)
        {
            if (fireplace == null || readFuel == null)
            {
                return -1;
            }

            return StationFeedRules.RemainingFuelCapacity(fireplace.m_maxFuel, readFuel());
        }

        /// <summary>
        /// Re-reads the queue through reflection on every call. A failed read returns -1 rather
        /// than 0, so an unreadable queue is not mistaken for a full one.
        /// </summary>
        private static int QueueRemaining(Smelter smelter)
        {
            if (smelter == null || !TryInvokeInt(SmelterGetQueueSize, smelter, out var queue))
            {
                return -1;
            }

            return StationFeedRules.RemainingCapacity(smelter.m_maxOre, queue);
        }

        /// <summary>
        /// Same -1 convention as QueueRemaining, for smelter fuel read through the reflected
        /// GetFuel.
        /// </summary>
        private static int SmelterFuelRemaining(Smelter smelter)
        {
            if (smelter == null || !TryInvokeFloat(SmelterGetFuel, smelter, out var current))
            {
                return -1;
            }

            return StationFeedRules.RemainingFuelCapacity(smelter.m_maxFuel, current);
        }

        /// <summary>
        /// Same convention for the ward's reflected GetFuel.
        /// </summary>
        private static int ShieldFuelRemaining(ShieldGenerator generator)
        {
            if (generator == null || !TryInvokeFloat(ShieldGeneratorGetFuel, generator, out var current))
            {
                return -1;
            }

            return StationFeedRules.RemainingFuelCapacity(generator.m_maxFuel, current);
        }

        /// <summary>
        /// Same convention for the cooking station's reflected GetFuel.
        /// </summary>
        private static int CookingFuelRemaining(CookingStation station)
        {
            if (station == null || !TryInvokeFloat(CookingStationGetFuel, station, out var current))
            {
                return -1;
            }

            return StationFeedRules.RemainingFuelCapacity(station.m_maxFuel, current);
        }

        // =================================================================
        // Cooking station inputs - CookingStation.OnInteract
        //
        // When nothing is done, a slot is free, the fire is lit where one is required and the
        // player holds none of the inputs, one unit of the first pullable input is brought into
        // the inventory. Vanilla then places it as usual.
        // =================================================================
        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnInteract))]
        [HarmonyPrefix]
        private static bool CookingStationOnInteractPrefix(CookingStation __instance, Humanoid user)
        {
            // Every path in this prefix returns true, so vanilla OnInteract always runs. The patch
            // only stages an item in the inventory beforehand.
            if (__instance == null)
            {
                return true;
            }

            var flags = Enabled(PullSetting.Cooking);
            if (flags == null)
            {
                return true;
            }

            // Resolves HaveDoneItem(), check for a null result before truth-testing it.
            if (!TryInvokeBool(CookingStationHaveDoneItem, __instance, out var haveDone) || haveDone)
            {
                return true;
            }

            var player = user as Player;
            var inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return true;
            }

            // Resolves GetFreeSlot(), check for a null result (and then compare it to -1).
            if (!TryInvokeInt(CookingStationGetFreeSlot, __instance, out var freeSlot) || freeSlot == -1)
            {
                return true;
            }

            // The fire check runs only for stations that set m_requireFire. Others accept inputs
            // regardless of fire.
            if (__instance.m_requireFire)
            {
                // Resolves IsFireLit(), check for a null result before truth-testing it.
                if (!TryInvokeBool(CookingStationIsFireLit, __instance, out var fireLit) || !fireLit)
                {
                    return true;
                }
            }

            var inputs = InputItems(__instance.m_conversion);
            // If any input is already carried, vanilla will use it, so nothing is pulled.
            if (InventoryHasInput(inventory, inputs))
            {
                return true;
            }

            // The returned prefab is ignored. Whatever lands in the inventory is left for vanilla
            // to find. The ore disallow list is the one passed for cooking inputs.
            PullFirstInputs(
                player,
                inventory,
                __instance.transform.position,
                inputs,
                flags.OreDisallowTypes,
                flags,
                1,
                false);
            return true;
        }

        // =================================================================
        // Turret ammo - Turret.UseItem
        //
        // When the turret has room for ammo, one unit of its ammo type is pulled into the
        // player's inventory so vanilla's own inventory check then succeeds.
        // =================================================================
        [HarmonyPatch(typeof(Turret), nameof(Turret.UseItem))]
        [HarmonyPrefix]
        private static bool TurretUseItemPrefix(Turret __instance, Humanoid user, ItemDrop.ItemData item)
        {
            if (__instance == null || item != null)
            {
                return true;
            }

            // Unlike the other prefixes this skips Enabled, so no per-kind pull setting gates
            // turret ammo. Only the mod switch and the pull key do.
            var flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return true;
            }

            if (!PullKeyPatches.AllowByKey())
            {
                return true;
            }

            var player = user as Player;
            if (player == null)
            {
                return true;
            }

            // The turret reports its ammo count through a public method, so no reflection is
            // needed for this capacity check.
            if (StationFeedRules.RemainingCapacity(__instance.m_maxAmmo, __instance.GetAmmo()) <= 0)
            {
                return true;
            }

            // The ammo type string serves both as the prefab name looked up in ZNetScene and as
            // the prefab name passed to the pull.
            var ammoType = __instance.GetAmmoType();
            if (string.IsNullOrEmpty(ammoType))
            {
                return true;
            }

            // A missing prefab is only reported in debug output, because an unknown ammo type is
            // not treated as an error.
            var ammoItem = AmmoItem(ammoType);
            if (ammoItem == null)
            {
                Debug(flags, "Turret: no item prefab for ammunition type '" + ammoType + "'; nothing pulled.");
                return true;
            }

            // The pull result is ignored, and vanilla UseItem always runs afterward with whatever
            // the inventory now holds.
            PullFromStorage(
                player, __instance.transform.position, ammoType, ammoItem, flags,
                1, fillUpTo: false);
            return true;
        }

        // -----------------------------------------------------------------
        // Shared helpers
        // -----------------------------------------------------------------

        // Feeding sends one unit per RPC. Each unit is removed from the inventory first, and
        // feeding stops as soon as the station's remaining capacity does not fall.
        private const string AddFuelRpc = "RPC_AddFuel";
        /// <summary>
        /// Only this RPC name makes StationRpcArgs send the prefab and cheated flag. Every other
        /// name is sent with no arguments.
        /// </summary>
        private const string AddOreRpc = "RPC_AddOre";

        /// <summary>
        /// Alternates pulling and feeding until the target is met. pullOneBatch gets the units
        /// still wanted and returns the prefab now in the inventory, or null to stop.
        /// FeedStationFromInventory then sends up to that many units. Example: a target of 10 where
        /// the first batch feeds 6 asks the next pull for 4. If that returns null, the result is 6.
        /// </summary>
        private static int FeedStation(
            Player player,
            Inventory inventory,
            ZNetView nview,
            FeatureFlags flags,
            int remaining,
            string rpcName,
            Func<int, string> pullOneBatch,
            Func<int> remainingNow,
            Action<string, int> recordFed = null)
        {
            // remainingNow and recordFed may be null. Without remainingNow the arrival check is
            // skipped, and without recordFed nothing is tallied.
            if (player == null || inventory == null || nview == null || flags == null
                || remaining <= 0 || pullOneBatch == null)
            {
                return 0;
            }

            var fed = 0;
            while (fed < remaining)
            {
                var prefab = pullOneBatch(remaining - fed);
                if (prefab == null)
                {
                    break;
                }

                var fedNow = FeedStationFromInventory(
                    inventory, nview, prefab, remaining - fed, rpcName, remainingNow);
                // Stops when a pull reported a prefab but none could be fed, for example when it
                // is no longer in the inventory. Otherwise the loop would call the pull again
                // without end.
                if (fedNow <= 0)
                {
                    break;
                }

                fed += fedNow;
                if (recordFed != null)
                {
                    recordFed(prefab, fedNow);
                }
            }

            return fed;
        }

        /// <summary>
        /// Feeds from the inventory by prefab, so units the player already carried can be sent
        /// along with freshly pulled ones. It returns the number of units counted as fed, at most
        /// maxUnits.
        /// </summary>
        private static int FeedStationFromInventory(
            Inventory inventory,
            ZNetView nview,
            string prefab,
            int maxUnits,
            string rpcName,
            Func<int> remainingNow)
        {
            if (inventory == null || nview == null || string.IsNullOrEmpty(prefab) || maxUnits <= 0)
            {
                return 0;
            }

            var fed = 0;
            for (; fed < maxUnits; fed++)
            {
                // The largest stack is looked up again for every unit because the previous removal
                // may have emptied or shrunk it.
                var stack = FindInventoryStack(inventory, prefab);
                if (stack == null)
                {
                    break;
                }

                // m_cheated is passed on with the fed unit.
                var cheated = stack.m_cheated;
                // One unit at a time, taken from the largest stack. If the count did not fall,
                // the feed stops rather than repeating the same removal.
                var name = stack.m_shared != null ? stack.m_shared.m_name : null;
                // Counted by prefab name across all stacks before and after removal. A total that
                // did not drop means the removal by shared name took nothing of this prefab.
                var before = CountInventory(inventory, prefab);
                inventory.RemoveItem(name, 1);
                if (CountInventory(inventory, prefab) >= before)
                {
                    Log.LogWarning(
                        "CraftFromDrawersAndChests: the station feed could not remove '" + prefab
                        + "' from the inventory, so it was left where it was and the feed stopped"
                        + " rather than repeating a removal that is not taking effect.");
                    break;
                }

                // Capacity is read before the RPC so the read after it can show whether the
                // station took the unit; -1 from remainingNow means unreadable, and the arrival
                // check is skipped. So it is for a station another peer owns: the RPC reaches it
                // later, so the read after it cannot have fallen yet.
                var beforeRemaining = remainingNow != null ? remainingNow() : -1;
                // The RPC is sent only after the unit has left the inventory, so a unit is never
                // both kept and fed.
                nview.InvokeRPC(rpcName, StationRpcArgs(rpcName, prefab, cheated));
                // The arrival check runs only when capacity was readable and this peer owns the
                // station, because only then does the RPC apply locally before the re-read.
                if (beforeRemaining >= 0 && nview.IsOwner())
                {
                    // If the station's remaining capacity did not fall, the unit did not arrive,
                    // so the feed stops instead of removing more items.
                    var afterRemaining = remainingNow();
                    // A second reading of -1 also skips the check, since an unreadable value
                    // cannot show whether the unit arrived.
                    if (afterRemaining >= 0 && afterRemaining >= beforeRemaining)
                    {
                        Log.LogError(
                            "CraftFromDrawersAndChests: the station did not take a fed '" + prefab
                            + "' (its remaining capacity did not fall), so the feed has stopped"
                            + " after losing at most one unit rather than continuing to remove"
                            + " items that are not arriving.");
                        break;
                    }
                }
            }

            // The counter rises only after a unit passes all checks. When the arrival check stops
            // the loop, that last removed and sent unit is not counted in the returned total.
            return fed;
        }

        /// <summary>
        /// AddOre takes the prefab and the cheated flag; AddFuel takes no arguments.
        /// </summary>
        private static object[] StationRpcArgs(string rpcName, string prefab, bool cheated)
        {
            // Compared ordinally against the ore RPC name. The ore RPC receives the prefab and
            // cheated flag, and every other name receives an empty argument array.
            return string.Equals(rpcName, AddOreRpc, StringComparison.Ordinal)
                ? new object[] { prefab, cheated }
                : new object[0];
        }

        /// <summary>
        /// Live unit total of a prefab in an inventory, stack by stack.
        /// </summary>
        private static int CountInventory(Inventory inventory, string prefab)
        {
            // Sums m_stack over every stack whose drop prefab name matches ordinally. Stacks of 20
            // and 5 give 25, and entries with no drop prefab are skipped.
            var items = inventory.GetAllItems();
            if (items == null)
            {
                return 0;
            }

            var total = 0;
            for (var i = 0; i < items.Count; i++)
            {
                var stack = items[i];
                if (stack != null && stack.m_dropPrefab != null
                    && string.Equals(stack.m_dropPrefab.name, prefab, StringComparison.Ordinal))
                {
                    total += stack.m_stack;
                }
            }

            return total;
        }

        /// <summary>
        /// The largest stack of a prefab in an inventory, or null.
        /// </summary>
        private static ItemDrop.ItemData FindInventoryStack(Inventory inventory, string prefab)
        {
            var items = inventory.GetAllItems();
            if (items == null)
            {
                return null;
            }

            // The strict greater-than keeps the earliest stack on ties. Stacks of 5, 20 and 20
            // pick the first 20.
            ItemDrop.ItemData best = null;
            for (var i = 0; i < items.Count; i++)
            {
                var stack = items[i];
                if (stack == null || stack.m_dropPrefab == null
                    || !string.Equals(stack.m_dropPrefab.name, prefab, StringComparison.Ordinal))
                {
                    continue;
                }

                if (best == null || stack.m_stack > best.m_stack)
                {
                    best = stack;
                }
            }

            return best;
        }

        /// <summary>
        /// Pulls up to <paramref name="amount"/> units of a single prefab from storage into
        /// <paramref name="player"/>'s inventory. With <paramref name="fillUpTo"/> the fill variant
        /// of the pull is used, otherwise the regular one.
        /// </summary>
        internal static bool PullFromStorage(
            Player player,
            Vector3 origin,
            string prefab,
            ItemDrop item,
            FeatureFlags flags,
            int amount,
            bool fillUpTo)
        {
            // Any missing input or a non-positive amount returns false before storage is touched.
            if (player == null || item == null || string.IsNullOrEmpty(prefab) || flags == null || amount <= 0)
            {
                return false;
            }

            var inventory = player.GetInventory();
            if (inventory == null)
            {
                return false;
            }

            // A single requirement is built for the item, with m_amount as the number of units to
            // bring into the inventory.
            var reqs = new[]
            {
                new Piece.Requirement
                {
                    m_amount = amount,
                    m_resItem = item,
                }
            };

            bool anyPulled;
            // fillUpTo selects the fill pull variant. Upgrader resources are always excluded for
            // station pulls.
            var succeeded = fillUpTo
                ? PullEngine.PullToInventoryFill(reqs, 0, 1, inventory, Origin(origin), flags, allowUpgraderResources: false, out anyPulled)
                : PullEngine.PullToInventory(reqs, 0, 1, inventory, Origin(origin), flags, allowUpgraderResources: false, out anyPulled);
            if (succeeded && anyPulled)
            {
                Debug(flags, "Station: pulled up to " + amount + "x '" + prefab + "' from storage into " + player.name + "'s inventory.");
            }

            // Returns the engine's success flag even when nothing moved. Callers that need the
            // outcome check the inventory or the feed loop's count instead.
            return succeeded;
        }

        /// <summary>
        /// Walks <paramref name="inputs"/> in the station's declared order, pulls each allowed one
        /// and returns the prefab of the first one the inventory then holds, or null.
        /// </summary>
        private static string PullFirstInputs(
            Player player,
            Inventory inventory,
            Vector3 origin,
            List<ItemDrop> inputs,
            string disallowTypes,
            FeatureFlags flags,
            int amount,
            bool fillUpTo)
        {
            // inputs must not be null. Every caller passes a list from InputItems or FuelItems,
            // and neither ever returns null.
            if (amount <= 0 || inventory == null)
            {
                return null;
            }

            for (var i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (input == null)
                {
                    continue;
                }

                var prefab = PrefabName(input);
                if (string.IsNullOrEmpty(prefab) || StationFeedRules.IsDisallowedType(disallowTypes, prefab))
                {
                    continue;
                }

                // The pull result is not used. Whether to stop depends on what the inventory holds
                // afterwards, which can also be an item the player already carried.
                PullFromStorage(player, origin, prefab, input, flags, amount, fillUpTo);
                if (StationFeedRules.ShouldStopInputWalk(InventoryHolds(inventory, input)))
                {
                    return prefab;
                }
            }

            return null;
        }

        /// <summary>Every conversion's m_from, in the station's own declared order, null for null entries.</summary>
        private static List<ItemDrop> InputItems(List<Smelter.ItemConversion> conversions)
        {
            // Null entries are kept so the list matches the conversions one to one. Consumers skip
            // them.
            var result = new List<ItemDrop>();
            if (conversions == null)
            {
                return result;
            }

            for (var i = 0; i < conversions.Count; i++)
            {
                var conversion = conversions[i];
                result.Add(conversion != null ? conversion.m_from : null);
            }

            return result;
        }

        /// <summary>
        /// Same as the smelter overload, for cooking station conversions.
        /// </summary>
        private static List<ItemDrop> InputItems(List<CookingStation.ItemConversion> conversions)
        {
            var result = new List<ItemDrop>();
            if (conversions == null)
            {
                return result;
            }

            for (var i = 0; i < conversions.Count; i++)
            {
                var conversion = conversions[i];
                result.Add(conversion != null ? conversion.m_from : null);
            }

            return result;
        }

        /// <summary>ShieldGenerator.m_fuelItems, only the entries that have item data.</summary>
        private static List<ItemDrop> FuelItems(List<ItemDrop> fuelItems)
        {
            // Unlike InputItems, entries without item data are dropped here, so every fuel in the
            // result has a shared name.
            var result = new List<ItemDrop>();
            if (fuelItems == null)
            {
                return result;
            }

            for (var i = 0; i < fuelItems.Count; i++)
            {
                if (HasItemData(fuelItems[i]))
                {
                    result.Add(fuelItems[i]);
                }
            }

            return result;
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
        [HarmonyPostfix]
        private static void SmelterOnHoverAddFuelPostfix(ref string __result)
        {
            // The smelter hover has no instance data used here, so the shared add-fuel action text
            // is used.
            AppendFillAllHint(ref __result, AddFuelHintToken, PullSetting.Fuel);
        }

        /// <summary>
        /// Campfires: the Fill-all hint is appended to the vanilla hover text.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        [HarmonyPostfix]
        private static void FireplaceGetHoverTextPostfix(Fireplace __instance, ref string __result)
        {
            // The instance is not consulted. The hint uses the same shared action text as the
            // smelter fuel hover.
            AppendFillAllHint(ref __result, AddFuelHintToken, PullSetting.Fuel);
        }

        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
        [HarmonyPostfix]
        private static void SmelterOnHoverAddOrePostfix(Smelter __instance, ref string __result)
        {
            // A null instance passes a null action, and the result depends on FillAllHint's
            // handling of it.
            AppendFillAllHint(
                ref __result,
                __instance != null ? __instance.m_addOreTooltip : null,
                PullSetting.Ore);
        }

        /// <summary>
        /// Appends nothing when the mod or the matching pull setting is off, when FillAllHint
        /// returns null, or when no localization exists yet. The original hover text is never
        /// replaced.
        /// </summary>
        private static void AppendFillAllHint(ref string result, string action, PullSetting setting)
        {
            var flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled || !PullSettingOn(flags, setting))
            {
                return;
            }

            var token = StationFeedRules.FillAllHint(flags.FillAllModKey, action);
            if (token == null || Localization.instance == null)
            {
                return;
            }

            result += Localization.instance.Localize(token);
        }

        /// <summary>
        /// Checks run in a fixed order: mod switch, then pull key, then the per-kind setting. The
        /// flags are returned so callers do not re-read the config.
        /// </summary>
        private static FeatureFlags Enabled(PullSetting setting)
        {
            var flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return null;
            }

            if (!PullKeyPatches.AllowByKey())
            {
                return null;
            }

            if (!PullSettingOn(flags, setting))
            {
                return null;
            }

            return flags;
        }

        private static bool PullSettingOn(FeatureFlags flags, PullSetting setting)
        {
            if (flags == null)
            {
                return false;
            }

            // Unknown settings count as off, so a new enum value disables its pulls until a case
            // is added.
            switch (setting)
            {
                case PullSetting.Fuel:
                    return flags.PullFuel;
                case PullSetting.Ore:
                    return flags.PullOre;
                case PullSetting.Cooking:
                    return flags.PullCooking;
                default:
                    return false;
            }
        }

        private static bool FillAllHeld(FeatureFlags flags)
        {
            // Null flags count as not held, so Fill-all can never turn on without a config.
            return flags != null && PullKeyPatches.KeyHeld(flags.FillAllModKey);
        }

        /// <summary>
        /// The name of the item's game object, or null.
        /// </summary>
        private static string PrefabName(ItemDrop item)
        {
            if (item == null)
            {
                return null;
            }

            // The game object name is the prefab key used for disallow lists, inventory counts and
            // the ore RPC.
            var go = item.gameObject;
            return go != null ? go.name : null;
        }

        /// <summary>
        /// The shared name is what the inventory lookups match on. It is null when any link of the
        /// chain is missing.
        /// </summary>
        private static string SharedName(ItemDrop item)
        {
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                return null;
            }

            return item.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// The item's shared name, localized when a localization is available, falling back to
        /// the prefab name when the item has no shared name.
        /// </summary>
        private static string DisplayName(ItemDrop item)
        {
            var shared = SharedName(item);
            if (string.IsNullOrEmpty(shared))
            {
                return PrefabName(item);
            }

            // Without a localization instance the raw shared name is shown unchanged.
            return Localization.instance == null ? shared : Localization.instance.Localize(shared);
        }

        /// <summary>
        /// True when the inventory already holds at least one of the inputs, matched by shared name.
        /// </summary>
        private static bool InventoryHasInput(
            Inventory inventory,
            List<ItemDrop> inputs)
        {
            if (inventory == null || inputs == null)
            {
                return false;
            }

            for (var i = 0; i < inputs.Count; i++)
            {
                var shared = SharedName(inputs[i]);
                // Null and nameless inputs are skipped, so a list of only such entries returns
                // false.
                if (!string.IsNullOrEmpty(shared) && inventory.GetItem(shared) != null)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool HasItemData(ItemDrop item)
        {
            // An item counts as usable only if its ItemData and shared data both exist, since the
            // shared name is needed for inventory matching.
            return item != null && item.m_itemData != null && item.m_itemData.m_shared != null;
        }

        /// <summary>
        /// Looks the turret's ammo type up as a prefab name in ZNetScene.
        /// </summary>
        private static ItemDrop AmmoItem(string ammoType)
        {
            if (string.IsNullOrEmpty(ammoType) || ZNetScene.instance == null)
            {
                return null;
            }

            // Returns null when the prefab is missing or has no ItemDrop component, and the turret
            // patch then pulls nothing.
            var prefab = ZNetScene.instance.GetPrefab(ammoType);
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        private static Vec3 Origin(Vector3 position)
        {
            // Copies the Unity position into the pull engine's own vector type, component by
            // component.
            return new Vec3(position.x, position.y, position.z);
        }

        private static void Debug(FeatureFlags flags, string message)
        {
            // Debug messages are written only when the debug flag is set, at info level.
            if (flags != null && flags.IsDebug)
            {
                Log.LogInfo(message);
            }
        }

        /// <summary>
        /// Selects which config flag PullSettingOn consults for a station kind.
        /// </summary>
        private enum PullSetting
        {
            Fuel = 0,
            Ore = 1,
            Cooking = 2,
        }
    }
}
