/*
 * Lets a held pull key move a recipe's or build piece's materials from reachable storage into the
 * player's inventory, and makes the requirement panel count that storage too. The craft and place
 * presses are caught in Harmony prefixes: each works out quality and multiplier, calls
 * PullEngine.PullToPlayer, reports why it failed, and returns false so the game's own craft or
 * placement does not run on that press. A postfix rewrites the amount text that SetupRequirement
 * draws. Static fields carry state between frames: key and panel visibility drive a redraw and a
 * hint reset in the InventoryGui.Update prefix, and two collections keep log lines and messages
 * from repeating. AllowByKey and KeyHeld are also used by CraftPatches.
 */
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
using TMP = TMPro;

namespace CraftFromDrawersAndChests.Patches
{
    /// <summary>
    /// Pull on the craft press, Pull on the build press, and the requirement panel's own readout.
    ///
    /// The readout is patched because the game's own SetupRequirement count only counts the
    /// inventory, which is wrong once storage holds the materials.
    /// </summary>
    [HarmonyPatch]
    internal static class PullKeyPatches
    {
        /// <summary>
        /// Name of the child under a requirement element that holds the amount text; if no such
        /// child exists, the postfix leaves the game's own text alone.
        /// </summary>
        private const string ResAmountChild = "res_amount";

        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        /// <summary>
        /// Key state seen by the previous Update prefix call. It starts true, so a first reading of
        /// false counts as a change.
        /// </summary>
        private static bool lastAllowed = true;
        /// <summary>
        /// Last debug readout line logged per prefab, used to log a line only when it differs from
        /// the one before.
        /// </summary>
        private static readonly Dictionary<string, string> readoutLogged = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of the form prefab plus "|" plus reason flags whose blocked hint has already been
        /// shown. The set is cleared whenever the panel's visibility changes.
        /// </summary>
        private static readonly HashSet<string> hintedBlocked = new HashSet<string>(StringComparer.Ordinal);
        // m_placementStatus is private, so it is reached through a cached field info.
        private static readonly FieldInfo PlacementStatusField =
            AccessTools.Field(typeof(Player), "m_placementStatus");

        /// <summary>
        /// Returning true hands the press to the game. Every path that tries a pull returns false,
        /// so on that press the materials are only moved and the craft itself does not run.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
        [HarmonyPrefix]
        private static bool OnCraftPressedPrefix(InventoryGui.RecipeDataPair ___m_selectedRecipe,
            ItemDrop.ItemData ___m_craftUpgradeItem, bool ___m_multiCrafting, int ___m_multiCraftAmount)
        {
            // A missing flags object or a disabled mod leaves the press untouched.
            FeatureFlags flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return true;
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

            // Held pull key combined with the prevent key and 'Switch Prevent'.
            if (!PullKeyRules.ShouldPull(KeyHeld(flags.PullItemsKey), PreventKeyHeld(flags), flags.SwitchPrevent))
            {
                return true;
            }

            // Upgrading targets the selected item's quality plus one, and a new craft targets
            // quality 1. For example, upgrading a quality 2 item plans for quality 3. If the
            // target is above m_maxQuality, for example 4 against a maximum of 3, the game handles
            // the press.
            int qualityLevel = ___m_craftUpgradeItem != null ? ___m_craftUpgradeItem.m_quality + 1 : 1;
            if (qualityLevel > recipe.m_item.m_itemData.m_shared.m_maxQuality)
            {
                return true;
            }

            // The multi-craft amount counts only when multi-crafting is on and the amount is
            // positive. A multi-craft of 5 pulls the ingredients for 5 crafts, and anything else
            // pulls for 1.
            int multiplier = ___m_multiCrafting && ___m_multiCraftAmount > 0 ? ___m_multiCraftAmount : 1;

            // A false return means the pull failed outright, while completed reports whether it
            // finished. FailureReason prefers the missing-materials line and falls back to the
            // room message.
            if (!PullEngine.PullToPlayer(recipe.m_resources, qualityLevel, multiplier, player, flags,
                out bool completed))
            {
                ShowMessage(player, FailureReason(player, recipe.m_resources, qualityLevel, multiplier, flags));
                return false;
            }

            if (!completed)
            {
                // The plan is built again after the attempt. When it now reads as feasible,
                // MissingReason gives null and no message is shown.
                string missing = MissingReason(player, recipe.m_resources, qualityLevel, multiplier, flags);
                if (missing != null)
                {
                    ShowMessage(player, missing);
                }

                return false;
            }

            // Success also returns false, so the materials arrive in the inventory but nothing is
            // crafted on this press.
            ShowMessage(player, flags.PulledMessage);
            Debug(flags, $"Pull: pulled the ingredients for '{recipe.m_item.m_itemData.m_shared.m_name}'.");

            return false;
        }

