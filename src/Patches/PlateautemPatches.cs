/*
 * Hooks the Plateautem totem's Interact through reflection when that plugin is loaded, and pulls
 * the selected fuel from nearby storage before the totem's own code runs. Prepare resolves and
 * caches the members the other methods read. If the core fuel members are missing, the patch is
 * not applied. If only the capacity members are missing, a held press falls back to one item.
 * Prefix checks the mod flag and the prevent-key state, works out how many units to request, and
 * hands the pull to StationPatches.PullFromStorage. When both Adventure Backpacks scope methods
 * resolve, Prefix enters the scope and records that in __state, so Finalizer can exit it
 * afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using CraftFromDrawersAndChests.Logic;
using HarmonyLib;
using UnityEngine;

namespace CraftFromDrawersAndChests.Patches
{
    /// <summary>
    /// Feeds the Plateautem from storage while the key allows it. Before the totem's own
    /// <c>Interact</c> runs, the selected fuel is pulled from nearby storage; when Adventure
    /// Backpacks is present, its crafting scope is opened around the interaction.
    /// </summary>
    [HarmonyPatch]
    internal static class PlateautemPatches
    {
        private const string PlateautemGuid = "com.erkle64.Plateautem";
        private const string PlateautemTypeName = "Plateautem.Plateautem";

        /// <summary>Adventure Backpacks' crafting scope type, looked up by name.</summary>
        private const string BackpackScopeTypeName = "AdventureBackpacks.Features.CraftingContext";

        /// <summary>
        /// Set once in Prepare. The fuel members are dereferenced without null checks later, which
        /// holds only because Prepare refuses the patch when any of them is null.
        /// </summary>
        private static Type plateautemType;
        private static MethodBase interactMethod;
        private static FieldInfo fuelItemsField;
        private static FieldInfo currentFuelIndexField;
        private static FieldInfo fuelPrefabNameField;
        private static FieldInfo fuelValueField;
        private static FieldInfo configMaximumFuelField;
        private static FieldInfo configMaximumStoneField;
        private static PropertyInfo currentStoneStoredProperty;
        private static MethodInfo getTotalFuelStoredMethod;
        /// <summary>
        /// Gates every read of the capacity members in UnitsForPress. MaximumFuel, MaximumStone,
        /// StoredStone and TotalFuelStored dereference their members directly, so they must only
        /// run when this is true.
        /// </summary>
        private static bool capacityResolved;

        private static MethodInfo backpackEnter;
        private static MethodInfo backpackExit;

        [HarmonyPrepare]
        private static bool Prepare()
        {
            // A false return from a HarmonyPrepare method skips the whole class, so TargetMethod,
            // Prefix and Finalizer are never applied.
            if (!Chainloader.PluginInfos.ContainsKey(PlateautemGuid))
            {
                return false; // absent: the patch stays dormant
            }
            plateautemType = AccessTools.TypeByName(PlateautemTypeName);
            if (plateautemType == null)
            {
                return false;
            }
            interactMethod = AccessTools.Method(plateautemType, "Interact", new[] { typeof(Humanoid), typeof(bool), typeof(bool) });
            fuelItemsField = AccessTools.Field(plateautemType, "fuelItems");
            currentFuelIndexField = AccessTools.Field(plateautemType, "currentFuelItemIndex");
            // fuelItems must be a generic collection. Its first type argument is the entry type
            // that supplies prefabName and fuelValue, and a non-generic field leaves both null,
            // which fails the check below.
            Type entryType = fuelItemsField != null && fuelItemsField.FieldType.IsGenericType
                ? fuelItemsField.FieldType.GetGenericArguments()[0]
                : null;
            fuelPrefabNameField = entryType != null ? AccessTools.Field(entryType, "prefabName") : null;
            fuelValueField = entryType != null ? AccessTools.Field(entryType, "fuelValue") : null;
            // fuelValueField is not required here. Only the held-press path needs it, and that
            // path is guarded through capacityResolved instead.
            if (interactMethod == null || fuelItemsField == null || currentFuelIndexField == null || fuelPrefabNameField == null)
            {
                LogWarning("CraftFromDrawersAndChests: Plateautem was found but its fuel members could not be resolved, "
                    + "so the totem is not fed from storage by this mod. (expected Interact(Humanoid,bool,bool), "
                    + "fuelItems[].prefabName and currentFuelItemIndex)");
                return false;
            }
            // When the type is absent, backpackEnter and backpackExit stay null and Prefix skips
            // the scope entirely.
            Type scopeType = AccessTools.TypeByName(BackpackScopeTypeName);
            if (scopeType != null)
            {
                backpackEnter = AccessTools.Method(scopeType, "Enter");
                backpackExit = AccessTools.Method(scopeType, "Exit");
            }
            configMaximumFuelField = AccessTools.Field(plateautemType, "configMaximumFuel");
            configMaximumStoneField = AccessTools.Field(plateautemType, "configMaximumStone");
            currentStoneStoredProperty = AccessTools.Property(plateautemType, "currentStoneStored");
            // Type.EmptyTypes selects the parameterless overload of GetTotalFuelStored.
            getTotalFuelStoredMethod = AccessTools.Method(plateautemType, "GetTotalFuelStored", Type.EmptyTypes);
            capacityResolved = configMaximumFuelField != null && configMaximumStoneField != null
                && currentStoneStoredProperty != null && getTotalFuelStoredMethod != null && fuelValueField != null;
            if (!capacityResolved)
            {
                LogWarning("CraftFromDrawersAndChests: the Plateautem's capacity members could not be resolved, so holding "
                    + "the interaction key will not fill it from storage (a single press still works). (expected "
                    + "configMaximumFuel, configMaximumStone, currentStoneStored, GetTotalFuelStored and "
                    + "fuelItems[].fuelValue)");
            }
            return true;
        }

        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            // Prepare has already returned true by the time this runs, so interactMethod is
            // non-null.
            return interactMethod;
        }

        /// <summary>
        /// Pulls the selected fuel before the totem's own interaction runs, then opens the
        /// Adventure Backpacks crafting scope for it when available.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(object __instance, Humanoid user, bool hold, out bool __state)
        {
            // As an out parameter, __state must be assigned before any return. False tells
            // Finalizer there is no scope to close.
            __state = false;
            FeatureFlags flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return;
            }
            // Follows the same key state as the crafting readout.
            if (!PullKeyPatches.AllowByKey())
            {
                return;
            }
            Player player = user as Player;
            var component = __instance as Component;
            if (player == null || component == null)
            {
                return;
            }

            // Skipped while the player is in build placement mode. The fuel is pulled before the
            // backpack scope opens.
            if (flags.PullFuel && !player.InPlaceMode())
            {
                PullSelectedFuel(player, __instance, component.transform.position, flags, hold);
            }

            if (backpackEnter == null || backpackExit == null)
            {
                return;
            }
            try
            {
                backpackEnter.Invoke(null, null);
                // Set only after Enter succeeds, so a failed Enter is never paired with an Exit.
                __state = true;
            }
            catch (Exception ex)
            {
                LogWarning("CraftFromDrawersAndChests: Adventure Backpacks' crafting scope could not be opened "
                    + "for the Plateautem, so fuel in a backpack will not count: " + ex.Message);
            }
        }

        /// <summary>Closes the scope the prefix opened; reached however the method exits.</summary>
        [HarmonyFinalizer]
        private static void Finalizer(bool __state)
        {
            // As a Harmony finalizer, this runs even when Interact throws. It returns void, so it
            // leaves any exception as it was.
            if (!__state || backpackExit == null)
            {
                return;
            }
            try
            {
                backpackExit.Invoke(null, null);
            }
            catch (Exception ex)
            {
                LogWarning("CraftFromDrawersAndChests: Adventure Backpacks' crafting scope could not be closed after "
                    + "the Plateautem interaction: " + ex.Message);
            }
        }

        /// <summary>
        /// Pulls the fuel kind <c>currentFuelItemIndex</c> selects from storage: one unit for a
        /// single press, or as many as still fit when the key is held (<paramref name="hold"/>).
        /// </summary>
        private static void PullSelectedFuel(Player player, object instance, Vector3 origin, FeatureFlags flags, bool hold)
        {
            // Read from a static field, so every totem shares the same fuel list.
            IList entries = FuelEntries();
            // Falls back to -1 when the field does not hold an int.
            int selectedIndex = SelectedFuelIndex(instance);
            string prefabName = PlateautemFuelRules.PrefabToSupply(selectedIndex, FuelPrefabNames(entries));
            if (string.IsNullOrEmpty(prefabName))
            {
                Debug(flags, "Plateautem: no fuel item is selected, so nothing was pulled.");
                return;
            }
            ItemDrop item = ItemFor(prefabName);
            if (item == null)
            {
                Debug(flags, "Plateautem: no item prefab '" + prefabName + "'; nothing pulled.");
                return;
            }
            // A result of zero or less means there is no room left, and nothing is requested.
            int units = UnitsForPress(instance, selectedIndex, entries, hold);
            if (units <= 0)
            {
                Debug(flags, "Plateautem: it has no room for more '" + prefabName + "'; nothing pulled.");
                return;
            }
            Debug(flags, "Plateautem: pulling up to " + units + "x '" + prefabName + "' (" + (hold ? "held" : "single") + " press).");
            StationPatches.PullFromStorage(player, origin, prefabName, item, flags, units, hold);
        }

        /// <summary>
        /// The most to ask for in one press: for a held press, the room left in the totem against
        /// what each item adds; a single press, or unresolved capacity, asks for one.
        /// </summary>
        private static int UnitsForPress(object instance, int selectedIndex, IList entries, bool hold)
        {
            // A single press always asks for exactly one unit, whatever the capacity.
            if (!hold)
            {
                return 1;
            }
            if (!capacityResolved)
            {
                return 1;
            }
            try
            {
                // A negative index is treated as stone: the room is measured against the stone
                // maximum and the stone currently stored, with each item counting as 1. Otherwise
                // it is measured against the fuel maximum and the total fuel stored, with each
                // item worth its entry's fuelValue.
                int room = selectedIndex < 0
                    ? PlateautemFuelRules.UnitsInRoom(MaximumStone(), StoredStone(instance), 1f)
                    : PlateautemFuelRules.UnitsInRoom(MaximumFuel(), TotalFuelStored(instance), FuelValue(entries, selectedIndex));
                return PlateautemFuelRules.UnitsToRequest(true, room);
            }
            catch (Exception ex)
            {
                // Any reflection failure here, such as an unexpected field type or an invocation
                // error, degrades to a single unit rather than breaking the interaction.
                LogWarning("CraftFromDrawersAndChests: the Plateautem's remaining capacity could not be read, "
                    + "so only one item was pulled for this press: " + ex.Message);
                return 1;
            }
        }

        private static int MaximumFuel()
        {
            // Expects a static field holding a ConfigEntry<int>. Any other type throws
            // InvalidCastException, which UnitsForPress catches.
            return ((BepInEx.Configuration.ConfigEntry<int>)configMaximumFuelField.GetValue(null)).Value;
        }

        private static int MaximumStone()
        {
            return ((BepInEx.Configuration.ConfigEntry<int>)configMaximumStoneField.GetValue(null)).Value;
        }

        private static float StoredStone(object instance)
        {
            // An unboxing cast, so the property must return exactly a float; a double or int would
            // throw.
            return (float)currentStoneStoredProperty.GetValue(instance, null);
        }

        private static float TotalFuelStored(object instance)
        {
            // Invoked on the instance with no arguments. It carries the same unboxing requirement
            // as StoredStone.
            return (float)getTotalFuelStoredMethod.Invoke(instance, null);
        }

        private static float FuelValue(IList entries, int index)
        {
            // A missing list or an out-of-range index gives a fuel value of 0f instead of
            // throwing.
            if (entries == null || index < 0 || index >= entries.Count)
            {
                return 0f;
            }
            object value = fuelValueField.GetValue(entries[index]);
            // A non-float fuelValue also reads as 0f.
            return value is float ? (float)value : 0f;
        }

        private static int SelectedFuelIndex(object instance)
        {
            object value = currentFuelIndexField.GetValue(instance);
            // A null or non-int value yields -1, which UnitsForPress treats as the stone case.
            return value is int ? (int)value : -1;
        }

        private static IList FuelEntries()
        {
            return fuelItemsField.GetValue(null) as IList;
        }

        /// <summary>
        /// Builds a list parallel to the fuel entries, which PrefabToSupply receives alongside the
        /// selected index.
        /// </summary>
        private static List<string> FuelPrefabNames(IList entries)
        {
            var names = new List<string>();
            if (entries == null)
            {
                return names;
            }
            foreach (object entry in entries)
            {
                // A null entry is kept as a null name, so the positions stay aligned with
                // currentFuelItemIndex.
                if (entry == null)
                {
                    names.Add(null);
                    continue;
                }
                names.Add(fuelPrefabNameField.GetValue(entry) as string);
            }
            return names;
        }

        private static ItemDrop ItemFor(string prefabName)
        {
            // ZNetScene.instance is null until the game scene exists, and no prefab can be looked
            // up before then.
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null)
            {
                return null;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            // A prefab without an ItemDrop component returns null, which makes PullSelectedFuel
            // stop with a debug note.
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        private static void Debug(FeatureFlags flags, string message)
        {
            // Messages are written only when debug output is enabled, so the frequent per-press
            // notes cost nothing otherwise.
            if (flags != null && flags.IsDebug)
            {
                Plugin.Log.LogInfo(message);
            }
        }

        private static void LogWarning(string message)
        {
            // Unlike Debug, warnings are written regardless of the debug setting.
            Plugin.Log.LogWarning(message);
        }
    }
}
