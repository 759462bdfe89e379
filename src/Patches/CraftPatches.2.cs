using System;
using System.Collections.Generic;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using CraftFromDrawersAndChests.Pull;
using CraftFromDrawersAndChests.Storage;
using HarmonyLib;
using UnityEngine;

namespace CraftFromDrawersAndChests.Patches
{
    /// <summary>
    /// Counts ingredients held in reachable storage, as if they were already in the inventory.
    ///
    /// The requirement checks are extended so that recipes and building pieces read as
    /// available when storage in range covers what the inventory lacks.
    ///
    /// ConsumeResources is where the pull from storage actually happens, so crafting and
    /// building withdraw the missing materials from storage before the game removes them.
    /// </summary>
    [HarmonyPatch]
    internal static class CraftPatches
    {
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        [HarmonyPostfix]
        private static void HaveRequirementItemsPostfix(Player __instance, Recipe piece, bool discover, int qualityLevel,
            int amount, ref bool __result)
        {
            // A true result is left alone, so storage only ever turns a missing requirement into a
            // met one and never the reverse. Discovery checks are skipped so storage does not
            // reveal recipes the inventory alone would not.
            if (__result || discover || piece == null || __instance == null || !Enabled())
            {
                return;
            }

            // Same key behaviour as the build menu, so the two never disagree.
            if (!PullKeyPatches.AllowByKey())
            {
                return;
            }

            if (piece.m_requireOnlyOneIngredient)
            {
                // "One of the following" never says which one, so storage is not consulted.
                return;
            }

            // The crafted output is passed as reserved space, so a craft that fits its ingredients
            // but not its product into the inventory still reads as unavailable.
            __result = CanReach(__instance, piece.m_resources, qualityLevel, amount, CraftedOutput(piece, qualityLevel, amount));
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), typeof(Piece), typeof(Player.RequirementMode))]
        [HarmonyPostfix]
        private static void HaveRequirementsPiecePostfix(Player __instance, Piece piece, Player.RequirementMode mode,
            ref bool __result)
        {
            if (__result || piece == null || __instance == null || !Enabled())
            {
                return;
            }

            // The build menu's own check, so the materials a piece needs can include what is
            // held in storage in range. The prevent key switches it off so the check goes back
            // to the inventory alone.
            if (!PullKeyPatches.AllowByKey())
            {
                return;
            }

            // Only the two build modes are extended; IsKnown and any other mode keep the game's
            // own answer.
            switch (mode)
            {
                case Player.RequirementMode.CanBuild:
                case Player.RequirementMode.CanAlmostBuild:
                    // Setting the result directly would skip the game's station and DLC tests, so
                    // they are repeated first.
                    if (!StationAndDlcAllow(__instance, piece, mode))
                    {
                        return;
                    }

                    // Almost-build only needs some of each material, while CanBuild needs the full
                    // amounts counted; quality 0 and multiplier 1 match a single placed piece, and
                    // nothing is reserved because building puts no item back.
                    __result = mode == Player.RequirementMode.CanAlmostBuild
                        ? HasAnyOfEach(__instance, piece.m_resources)
                        : CanReach(__instance, piece.m_resources, qualityLevel: 0, multiplier: 1, reserved: null);
                    break;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyPrefix]
        private static bool ConsumeResourcesPrefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel,
            int multiplier)
        {
            if (__instance == null || requirements == null || !Enabled())
            {
                return true;
            }

            // The key is checked again at the moment of removal rather than trusted to the
            // last time the panel was drawn.
            if (!PullKeyPatches.AllowByKey())
            {
                return true;
            }

            // The plan is rebuilt here rather than reused from the last requirement check, since
            // storage contents or range may have changed since then.
            BuildPlan(__instance, requirements, qualityLevel, multiplier, out IReadOnlyList<IStorageSource> sources, out PullPlanResult plan);

            // Returning false skips the game's removal entirely, so a plan that became infeasible
            // leaves both inventory and storage untouched.
            if (!plan.Feasible)
            {
                Log.LogWarning("Not consuming: the materials are no longer within range (" +
                               string.Join(", ", plan.MissingItemNames) + ").");

                // Nothing is withdrawn here.
                return false;
            }

            // With no plan lines the inventory already covers everything and no pull is attempted.
            if (plan.Lines.Count > 0 && !PullEngine.Execute(plan, sources, __instance))
            {
                Log.LogWarning("Not consuming: a storage pull could not be completed, so the materials already moved are left in the inventory rather than eaten.");

                return false;
            }

            // True lets the game remove the materials, which are now in the inventory after the
            // pull.
            return true;
        }

        private static bool Enabled()
        {
            FeatureFlags flags = PluginConfig.Flags;
            // A null flag set, before configuration is loaded, counts as disabled.
            return flags != null && flags.ModEnabled;
        }

        /// <summary>True when the player's inventory plus the storage in range meet every
        /// requirement. Counts only - nothing is moved here.</summary>
        private static bool CanReach(Player player, Piece.Requirement[] resources, int qualityLevel, int multiplier,
            DestinationCapacity.Delivery? reserved)
        {
            BuildPlan(player, resources, qualityLevel, multiplier, out _, out PullPlanResult plan);
            // Feasibility alone is not enough: the pulled materials must also fit in the inventory
            // alongside any reserved output.
            return plan.Feasible && DestinationAllows(player, resources, plan, reserved);
        }

        /// <summary>
        /// The pull plan for a set of requirements. Returns the resolved sources too, so a
        /// caller that goes on to move something does not have to resolve them twice.
        /// </summary>
        private static void BuildPlan(Player player, Piece.Requirement[] resources, int qualityLevel,
            int multiplier, out IReadOnlyList<IStorageSource> sources, out PullPlanResult plan)
        {
            plan = PullEngine.PlanFor(resources, qualityLevel, multiplier, player, PluginConfig.Flags, out sources);
        }

        // 'reserved' is what this craft is about to put back into the inventory, so the
        // destination check can account for it.
        private static bool DestinationAllows(Player player, Piece.Requirement[] resources, PullPlanResult plan, DestinationCapacity.Delivery? reserved)
        {
            return PullEngine.DestinationAllows(player, resources, plan, reserved);
        }

        // What this craft will put into the inventory: the recipe's yield for the quality and
        // amount, plus the crafting panel's bonus amount.
        private static DestinationCapacity.Delivery? CraftedOutput(Recipe piece, int qualityLevel, int amount)
        {
            if (piece == null || piece.m_item == null)
            {
                return null;
            }

            ItemDrop.ItemData item = piece.m_item.m_itemData;
            if (item == null || item.m_shared == null || item.m_shared.m_maxStackSize <= 0)
            {
                return null;
            }

            // The yield covers the quality level and the requested amount; the other outputs of
            // GetAmount are not needed here.
            int yielded = piece.GetAmount(qualityLevel, out _, out _, amount);

            bool upgrading = DestinationCapacity.IsUpgrade(qualityLevel);

            InventoryGui gui = InventoryGui.instance;
            int upgradeBonus = gui != null ? gui.m_craftBonusAmount : 0;
            // A zero or negative reserved amount means nothing needs room, so no delivery is
            // reserved.
            int reservedAmount = DestinationCapacity.ReservedOutputAmount(yielded, upgradeBonus, amount, upgrading);
            if (reservedAmount <= 0)
            {
                return null;
            }

            // The world level is narrowed to a byte to match the delivery's field; the stack size
            // lets the capacity check work out how many slots the output takes.
            return new DestinationCapacity.Delivery(
                item.m_shared.m_name,
                qualityLevel,
                (byte)Game.m_worldLevel,
                reservedAmount,
                item.m_shared.m_maxStackSize);
        }

        /// <summary>Almost-build: a piece is shown when at least some of each requirement is
        /// held in the inventory or in storage in range.</summary>
        private static bool HasAnyOfEach(Player player, Piece.Requirement[] resources)
        {
            if (resources == null)
            {
                // A piece with no requirement list has nothing missing, so it reads as almost
                // buildable.
                return true;
            }

            FeatureFlags flags = PluginConfig.Flags;

            IReadOnlyList<IStorageSource> sources = PullEngine.Collect(PullEngine.OriginOf(player), flags);
            Inventory inventory = player.GetInventory();

            for (int i = 0; i < resources.Length; i++)
            {
                Piece.Requirement requirement = resources[i];
                // Empty slots, missing items and non-positive amounts impose nothing and are
                // skipped rather than failing the piece.
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
                {
                    continue;
                }

                string prefab = PullEngine.PrefabName(requirement);
                if (string.IsNullOrEmpty(prefab))
                {
                    continue;
                }

                // The inventory is matched by shared name while storage is matched by prefab name.
                if (PullEngine.CountHeldBySharedName(inventory, PullEngine.SharedNameOf(requirement)) > 0)
                {
                    continue;
                }

                if (AnySourceHolds(sources, prefab))
                {
                    continue;
                }

                // One requirement found nowhere is enough to hide the piece.
                return false;
            }

            return true;
        }

        private static bool AnySourceHolds(IReadOnlyList<IStorageSource> sources, string prefab)
        {
            for (int i = 0; i < sources.Count; i++)
            {
                IStorageSource source = sources[i];
                // Sources that cannot answer synchronously are skipped, so this count matches what
                // the pull can actually reach at once.
                if (source == null || !source.IsValid || !PullEngine.CanServeSynchronously(source))
                {
                    continue;
                }

                if (source.Count(prefab) > 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The game's own tests for station and DLC availability, which the override
        /// otherwise skips - so a piece cannot read as buildable at a station it has not reached
        /// or of a DLC the player does not own.</summary>
        private static bool StationAndDlcAllow(Player player, Piece piece, Player.RequirementMode mode)
        {
            CraftingStation station = piece.m_craftingStation;
            if (station != null)
            {
                // Almost-build only needs the station to be known; CanBuild needs one in range
                // unless the no-workbench world key is set.
                if (mode == Player.RequirementMode.CanAlmostBuild || mode == Player.RequirementMode.IsKnown)
                {
                    if (player.m_knownStations == null || !player.m_knownStations.ContainsKey(station.m_name))
                    {
                        return false;
                    }
                }
                else if (CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position) == null &&
                         !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                {
                    return false;
                }
            }

            string dlc = piece.m_dlc;
            // Without a DLC manager instance the DLC check is skipped rather than refusing the
            // piece.
            if (!string.IsNullOrEmpty(dlc) && DLCMan.instance != null && !DLCMan.instance.IsDLCInstalled(dlc))
            {
                return false;
            }

            return true;
        }
    }
}
