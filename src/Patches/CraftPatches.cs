/*
 * Harmony patches on the player's requirement checks, resource consumption, the crafting menu's
 * craft action and placement presses let recipes and pieces count materials held in storage
 * sources that a PullEngine plan can reach. Each check builds a plan from the requirements,
 * quality and multiplier, and succeeds when the plan is feasible and the inventory has room for
 * the pulled materials and any crafted output. When part of the cost must be fetched from another
 * player's chest, the craft or placement is recorded in static fields and the pull is started.
 * TickPendingCraft later replays the held craft once the cost is on hand, or drops it when
 * CraftPaymentRules says to abandon. Every entry point steps aside when the mod flag is off or the
 * pull key disallows pulling.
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
    /// The bare class attribute lets Harmony apply the per-method targets below; all state is
    /// static, so at most one menu craft and one piece are held at a time.
    /// </summary>
    [HarmonyPatch]
    internal static class CraftPatches
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        // A craft whose materials are still arriving from another player's chest; the menu's
        // recipe, upgrade and multi-craft amount are kept to check its cost again.
        private static Recipe pendingRecipe;
        /// <summary>
        /// Null means a fresh craft at quality 1; otherwise the held craft targets this item's
        /// quality plus one.
        /// </summary>
        private static ItemDrop.ItemData pendingUpgradeItem;
        private static int pendingMultiplier;
        /// <summary>
        /// True from the moment a fetch for a menu craft starts until TickPendingCraft resolves it;
        /// while set, DoCraftingPrefix swallows every craft press.
        /// </summary>
        private static bool craftHeld;
        /// <summary>
        /// Time.time when the hold began; its age is what EvaluatePending weighs against the
        /// arrival of the materials.
        /// </summary>
        private static float craftHeldSince;
        // A placement whose materials are still arriving, and when its fetch was started.
        private static Piece pendingPiece;
        private static float pendingPieceSince;
        /// <summary>
        /// DoCrafting is looked up by name on first use and cached here for later replays.
        /// </summary>
        private static MethodInfo doCraftingMethod;

        /// <summary>
        /// Only widens a vanilla "no": when the inventory falls short, the recipe counts as
        /// available if the plan is feasible and the inventory can take both the pulled materials
        /// and the crafted output for this quality and amount.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        [HarmonyPostfix]
        private static void HaveRequirementItemsPostfix(Player __instance, Recipe piece, bool discover, int qualityLevel, int amount, ref bool __result)
        {
            // A discovery query keeps its vanilla answer, so storage contents only change whether
            // a recipe can be crafted.
            if (__result || discover || piece == null || __instance == null || !Enabled()) return;
            if (!PullKeyPatches.AllowByKey()) return;

            // Either-or costs keep their vanilla handling.
            if (piece.m_requireOnlyOneIngredient) return;
            __result = CanReach(__instance, piece.m_resources, qualityLevel, amount, CraftedOutput(piece, qualityLevel, amount));
        }

        /// <summary>
        /// For pieces only CanBuild and CanAlmostBuild are widened; other modes keep vanilla's
        /// answer. CanBuild needs the full cost at quality 0 and multiplier 1 with no output
        /// reserved, while CanAlmostBuild needs only one of each material anywhere in reach.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new Type[] { typeof(Piece), typeof(Player.RequirementMode) })]
        [HarmonyPostfix]
        private static void HaveRequirementsPiecePostfix(Player __instance, Piece piece, Player.RequirementMode mode, ref bool __result)
        {
            if (__result || piece == null || __instance == null || !Enabled()) return;
            if (!PullKeyPatches.AllowByKey()) return;

            switch (mode)
            {
                case Player.RequirementMode.CanBuild:
                case Player.RequirementMode.CanAlmostBuild:
                    // A true here replaces vanilla's false whatever caused it, so the station and
                    // DLC conditions have to be checked here as well.
                    if (!StationAndDlcAllow(__instance, piece, mode)) return;
                    __result = mode == Player.RequirementMode.CanAlmostBuild
                        ? HasAnyOfEach(__instance, piece.m_resources)
                        : CanReach(__instance, piece.m_resources, 0, 1, null);
                    return;
            }
        }

        /// <summary>
        /// Returning false skips vanilla consumption entirely; returning true lets vanilla remove
        /// the cost from the inventory, which only happens once the pulled materials are actually
        /// held.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        [HarmonyPrefix]
        private static bool ConsumeResourcesPrefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int multiplier)
        {
            if (__instance == null || requirements == null || !Enabled()) return true;
            if (!PullKeyPatches.AllowByKey()) return true;

            // The plan is rebuilt at the moment of payment because storage contents and the
            // player's position may have changed since the availability check.
            BuildPlan(__instance, requirements, qualityLevel, multiplier, out IReadOnlyList<Storage.IStorageSource> sources, out PullPlanResult plan);

            // Never eat the recipe out of the inventory: if any of it is not within
            // range anymore, take nothing.
            if (!plan.Feasible)
            {
                Log.LogWarning("Not consuming: the materials are no longer within range (" + string.Join(", ", plan.MissingItemNames) + ").");
                return false;
            }

            // Move it first. Eating the player's own items while the rest is still on its
            // way would charge for something that never lands.
            if (plan.Lines.Count > 0 && !PullEngine.Execute(plan, sources, __instance))
            {
                Log.LogWarning("Not consuming: a storage pull could not be completed, so the materials already moved are left in the inventory rather than eaten.");
                return false;
            }

            // Pulls from another player's chest return before the items land; a fresh plan that
            // still has lines means some of the cost is not yet in the inventory.
            if (!HoldsWholeCost(__instance, requirements, qualityLevel, multiplier))
            {
                Log.LogWarning("Not consuming: part of the cost is still on its way from another player's chest, so nothing is eaten (the delivery lands in the inventory shortly).");
                return false;
            }

            return true;
        }

        // Is the player holding the craft's whole cost, without any of it waiting on another
        // player's chest? True when there is no player, so a missing player never parks a craft.
        private static bool HoldsWholeCost(Player player, Piece.Requirement[] resources, int qualityLevel, int multiplier)
        {
            // A missing requirement list is treated the same way, as nothing left to wait for.
            if (player == null || resources == null) return true;
            BuildPlan(player, resources, qualityLevel, multiplier, out _, out PullPlanResult plan);
            // A plan with no lines needs no pull, meaning the inventory alone covers the cost at
            // this quality and multiplier.
            return plan.Lines.Count == 0;
        }

        /// <summary>
        /// The triple-underscore parameters are Harmony-injected private fields of InventoryGui:
        /// the selected recipe, the item being upgraded and the multi-craft settings.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
        [HarmonyPrefix]
        private static bool DoCraftingPrefix(InventoryGui __instance, Player player, InventoryGui.RecipeDataPair ___m_selectedRecipe,
            ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount)
        {
            if (__instance == null || player == null || !Enabled()) return true;
            if (!PullKeyPatches.AllowByKey()) return true;
            if (craftHeld) return false; // a fetch is already on its way

            Recipe recipe = ___m_selectedRecipe.Recipe;
            if (recipe == null || recipe.m_item == null || recipe.m_resources == null) return true;

            // Either-or costs and over-max upgrades keep their vanilla handling.
            if (recipe.m_requireOnlyOneIngredient) return true;
            // Upgrading a quality 2 item targets quality 3; with no upgrade item the target is 1.
            // Targets beyond the item's max quality are left to vanilla.
            int targetQuality = ___m_craftUpgradeItem != null ? ___m_craftUpgradeItem.m_quality + 1 : 1;
            if (targetQuality > recipe.m_item.m_itemData.m_shared.m_maxQuality) return true;

            // With multi-craft on and an amount of 5 the plan covers five times the cost; a zero
            // or negative amount falls back to a single craft.
            int multiplier = ___m_multiCrafting && ___m_multiCraftAmount > 0 ? ___m_multiCraftAmount : 1;
            BuildPlan(player, recipe.m_resources, targetQuality, multiplier, out IReadOnlyList<Storage.IStorageSource> sources, out PullPlanResult plan);

            // Decide folds feasibility, inventory room including the crafted output, and the count
            // of lines that must be fetched into one action: pay from the inventory, refuse, or
            // pull and hold.
            CraftPaymentAction action = CraftPaymentRules.Decide(plan.Feasible,
                DestinationAllows(player, recipe.m_resources, plan, CraftedOutput(recipe, targetQuality, multiplier)),
                PullEngine.CountLinesNeedingFetch(plan, sources));
            if (action == CraftPaymentAction.WholeCostOnHand) return true;

            if (action == CraftPaymentAction.Refuse)
            {
                Log.LogWarning("Not crafting: the materials could not be secured (" + string.Join(", ", plan.MissingItemNames) + ").");
                return false;
            }

            // The craft is held back until the materials land, then completed through
            // DoCrafting again.
            if (!PullEngine.Execute(plan, sources, player))
            {
                Log.LogWarning("Not crafting: a storage pull could not be completed.");
                return false;
            }

            // These fields let TickPendingCraft rebuild the same cost check later without the
            // menu's private state.
            craftHeld = true;
            craftHeldSince = Time.time;
            pendingRecipe = recipe;
            pendingUpgradeItem = ___m_craftUpgradeItem;
            pendingMultiplier = multiplier;
            Log.LogWarning("Holding the craft of '" + recipe.m_item.m_itemData.m_shared.m_name + "' until " + RoutedNames(plan, sources) + " arrive from another player's chest.");
            return false;
        }

        /// <summary>
        /// Builds the log text naming the materials still to be fetched, localized when a
        /// Localization instance exists, with a generic phrase when the plan names none.
        /// </summary>
        private static string RoutedNames(PullPlanResult plan, IReadOnlyList<Storage.IStorageSource> sources)
        {
            IReadOnlyList<string> names = PullEngine.NamesNeedingFetch(plan, sources);
            if (names == null || names.Count == 0) return "the remaining materials";

            Localization localization = Localization.instance;
            var localized = new List<string>(names.Count);
            for (int i = 0; i < names.Count; i++) localized.Add(localization != null ? localization.Localize(names[i]) : names[i]);
            return string.Join(", ", localized);
        }

        /// <summary>
        /// Does nothing unless a craft is held. A missing player or recipe simply drops the hold;
        /// otherwise the target quality is derived as in DoCraftingPrefix and EvaluatePending
        /// decides from whether the whole cost is held and how many seconds have passed.
        /// </summary>
        internal static void TickPendingCraft()
        {
            if (!craftHeld) return;

            Player player = Player.m_localPlayer;
            if (player == null || pendingRecipe == null)
            {
                craftHeld = false;
                return;
            }

            int targetQuality = pendingUpgradeItem != null ? pendingUpgradeItem.m_quality + 1 : 1;
            PendingCraftOutcome outcome = CraftPaymentRules.EvaluatePending(
                HoldsWholeCost(player, pendingRecipe.m_resources, targetQuality, pendingMultiplier),
                Time.time - craftHeldSince);
            if (outcome == PendingCraftOutcome.Wait) return;
            // The hold is cleared before replaying, otherwise the replayed DoCrafting would hit
            // the craftHeld check and be swallowed.
            craftHeld = false;
            if (outcome == PendingCraftOutcome.Abandon)
            {
                Log.LogWarning("Gave up holding the craft: the materials never arrived from the other player's chest. Nothing was crafted.");
                return;
            }

            // The replay passes through DoCraftingPrefix again, which now finds the cost on hand
            // and lets vanilla craft.
            InvokeCraft(player);
        }

        // Completes the held craft. The menu is still open with the recipe selected, so the
        // vanilla path runs and finds the materials it just waited for.
        private static void InvokeCraft(Player player)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || player == null) return;
            if (doCraftingMethod == null) doCraftingMethod = AccessTools.Method(typeof(InventoryGui), "DoCrafting");
            if (doCraftingMethod == null) return;
            // Reflection wraps errors from DoCrafting in an exception; only its message is logged
            // and the craft stays undone.
            try { doCraftingMethod.Invoke(gui, new object[] { player }); }
            catch (Exception e) { Log.LogWarning("Could not complete the held craft: " + e.Message); }
        }

        // A placement press whose materials must first be fetched is swallowed while the
        // fetch runs.
        internal static bool HoldPlacementForFetch(Player player, bool takeInput, PieceTable pieces, GameObject ghost)
        {
            // Returning true lets the press go ahead as vanilla would; returning false swallows
            // it.
            if (player == null || !Enabled() || !PullKeyPatches.AllowByKey()) return true;
            if (!takeInput || ghost == null || !player.InPlaceMode()) return true;

            // Only the confirm press in this frame, mouse Attack or gamepad JoyPlace, is
            // considered; other input passes through.
            bool confirmPress = ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace");
            if (!confirmPress) return true;

            Piece piece = pieces != null ? pieces.GetSelectedPiece() : null;
            // Repair mode and pieces with no resource list keep vanilla handling.
            if (piece == null || piece.m_repairPiece || piece.m_resources == null) return true;
            // A press for the piece whose fetch is still on its way is swallowed, not fetched again.
            if (piece == pendingPiece)
            {
                // Once the pending piece's cost has arrived or the wait has ended, the pending
                // mark is dropped and the press is planned afresh below.
                if (CraftPaymentRules.EvaluatePending(HoldsWholeCost(player, piece.m_resources, 0, 1),
                        Time.time - pendingPieceSince) == PendingCraftOutcome.Wait) return false;
                pendingPiece = null;
            }

            // Pieces are planned at quality 0 and multiplier 1, and no crafted output is reserved
            // since a placement adds nothing to the inventory.
            BuildPlan(player, piece.m_resources, 0, 1, out IReadOnlyList<Storage.IStorageSource> sources, out PullPlanResult plan);
            CraftPaymentAction action = CraftPaymentRules.Decide(plan.Feasible,
                DestinationAllows(player, piece.m_resources, plan, null),
                PullEngine.CountLinesNeedingFetch(plan, sources));
            if (action == CraftPaymentAction.WholeCostOnHand) return true;
            if (action == CraftPaymentAction.Refuse) return false;
            if (!PullEngine.Execute(plan, sources, player)) return false;
            pendingPiece = piece;
            pendingPieceSince = Time.time;
            Log.LogWarning("Holding the placement of '" + piece.name + "' until " + RoutedNames(plan, sources) + " arrive from another player's chest.");
            // Nothing here replays the press; once the materials land, the next press finds them
            // on hand and goes through. Until then, or until the wait times out, presses are
            // swallowed above.
            return false;
        }

        /// <summary>
        /// Missing configuration flags count as disabled.
        /// </summary>
        private static bool Enabled()
        {
            FeatureFlags flags = PluginConfig.Flags;
            return flags != null && flags.ModEnabled;
        }

        /// <summary>
        /// The reserved delivery, when given, is output the inventory must also have room for next
        /// to the pulled materials.
        /// </summary>
        private static bool CanReach(Player player, Piece.Requirement[] resources, int qualityLevel, int multiplier, DestinationCapacity.Delivery? reserved)
        {
            BuildPlan(player, resources, qualityLevel, multiplier, out _, out PullPlanResult plan);
            return plan.Feasible && DestinationAllows(player, resources, plan, reserved);
        }

        private static void BuildPlan(Player player, Piece.Requirement[] resources, int qualityLevel, int multiplier,
            out IReadOnlyList<Storage.IStorageSource> sources, out PullPlanResult plan)
        {
            plan = PullEngine.PlanFor(resources, qualityLevel, multiplier, player, PluginConfig.Flags, out sources);
        }

        private static bool DestinationAllows(Player player, Piece.Requirement[] resources, PullPlanResult plan, DestinationCapacity.Delivery? reserved)
        {
            return PullEngine.DestinationAllows(player, resources, plan, reserved);
        }

        // The crafted output the inventory has to make room for, or null when there is none.
        private static DestinationCapacity.Delivery? CraftedOutput(Recipe recipe, int qualityLevel, int amount)
        {
            if (recipe == null || recipe.m_item == null) return null;
            ItemDrop.ItemData data = recipe.m_item.m_itemData;
            if (data == null || data.m_shared == null || data.m_shared.m_maxStackSize <= 0) return null;

            int baseAmount = recipe.GetAmount(qualityLevel, out _, out _, amount);
            bool upgraded = DestinationCapacity.IsUpgrade(qualityLevel);

            // The bonus is read from the open crafting menu and is zero when there is no menu
            // instance.
            int extra = (InventoryGui.instance != null) ? InventoryGui.instance.m_craftBonusAmount : 0;
            int total = DestinationCapacity.ReservedOutputAmount(baseAmount, extra, amount, upgraded);
            if (total <= 0) return null;

            // The delivery is keyed by the item's shared name, quality and current world level,
            // with the stack size used to fit it into slots.
            return new DestinationCapacity.Delivery(data.m_shared.m_name, qualityLevel, (byte)Game.m_worldLevel, total, data.m_shared.m_maxStackSize);
        }

        /// <summary>
        /// Each requirement with a positive amount must have at least one matching item in the
        /// inventory, matched by shared name, or in a valid source, matched by prefab. Needing 10
        /// wood with a single piece in a chest passes. A null list, and entries with no item, no
        /// amount or no prefab name, count as met.
        /// </summary>
        private static bool HasAnyOfEach(Player player, Piece.Requirement[] resources)
        {
            if (resources == null) return true;

            FeatureFlags flags = PluginConfig.Flags;
            IReadOnlyList<Storage.IStorageSource> sources = PullEngine.Collect(PullEngine.OriginOf(player), flags);
            Inventory inventory = player.GetInventory();
            for (int i = 0; i < resources.Length; i++)
            {
                Piece.Requirement requirement = resources[i];
                if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0) continue;

                string prefab = PullEngine.PrefabName(requirement);
                if (string.IsNullOrEmpty(prefab)) continue;
                if (PullEngine.CountHeldBySharedName(inventory, PullEngine.SharedNameOf(requirement)) <= 0 && !AnySourceHolds(sources, prefab))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Null and invalid sources are skipped, so a destroyed or unloaded container never counts
        /// as holding anything.
        /// </summary>
        private static bool AnySourceHolds(IReadOnlyList<Storage.IStorageSource> sources, string prefab)
        {
            for (int i = 0; i < sources.Count; i++)
            {
                Storage.IStorageSource source = sources[i];
                if (source != null && source.IsValid && source.Count(prefab) > 0) return true;
            }

            return false;
        }

        /// <summary>
        /// For CanAlmostBuild and IsKnown the player only has to know the station. For other modes
        /// a station of that name must be in build range, unless the NoWorkbench global key is set.
        /// A piece tied to a DLC is refused when DLCMan reports it not installed; with no DLCMan
        /// instance the DLC check is skipped.
        /// </summary>
        private static bool StationAndDlcAllow(Player player, Piece piece, Player.RequirementMode mode)
        {
            CraftingStation station = piece.m_craftingStation;
            if (station != null)
            {
                if (mode == Player.RequirementMode.CanAlmostBuild || mode == Player.RequirementMode.IsKnown)
                {
                    if (player.m_knownStations == null || !player.m_knownStations.ContainsKey(station.m_name)) return false;
                }
                else if (CraftingStation.HaveBuildStationInRange(station.m_name, player.transform.position) == null
                    && !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
                {
                    return false;
                }
            }

            string dlc = piece.m_dlc;
            if (!string.IsNullOrEmpty(dlc) && DLCMan.instance != null && !DLCMan.instance.IsDLCInstalled(dlc)) return false;

            return true;
        }
    }
}
