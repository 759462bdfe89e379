/*
 * Immutable snapshot of one drawer: its network view plus the prefab name, amount and quality read
 * from it. As a readonly struct it is copied by value, so later changes to the drawer never show
 * in it.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using CraftFromDrawersAndChests.Logic;
using CraftFromDrawersAndChests.Storage;

namespace CraftFromDrawersAndChests.Storage
{
    /// <summary>A drawer: the ZNetView it lives on, plus what it holds.</summary>
    public readonly struct DrawerHandle
    {
        public readonly ZNetView View;
        public readonly string Prefab;
        public readonly int Amount;
        public readonly int Quality;

        public DrawerHandle(ZNetView view, string prefab, int amount, int quality)
        {
            View = view;
            Prefab = prefab;
            Amount = amount;
            Quality = quality;
        }
    }
}
