/*
 * Intercepts each line typed into the game console through a Harmony prefix on Terminal.InputText
 * and answers it when it names the diagnostics command or its alias. A status request counts the
 * chest and drawer sources PullEngine.Collect returns around the local player; a reset reloads the
 * config file, re-reads the flags and clears StorageRegistry. Unrelated lines return true and
 * reach the game untouched.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using CraftFromDrawersAndChests.Logic;
using CraftFromDrawersAndChests.Pull;
using CraftFromDrawersAndChests.Storage;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace CraftFromDrawersAndChests.Patches
{
    /// <summary>The diagnostics console command — a prefix, so it needs no registration.</summary>
    [HarmonyPatch]
    internal static class TerminalPatch
    {
        private static readonly ManualLogSource Log =
            BepInEx.Logging.Logger.CreateLogSource("CraftFromDrawersAndChests");

        /// <summary>
        /// Static and never reset, so only the first line seen after load is logged, whether or not
        /// it was this command.
        /// </summary>
        private static bool firstLineLogged;

        [HarmonyPatch(typeof(Terminal), "InputText")]
        [HarmonyPrefix]
        private static bool InputTextPrefix(Terminal __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // May be null when the input field is missing; the log line then shows empty quotes
            // and TryParse rejects it, so the game still handles the line.
            string input = InputText(__instance);

            if (!firstLineLogged)
            {
                firstLineLogged = true;
                Log.LogInfo("CraftFromDrawersAndChests: console hook is live; first line seen was '" + input + "'.");
            }

            // The name and alias here must match the ones passed to Help below, or the usage text
            // names a command that is not recognised.
            if (!ConsoleCommandRules.TryParse(
                    input,
                    "craftfromdrawersandchests",
                    "cfdac",
                    out ConsoleSubcommand subcommand))
            {
                return true;
            }

            __instance.AddString(input.Trim());

            switch (subcommand)
            {
                case ConsoleSubcommand.Status:
                    Print(__instance, StatusReport());
                    break;

                case ConsoleSubcommand.Reset:
                    Reset(__instance);
                    break;

                // Covers both a bare command and an unknown verb, each answered with the usage
                // text.
                default:
                    Print(__instance, ConsoleCommandRules.Help("craftfromdrawersandchests", "cfdac"));
                    break;
            }

            // False tells Harmony to skip the game's own InputText, so a handled line is not
            // processed a second time.
            return false;
        }

        private static string StatusReport()
        {
            Player player = Player.m_localPlayer;
            FeatureFlags flags = PluginConfig.Flags;
            // When both are missing the player reason wins.
            if (player == null || flags == null)
            {
                return ConsoleCommandRules.StatusReport(
                    false,
                    0,
                    0,
                    DrawerApi.IsAvailable,
                    player == null ? "no player is loaded" : "the config is not ready");
            }

            Vector3 position = player.transform.position;
            IReadOnlyList<IStorageSource> sources = PullEngine.Collect(
                new Vec3(position.x, position.y, position.z),
                flags);

            int chests = 0;
            int drawers = 0;
            // Sources of any other kind are counted in neither total.
            for (int i = 0; i < sources.Count; i++)
            {
                if (sources[i].Kind == StorageKind.Chest)
                {
                    chests++;
                }
                else if (sources[i].Kind == StorageKind.Drawer)
                {
                    drawers++;
                }
            }

            return ConsoleCommandRules.StatusReport(true, chests, drawers, DrawerApi.IsAvailable);
        }

        private static void Reset(Terminal terminal)
        {
            // Reload re-reads the file from disk before Save writes it back; ReadInto then
            // refreshes the existing flags instance rather than making a new one.
            if (PluginConfig.File != null)
            {
                PluginConfig.File.Reload();
                PluginConfig.File.Save();
            }

            if (PluginConfig.Flags != null)
            {
                PluginConfig.ReadInto(PluginConfig.Flags);
            }

            StorageRegistry.Clear();

            Print(terminal, ConsoleCommandRules.ResetMessage);
            Debug("Console: config reloaded and tracked storage cleared.");
        }

        /// <summary>
        /// Reads the terminal's input field directly.
        /// </summary>
        private static string InputText(Terminal terminal)
        {
            if (terminal.m_input == null)
            {
                return null;
            }

            return terminal.m_input.text;
        }

        /// <summary>
        /// Prints a line or more to the console, one line per entry.
        /// </summary>
        private static void Print(Terminal terminal, string text)
        {
            if (terminal == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            // Splitting on newlines turns the multi-line status and help texts into separate
            // console entries.
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                terminal.AddString(lines[i]);
            }
        }

        private static void Debug(string message)
        {
            FeatureFlags flags = PluginConfig.Flags;
            // Unlike the first-line log, these messages appear only once flags exist and debug is
            // on.
            if (flags != null && flags.IsDebug)
            {
                Log.LogInfo(message);
            }
        }
    }
}