        // Only the place press is intercepted, and only when the ghost's own placement status
        // is valid - other presses behave exactly as before.
        [HarmonyPatch(typeof(Player), "UpdatePlacement")]
        [HarmonyPrefix]
        private static bool UpdatePlacementPrefix(Player __instance, bool takeInput, PieceTable ___m_buildPieces,
            GameObject ___m_placementGhost)
        {
            // Only the local player's placement is handled, and UpdatePlacement runs untouched for
            // anyone else.
            FeatureFlags flags = PluginConfig.Flags;
            if (flags == null || __instance == null || __instance != Player.m_localPlayer)
            {
                return true;
            }

            if (!BuildPullRules.ShouldIntercept(flags.ModEnabled, KeyHeld(flags.PullItemsKey),
                PreventKeyHeld(flags), flags.SwitchPrevent, __instance.InPlaceMode(), takeInput,
                Hud.IsPieceSelectionVisible()))
            {
                return true;
            }

            // Only the frame in which Attack or JoyPlace goes down is taken. Every other frame of
            // placement runs as normal.
            if (!ZInput.GetButtonDown("Attack") && !ZInput.GetButtonDown("JoyPlace"))
            {
                return true;
            }

            // The piece may be null. Decide receives only booleans derived from it, so it never
            // touches the piece itself.
            Piece piece = ___m_buildPieces != null ? ___m_buildPieces.GetSelectedPiece() : null;

            BuildPullDecision decision = BuildPullRules.Decide(
                piece != null,
                piece != null && piece.m_repairPiece,
                ___m_placementGhost != null,
                BuildPullRules.IsPlacementValid(PlacementStatus(__instance)));

            if (decision == BuildPullDecision.RunOriginal)
            {
                return true;
            }

            // Refusing swallows the press: nothing is pulled and nothing is placed. The path after
            // this dereferences piece, so it relies on Decide choosing a pull only when a piece
            // was found.
            if (decision == BuildPullDecision.RefuseWithoutPull)
            {
                return false;
            }

            // Quality 0 and multiplier 1 are the same values CraftPatches uses for its piece
            // checks, so the check and the pull agree on amounts.
            if (!PullEngine.PullToPlayer(piece.m_resources, 0, 1, __instance, flags, out bool completed))
            {
                ShowMessage(__instance, FailureReason(__instance, piece.m_resources, 0, 1, flags));
                return false;
            }

            if (!completed)
            {
                string missing = MissingReason(__instance, piece.m_resources, 0, 1, flags);
                if (missing != null)
                {
                    ShowMessage(__instance, missing);
                }

                return false;
            }

            // As with crafting, the placement is skipped once the materials have been pulled.
            ShowMessage(__instance, flags.PulledMessage);
            Debug(flags, $"Pull: pulled the materials for building piece '{piece.name}'.");

            return false;
        }

        // The required-resource readout counts storage too. Colours are only changed where
        // storage covers the requirement or a blocked source holds it.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        [HarmonyPostfix]
        private static void SetupRequirementPostfix(Transform elementRoot, Piece.Requirement req, Player player, int quality, int craftMultiplier)
        {
            FeatureFlags flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                return;
            }

            // The readout follows the same key condition as the pull itself.
            if (!PullKeyRules.AllowByKey(flags.SwitchPrevent, PreventKeyHeld(flags)))
            {
                return;
            }

            // Any missing input leaves the game's readout as drawn.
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

            // Required amount for this quality times the multiplier, for example GetAmount 4 times
            // 3 gives 12. A result of zero or less leaves the game's text.
            int amount = req.GetAmount(quality) * craftMultiplier;
            if (amount <= 0)
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            if (inventory == null)
            {
                return;
            }

