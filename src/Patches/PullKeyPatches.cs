using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using CraftFromDrawersAndChests.Pull;
using CraftFromDrawersAndChests.Storage;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CraftFromDrawersAndChests.Patches
{
    [HarmonyPatch]
    internal static class PullKeyPatches
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        // Child of the recipe element prefab that holds the amount text.
        private const string ResAmountChild = "res_amount";

        /// <summary>The panel's last observed allow state, so a toggle changes the readout.</summary>
        private static bool lastAllowed = true;

        /// <summary>
        /// The last readout line logged per prefab, so a piece that stays selected logs its sources
        /// once rather than on every refresh.
        /// </summary>
        private static readonly Dictionary<string, string> readoutLogged = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Blocked-storage hints already shown, keyed by prefab and why the storage is blocked,
        /// so the message is not repeated; a new panel opening re-arms it.
        /// </summary>
        private static readonly HashSet<string> hintedBlocked = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Whether the workbench panel was shown at the last check, to spot it opening.</summary>
        private static bool lastPanelVisible;

        /// <summary>
        /// The field is read by reflection. A null here, when the member cannot be resolved, is
        /// passed on to PlacementStatusFrom rather than read.
        /// </summary>
        private static readonly FieldInfo PlacementStatusField = AccessTools.Field(typeof(Player), "m_placementStatus");

        /// <summary>
        /// Crafting with the configured key held pulls the ingredients in first. If storage cannot
        /// supply the whole multi-craft plan, this refuses the button outright -- no crafting and
        /// nothing consumed.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
        [HarmonyPrefix]
        private static bool OnCraftPressedPrefix(InventoryGui.RecipeDataPair ___m_selectedRecipe,
            ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount)
        {
            var flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return true; // original runs
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return true;
            }

            Recipe recipe = ___m_selectedRecipe.Recipe;
            if (recipe == null || recipe.m_item == null)
            {
                return true;
            }

            if (!PullKeyRules.ShouldPull(KeyHeld(flags.PullItemsKey), PreventKeyHeld(flags), flags.SwitchPrevent))
            {
                return true; // no held pull key -> crafting behaves exactly as usual
            }

            // Upgrading crafts the next quality: an item at quality 2 gives level 3. A fresh craft
            // is level 1.
            int qualityLevel = ___m_craftUpgradeItem != null ? ___m_craftUpgradeItem.m_quality + 1 : 1;
            if (qualityLevel > recipe.m_item.m_itemData.m_shared.m_maxQuality)
            {
                return true; // the existing max-upgrade guard runs as before
            }

            // A multi-craft of 5 asks for five times each row's amount. A zero or negative
            // multi-craft amount falls back to one.
            int amount = ___m_multiCrafting && ___m_multiCraftAmount > 0 ? ___m_multiCraftAmount : 1;
            bool pulled;
            // A false return means the pull itself failed. FailureReason then falls back to the
            // inventory-room message when the plan was feasible, since the shortfall was not in
            // stock.
            if (!PullEngine.PullToPlayer(recipe.m_resources, qualityLevel, amount, player, flags, out pulled))
            {
                ShowMessage(player, FailureReason(player, recipe.m_resources, qualityLevel, amount, flags));
                return false; // refused: nothing is crafted
            }

            // A success with nothing pulled means storage could not cover the plan. MissingReason
            // can still come back null, and then the press is refused with no message.
            if (!pulled)
            {
                string blocked = MissingReason(player, recipe.m_resources, qualityLevel, amount, flags);
                if (blocked != null)
                {
                    // Say why, so a silent refusal does not read like a bug.
                    ShowMessage(player, blocked);
                }
                return false; // storage couldn't cover it: refuse outright, nothing is consumed
            }

            ShowMessage(player, flags.PulledMessage);
            Debug(flags, "Pull: pulled the ingredients for '" + recipe.m_item.m_itemData.m_shared.m_name + "'.");
            return false; // the original is skipped for this press
        }

        /// <summary>
        /// Building with the key held pulls the selected piece's materials in first. Without the
        /// key, placement is handed to the craft patches' hold logic.
        /// </summary>
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPrefix]
        private static bool UpdatePlacementPrefix(Player __instance, bool takeInput,
            PieceTable ___m_buildPieces, GameObject ___m_placementGhost)
        {
            var flags = PluginConfig.Flags;
            // Only the local player's placement is handled. For any other player the original
            // UpdatePlacement runs untouched.
            if (flags == null || __instance == null || __instance != Player.m_localPlayer)
            {
                return true;
            }
            if (!BuildPullRules.ShouldIntercept(flags.ModEnabled, KeyHeld(flags.PullItemsKey), PreventKeyHeld(flags), flags.SwitchPrevent,
                    __instance.InPlaceMode(), takeInput, Hud.IsPieceSelectionVisible()))
            {
                return CraftPatches.HoldPlacementForFetch(__instance, takeInput, ___m_buildPieces, ___m_placementGhost);
            }
            // Checked as button-down, so holding the button triggers one pull, not one per frame.
            if (!ZInput.GetButtonDown("Attack") && !ZInput.GetButtonDown("JoyPlace"))
            {
                return true; // not a placement press: the original's ghost upkeep still runs
            }

            Piece piece = ___m_buildPieces != null ? ___m_buildPieces.GetSelectedPiece() : null;
            // The decision is made from whether a piece is selected, whether it is a repair piece,
            // whether a ghost exists and whether the placement status reads as valid.
            BuildPullDecision decision = BuildPullRules.Decide(
                piece != null, piece != null && piece.m_repairPiece, ___m_placementGhost != null,
                BuildPullRules.IsPlacementValid(PlacementStatus(__instance)));
            if (decision == BuildPullDecision.LetVanillaHandle)
            {
                return true;
            }
            if (decision == BuildPullDecision.RefuseWithoutPull)
            {
                return false;
            }

            bool pulled;
            // Quality 0 and a multiplier of 1: pieces are placed one at a time.
            if (!PullEngine.PullToPlayer(piece.m_resources, 0, 1, __instance, flags, out pulled))
            {
                ShowMessage(__instance, FailureReason(__instance, piece.m_resources, 0, 1, flags));
                return false; // keep the ghost: the piece stays held for a retry
            }
            if (!pulled)
            {
                string blocked = MissingReason(__instance, piece.m_resources, 0, 1, flags);
                if (blocked != null)
                {
                    ShowMessage(__instance, blocked);
                }
                return false;
            }

            ShowMessage(__instance, flags.PulledMessage);
            Debug(flags, "Pull: pulled the materials for building piece '" + piece.name + "'.");
            // The original is skipped even after a successful pull, so the press that pulled does
            // not also place the piece.
            return false;
        }

        /// <summary>
        /// While the readout is allowed by the key state, counts the material rows against
        /// inventory plus storage instead. Touches only display text and the text colour,
        /// never crafting state.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        [HarmonyPostfix]
        private static void SetupRequirementPostfix(Transform elementRoot, Piece.Requirement req,
            Player player, int quality, int craftMultiplier)
        {
            FeatureFlags flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return;
            }
            if (!PullKeyRules.AllowByKey(flags.SwitchPrevent, PreventKeyHeld(flags)))
            {
                return; // vanilla readout
            }
            if (req == null || req.m_resItem == null || elementRoot == null || player == null)
            {
                return;
            }

            string prefab = PullEngine.PrefabName(req);
            string sharedName = PullEngine.SharedNameOf(req);
            if (string.IsNullOrEmpty(prefab) || string.IsNullOrEmpty(sharedName))
            {
                return;
            }

            // A row of 3 at a craft multiplier of 4 needs 12.
            int amount = req.GetAmount(quality) * craftMultiplier;
            if (amount <= 0)
            {
                return; // not an item row -- leave the vanilla count text untouched
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // The inventory is matched by shared name, but storage is counted by prefab name.
            int held = PullEngine.CountHeldBySharedName(inventory, sharedName);
            int fromStorage = 0;
            IReadOnlyList<IStorageSource> sources = null;
            // Storage is scanned only when the inventory alone falls short, so a covered row costs
            // no storage lookup. fromStorage then stays 0 and the row never flashes.
            if (held < amount)
            {
                sources = PullEngine.Collect(PullEngine.OriginOf(player), flags);
                for (int i = 0; i < sources.Count; i++)
                {
                    IStorageSource source = sources[i];
                    if (source != null && source.IsValid)
                    {
                        fromStorage += source.Count(prefab);
                    }
                }
            }

            int effective = held + fromStorage;
            // This is logged before the UI lookups below, so a row whose amount text cannot be
            // found is still traced.
            LogReadout(flags, prefab, sharedName, amount, held, fromStorage, player);
            // Consulted only when this row is coming up short.
            int blockedStock = 0;
            StorageBlockReasons blockedReasons = StorageBlockReasons.None;
            // Blocked storage is only scanned for a short row, so blockedStock and blockedReasons
            // stay empty for covered rows.
            if (effective < amount)
            {
                blockedStock = BlockedStock(player, prefab, flags, out blockedReasons);
            }
            Transform amountTransform = elementRoot.Find(ResAmountChild);
            if (amountTransform == null)
            {
                return;
            }
            var amountText = amountTransform.GetComponent<TMP_Text>();
            if (amountText == null)
            {
                return;
            }

            // Short overall but the storage that holds it is switched off, or barred: say so, don't
            // flash "enough" at a row that will in fact refuse the click.
            bool blockedHint = AvailabilityHint.ShouldHint(amount, effective, blockedStock);
            if (blockedHint)
            {
                amountText.color = PluginConfig.BlockedColor;
            }
            else if (fromStorage > 0 && effective >= amount)
            {
                // Flash while storage is what makes up the required amount.
                amountText.color = Mathf.Sin(Time.time * 10f) > 0 ? PluginConfig.FlashColor : PluginConfig.UnFlashColor;
            }

            amountText.text = PullKeyRules.ResourceAmountText(flags.ResourceString, effective, amount);
            if (blockedHint)
            {
                amountText.text += AvailabilityHint.Suffix(flags.BlockedHintSuffix);
                // Shown once per prefab while the panel is open, naming what is in the way.
                ShowBlockedHint(player, req, prefab, blockedReasons, flags);
            }
        }

        /// <summary>
        /// The amount of <paramref name="prefab"/> sitting in range but in blocked storage,
        /// with the reasons they are blocked.
        /// </summary>
        private static int BlockedStock(Player player, string prefab, FeatureFlags flags, out StorageBlockReasons reasons)
        {
            reasons = StorageBlockReasons.None;
            if (player == null || string.IsNullOrEmpty(prefab) || flags == null)
            {
                return 0;
            }
            IReadOnlyList<StorageRegistry.BlockedStorage> blocked =
                PullEngine.CollectBlocked(PullEngine.OriginOf(player), flags);
            int count = 0;
            for (int i = 0; i < blocked.Count; i++)
            {
                IStorageSource source = blocked[i].Source;
                if (source == null || !source.IsValid)
                {
                    continue;
                }
                // Reasons are OR-ed only from sources that actually hold the prefab, so a blocked
                // chest without it adds no reason.
                int held = source.Count(prefab);
                if (held > 0)
                {
                    count += held;
                    reasons |= ReasonOf(blocked[i].Reason);
                }
            }
            return count;
        }

        /// <summary>The flag for a single block reason.</summary>
        private static StorageBlockReasons ReasonOf(StorageBlockReason reason)
        {
            // Unknown values map to None, which adds nothing when OR-ed into the result.
            switch (reason)
            {
                case StorageBlockReason.SwitchedOff:
                    return StorageBlockReasons.SwitchedOff;
                case StorageBlockReason.NoAccess:
                    return StorageBlockReasons.NoAccess;
                default:
                    return StorageBlockReasons.None;
            }
        }

        /// <summary>
        /// Shows -- once per prefab and reason per time the panel opens -- that some stock is held
        /// in blocked storage. Only when the blocked-message setting is on.
        /// </summary>
        private static void ShowBlockedHint(Player player, Piece.Requirement req, string prefab,
            StorageBlockReasons reasons, FeatureFlags flags)
        {
            if (player == null || flags == null || !flags.BlockedMessage || string.IsNullOrEmpty(prefab))
            {
                return;
            }
            // The key joins the prefab with the reason flags. The same prefab blocked for a
            // different set of reasons shows its hint again. Add returns false for a key already
            // present, which suppresses the repeat.
            if (!hintedBlocked.Add(prefab + "|" + ((int)reasons).ToString()))
            {
                return;
            }
            string item = LocalizedItemName(req);
            string message = AvailabilityHint.Message(item, reasons);
            // An empty message shows nothing, but its key stays recorded until the panel next
            // opens or closes.
            if (message.Length == 0)
            {
                return;
            }
            ShowMessage(player, message);
        }

        /// <summary>The requirement's item name through the game's localisation; null when it will not give one.</summary>
        private static string LocalizedItemName(Piece.Requirement req)
        {
            if (req == null || req.m_resItem == null)
            {
                return null;
            }
            ItemDrop.ItemData data = req.m_resItem.m_itemData;
            if (data == null || data.m_shared == null || string.IsNullOrEmpty(data.m_shared.m_name))
            {
                return null;
            }
            Localization localization = Localization.instance;
            // Falls back to the raw name token when no localisation instance exists.
            return localization != null ? localization.Localize(data.m_shared.m_name) : data.m_shared.m_name;
        }

        /// <summary>
        /// Debug-only readout of a requirement: held and stored counts and, when storage holds none
        /// of a short item, each source in range with its distance, switch state and count.
        /// Logged once per prefab until the reading changes.
        /// </summary>
        private static void LogReadout(FeatureFlags flags, string prefab, string sharedName,
            int amount, int held, int fromStorage, Player player)
        {
            if (flags == null || !flags.IsDebug)
            {
                return;
            }
            var readout = new System.Text.StringBuilder();
            readout.Append("Readout '").Append(prefab).Append("' (").Append(sharedName).Append("): held ")
                .Append(held).Append(" + storage ").Append(fromStorage).Append(" of ").Append(amount).Append(" required");
            // The per-source breakdown is built only when the item is short and pullable storage
            // holds none of it.
            if (held < amount && fromStorage == 0 && player != null)
            {
                Vec3 origin = PullEngine.OriginOf(player);
                // The switched-off ones too: a drawer that is OFF is the usual reason the name
                // matches nothing.
                IReadOnlyList<IStorageSource> all = PullEngine.CollectIncludingSwitchedOff(origin, flags);
                readout.Append(" | nothing pullable holds it; ").Append(all.Count).Append(" source(s) in range:");
                for (int i = 0; i < all.Count; i++)
                {
                    IStorageSource source = all[i];
                    if (source == null || !source.IsValid)
                    {
                        continue;
                    }
                    readout.Append(" [").Append(source.Kind).Append(' ').Append(source.ObjectName)
                        .Append(' ').Append(Mathf.RoundToInt(source.Position.DistanceTo(origin))).Append("m");
                    if (source.ToggledOff)
                    {
                        readout.Append(" OFF");
                    }
                    readout.Append(" count=").Append(source.Count(prefab));
                    var drawer = source as DrawerSource;
                    string raw;
                    int contentKeys;
                    bool hasStacks;
                    if (drawer != null && drawer.TryReadRaw(out raw, out contentKeys, out hasStacks))
                    {
                        readout.Append(" zdo='").Append(raw).Append("'x").Append(contentKeys);
                    }
                    readout.Append(']');
                }
            }
            string line = readout.ToString();
            string previous;
            // The whole line is compared, so a change in any count or source logs again. This file
            // keeps one line per prefab and never clears the dictionary.
            if (readoutLogged.TryGetValue(prefab, out previous) && previous == line)
            {
                return;
            }
            readoutLogged[prefab] = line;
            Log.LogInfo(line);
        }

        /// <summary>
        /// Runs before the inventory panel's update. When the allow state changes while the panel
        /// is visible, it reruns the crafting panel refresh, so the readout follows the key
        /// without a selection change.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "Update")]
        [HarmonyPrefix]
        private static void InventoryGuiUpdatePrefix(InventoryGui __instance, Animator ___m_animator)
        {
            // Runs regardless of the key state so queued craft pulls are always drained.
            CraftPatches.TickPendingCraft();

            // lastAllowed is updated on every frame, even while the panel is hidden. A key toggled
            // while the panel was closed therefore does not count as a change when it opens.
            bool allowed = AllowByKey();
            bool changed = allowed != lastAllowed;
            lastAllowed = allowed;

            bool visible = __instance != null && ___m_animator != null && ___m_animator.GetBool("visible");
            // Both opening and closing clear the hints, so a hint shown while the panel was open
            // can repeat on the next opening.
            if (visible != lastPanelVisible)
            {
                lastPanelVisible = visible;
                hintedBlocked.Clear(); // re-armed so each panel opening may say it once
            }
            // The panel refresh runs only for an allow-state change while the panel is visible.
            if (!changed || !visible)
            {
                return;
            }

            if (Player.m_localPlayer == null)
            {
                return;
            }

            // Looked up by name and signature each time a refresh is needed. When the method is
            // absent, the readout keeps its old state until the game refreshes the panel itself.
            MethodInfo updateCrafting = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) });
            if (updateCrafting != null)
            {
                updateCrafting.Invoke(__instance, new object[] { false }); // focusView = false
            }
        }

        private static string FailureReason(Player player, Piece.Requirement[] requirements, int qualityLevel, int multiplier, FeatureFlags flags)
        {
            return MissingReason(player, requirements, qualityLevel, multiplier, flags) ?? "Not enough room in your inventory to pull these materials.";
        }

        /// <summary>
        /// The message to show when the rows can't be covered by inventory plus storage, naming
        /// the short items. Null when the plan is feasible.
        /// </summary>
        private static string MissingReason(Player player, Piece.Requirement[] requirements, int qualityLevel, int multiplier, FeatureFlags flags)
        {
            IReadOnlyList<IStorageSource> sources;
            PullPlanResult plan = PullEngine.PlanFor(requirements, qualityLevel, multiplier, player, flags, out sources);
            // Only plan.Feasible decides the result; the collected sources are not used here.
            return plan.Feasible ? null : PullKeyRules.MissingMessage(plan.MissingItemNames);
        }

        private static int PlacementStatus(Player player)
        {
            // Returns -1 when there is no player. Otherwise PlacementStatusFrom is told whether
            // the field resolved, and gets a null value when it did not.
            return player != null ? BuildPullRules.PlacementStatusFrom(PlacementStatusField != null,
                PlacementStatusField != null ? PlacementStatusField.GetValue(player) : null) : -1;
        }

        /// <summary>Whether the configured prevent key is currently held.</summary>
        private static bool PreventKeyHeld(FeatureFlags flags)
        {
            return flags != null && KeyHeld(flags.PreventModKey);
        }

        /// <summary>
        /// Whether the storage readout should apply right now: needs the whole feature on
        /// and the prevent key state to allow it in the configured mode.
        /// </summary>
        internal static bool AllowByKey()
        {
            FeatureFlags flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return false;
            }
            return PullKeyRules.AllowByKey(flags.SwitchPrevent, KeyHeld(flags.PreventModKey));
        }

        /// <summary>
        /// Unity input polling for a configured key; an unconfigured key never reads true.
        /// A name Unity's input does not know also reads false.
        /// </summary>
        internal static bool KeyHeld(string key)
        {
            if (!ToggleRules.IsKeyConfigured(key))
            {
                return false;
            }
            try
            {
                // Input.GetKey throws ArgumentException for a key name Unity does not know. The
                // catch turns that into false rather than throwing on every poll.
                return Input.GetKey(ToggleRules.InputKeyName(key));
            }
            catch
            {
                return false;
            }
        }

        private static void ShowMessage(Player player, string message)
        {
            if (player == null || string.IsNullOrEmpty(message))
            {
                return;
            }
            player.Message(MessageHud.MessageType.Center, message);
        }

        private static void Debug(FeatureFlags flags, string message)
        {
            if (flags != null && flags.IsDebug)
            {
                Log.LogInfo(message);
            }
        }
    }
}