            // The inventory is counted by shared name, while storage is counted by prefab name.
            int held = PullEngine.CountHeldBySharedName(inventory, sharedName);
            int fromStorage = 0;
            IReadOnlyList<IStorageSource> sources = null;
            // When the inventory already covers the amount, for example holding 12 of 12, storage
            // is never collected, fromStorage stays 0 and the text never flashes.
            bool storageMatters = held < amount;
            if (storageMatters)
            {
                // Gathered only when the inventory alone does not meet the requirement.
                sources = PullEngine.Collect(PullEngine.OriginOf(player), flags);
                for (int i = 0; i < sources.Count; i++)
                {
                    IStorageSource source = sources[i];
                    // Sources that are invalid or cannot answer synchronously are skipped, the
                    // same filter AnySourceHolds applies in CraftPatches.
                    if (source == null || !source.IsValid || !PullEngine.CanServeSynchronously(source))
                    {
                        continue;
                    }

                    fromStorage += source.Count(prefab);
                }
            }

            // For example, 5 held plus 9 in storage gives 14, which covers 12, so the text
            // flashes.
            int total = held + fromStorage;

            // Logged before the text lookups, so the debug line is written even when the element
            // has no amount text.
            LogReadout(flags, prefab, sharedName, amount, held, fromStorage, player);

            // Only when the displayed count falls short do blocked sources - switched off, or
            // without access - get looked at.
            int blocked = 0;
            StorageBlockReasons blockedReasons = StorageBlockReasons.None;
            // Blocked sources are queried only when inventory and pullable storage together fall
            // short.
            if (total < amount)
            {
                blocked = BlockedStock(player, prefab, flags, out blockedReasons);
            }

            Transform resAmount = elementRoot.Find(ResAmountChild);
            if (resAmount == null)
            {
                return;
            }

            TMP.TMP_Text text = resAmount.GetComponent<TMP.TMP_Text>();
            if (text == null)
            {
                return;
            }

            // Blocked colour when the shortfall is held by a blocked source; flashing when
            // storage covers what the inventory lacks.
            bool hasHint = AvailabilityHint.ShouldHint(amount, total, blocked);
            // The hint colour takes precedence over flashing. When neither applies, the game's
            // colour stays.
            if (hasHint)
            {
                text.color = PluginConfig.BlockedColor;
            }
            else if (storageMatters && total >= amount)
            {
                // The colour is picked at the moment of the call. sin(Time.time*10) changes sign
                // every π/10 seconds, about 0.31 s.
                text.color = Mathf.Sin(Time.time * 10f) > 0f ? PluginConfig.FlashColor : PluginConfig.UnFlashColor;
            }

            // Whenever this line is reached, the text is replaced with the combined total rather
            // than the inventory count.
            text.text = PullKeyRules.ResourceAmountText(flags.ResourceString, total, amount);

            if (hasHint)
            {
                // The suffix goes after the amount text, and the center message is shown at most
                // once per item and set of reasons.
                text.text += AvailabilityHint.Suffix(flags.BlockedHintSuffix);
                ShowBlockedHint(player, req, prefab, blockedReasons, flags);
            }
        }

        /// <summary>
        /// How much of <paramref name="prefab"/> sits inside reach but switched off or without
        /// access, and why.
        /// </summary>
        private static int BlockedStock(Player player, string prefab, FeatureFlags flags, out StorageBlockReasons reasons)
        {
            // The out value is set before the early return, because every path must assign it.
            reasons = StorageBlockReasons.None;
            if (player == null || string.IsNullOrEmpty(prefab) || flags == null)
            {
                return 0;
            }

            // Counts from all blocked sources are summed, and reasons are ORed only from sources
            // that actually hold the item. For example, a switched-off chest with 3 and a
            // no-access drawer with 2 give 5, with both reasons set.
            IReadOnlyList<StorageRegistry.BlockedStorage> blocked = PullEngine.CollectBlocked(PullEngine.OriginOf(player), flags);
            int total = 0;
            for (int i = 0; i < blocked.Count; i++)
            {
                IStorageSource source = blocked[i].Source;
                if (source == null || !source.IsValid)
                {
                    continue;
                }

                int count = source.Count(prefab);
                if (count > 0)
                {
                    total += count;
                    reasons |= ReasonOf(blocked[i].Reason);
                }
            }

            return total;
        }

        /// <summary>
        /// Maps one source's reason onto the flag set. Any other value adds nothing.
        /// </summary>
        private static StorageBlockReasons ReasonOf(StorageBlockReason reason)
        {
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

        private static void ShowBlockedHint(Player player, Piece.Requirement req, string prefab,
            StorageBlockReasons reasons, FeatureFlags flags)
        {
            // The config switch BlockedMessage turns these messages off entirely.
            if (player == null || flags == null || !flags.BlockedMessage || string.IsNullOrEmpty(prefab))
            {
                return;
            }

            // Once per item and per set of reasons, so the message is not printed every frame.
            if (!hintedBlocked.Add(prefab + "|" + ((int)reasons).ToString()))
            {
                // The reasons are part of the key, so the same item shows again when a new
                // combination of reasons appears.
                return;
            }

            string message = AvailabilityHint.Message(LocalizedItemName(req), reasons);
            // The key is already recorded at this point, so an empty message is not retried until
            // the set is cleared.
            if (message.Length == 0)
            {
                return;
            }

            ShowMessage(player, message);
        }

        /// <summary>The requirement's own display name, localized.</summary>
        private static string LocalizedItemName(Piece.Requirement req)
        {
            if (req == null || req.m_resItem == null)
            {
                return null;
            }

            ItemDrop.ItemData item = req.m_resItem.m_itemData;
            if (item == null || item.m_shared == null || string.IsNullOrEmpty(item.m_shared.m_name))
            {
                return null;
            }

            Localization localization = Localization.instance;
            // Without a Localization instance, the raw shared-name token is returned as is.
            return localization != null ? localization.Localize(item.m_shared.m_name) : item.m_shared.m_name;
        }

        private static void LogReadout(FeatureFlags flags, string prefab, string sharedName, int amount, int held, int fromStorage, Player player)
        {
            // Builds the line only in debug mode, so nothing is allocated otherwise.
            if (flags == null || !flags.IsDebug)
            {
                return;
            }

            var line = new System.Text.StringBuilder();
            line.Append("Readout '").Append(prefab).Append("' (").Append(sharedName).Append("): held ")
                .Append(held).Append(" + storage ").Append(fromStorage).Append(" of ").Append(amount)
                .Append(" required");

            // What is in range but not pullable, and how far away it is. The line is only
            // logged again when it changes.
            if (held < amount && fromStorage == 0 && player != null)
            {
                // The detail is added only when the inventory is short and no pullable source
                // holds any of the item. It lists every source in range, switched-off ones
                // included, with its distance rounded to whole metres and its count.
                Vec3 origin = PullEngine.OriginOf(player);
                IReadOnlyList<IStorageSource> inRange = PullEngine.CollectIncludingSwitchedOff(origin, flags);
                line.Append(" | nothing pullable holds it; ").Append(inRange.Count).Append(" source(s) in range:");
                for (int i = 0; i < inRange.Count; i++)
                {
                    IStorageSource source = inRange[i];
                    if (source == null || !source.IsValid)
                    {
                        continue;
                    }

                    line.Append(" [").Append(source.Kind).Append(' ').Append(source.ObjectName).Append(' ')
                        .Append(Mathf.RoundToInt(source.Position.DistanceTo(origin))).Append("m");
                    if (source.ToggledOff)
                    {
                        line.Append(" OFF");
                    }

                    line.Append(" count=").Append(source.Count(prefab));

                    // The drawer's own stored item and count, read directly.
                    if (source is DrawerSource drawer &&
                        drawer.TryReadRaw(out string item, out int stock, out bool available))
                    {
                        // The drawer's raw stored item and stock, as read by TryReadRaw, are
                        // appended next to the count the source reports.
                        line.Append(" zdo='").Append(item).Append("'x").Append(stock);
                    }

                    line.Append(']');
                }
            }

            string message = line.ToString();
            // A line identical to the last one logged for this prefab is dropped, so a redraw
            // every frame does not flood the log. Any change in counts logs a new line.
            if (readoutLogged.TryGetValue(prefab, out string logged) && logged == message)
            {
                return;
            }

            readoutLogged[prefab] = message;
            Log.LogInfo(message);
        }

        // Redraws the crafting panel when the key state changes while it is visible.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        [HarmonyPrefix]
        private static void InventoryGuiUpdatePrefix(InventoryGui __instance, Animator ___m_animator)
        {
            // The key state is sampled on every Update. Compared with the previous call, it
            // detects presses and releases of the prevent key.
            bool allowed = AllowByKey();
            bool changed = allowed != lastAllowed;
            lastAllowed = allowed;

            // Visibility is read from the panel animator's "visible" flag.
            bool visible = __instance != null && ___m_animator != null && ___m_animator.GetBool("visible");
            if (visible != lastPanelVisible)
            {
                lastPanelVisible = visible;

                // Once per appearing of the panel, not once per session.
                hintedBlocked.Clear();
            }

            // A redraw happens only when the key state changed while the panel is visible, so the
            // readout and availability follow the key at once.
            if (!changed || !visible)
            {
                return;
            }

            if (Player.m_localPlayer == null)
            {
                return;
            }

            // UpdateCraftingPanel(bool) is found by reflection each time a redraw is needed. If it
            // is not found, the redraw is silently skipped.
            MethodInfo update = AccessTools.Method(typeof(InventoryGui), nameof(InventoryGui.UpdateCraftingPanel),
                new[] { typeof(bool) });
            if (update == null)
            {
                return;
            }

            update.Invoke(__instance, new object[] { false });
        }
        /// <summary>
        /// Panel visibility from the previous Update. It starts false, so the first visible frame
        /// clears the hints.
        /// </summary>
        private static bool lastPanelVisible;

        private static string FailureReason(Player player, Piece.Requirement[] requirements, int qualityLevel, int multiplier, FeatureFlags flags)
        {
            // When the plan is feasible, the failure is reported as a lack of inventory room.
            return MissingReason(player, requirements, qualityLevel, multiplier, flags) ??
                   "Not enough room in your inventory to pull these materials.";
        }

        /// <summary>The missing-materials line when the plan is not feasible, null otherwise -
        /// the caller then falls back to the room message.</summary>
        private static string MissingReason(Player player, Piece.Requirement[] requirements, int qualityLevel, int multiplier, FeatureFlags flags)
        {
            // A fresh plan is built here, and its resolved sources are discarded.
            PullPlanResult plan = PullEngine.PlanFor(requirements, qualityLevel, multiplier, player, flags, out _);
            return plan.Feasible ? null : PullKeyRules.MissingMessage(plan.MissingItemNames);
        }

        private static int PlacementStatus(Player player)
        {
            if (player == null)
            {
                // -1 stands for no player. Otherwise PlacementStatusFrom receives whether the
                // private field was found, together with its boxed value.
                return -1;
            }

            return BuildPullRules.PlacementStatusFrom(PlacementStatusField != null, PlacementStatusField != null ? PlacementStatusField.GetValue(player) : null);
        }

        private static bool PreventKeyHeld(FeatureFlags flags)
        {
            // With no flags, the prevent key reads as not held.
            return flags != null && KeyHeld(flags.PreventModKey);
        }

        /// <summary>
        /// Whether storage may be counted: the mod's on/off combined with the prevent key and
        /// 'Switch Prevent'.
        /// </summary>
        internal static bool AllowByKey()
        {
            FeatureFlags flags = PluginConfig.Flags;
            if (flags == null || !flags.ModEnabled)
            {
                // With the mod off, this returns false, so CraftPatches stops counting storage
                // too.
                return false;
            }

            return PullKeyRules.AllowByKey(flags.SwitchPrevent, KeyHeld(flags.PreventModKey));
        }

        // An unconfigured key is never held, and a failing key lookup reads as not held.
        internal static bool KeyHeld(string key)
        {
            // An unconfigured key reads as not held and never reaches Input.
            if (!ToggleRules.IsKeyConfigured(key))
            {
                return false;
            }

            try
            {
                // Input.GetKey with a string name throws for names Unity does not know. The catch
                // turns that into not held.
                return Input.GetKey(ToggleRules.InputKeyName(key));
            }
            catch
            {
                return false;
            }
        }

        private static void ShowMessage(Player player, string message)
        {
            // Null or empty messages are ignored, so callers can pass optional texts straight
            // through.
            if (player == null || string.IsNullOrEmpty(message))
            {
                return;
            }

            player.Message(MessageHud.MessageType.Center, message);
        }

        private static void Debug(FeatureFlags flags, string message)
        {
            // Only logs in debug mode.
            if (flags != null && flags.IsDebug)
            {
                Log.LogInfo(message);
            }
        }
    }
}
