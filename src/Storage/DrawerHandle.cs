/*
 * Immutable value describing one drawer as a storage source: its network view, stored prefab name,
 * item count and quality, all fixed at construction.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace CraftFromDrawersAndChests.Storage {
    /// <summary>A drawer as one of the mod's storage sources.</summary>
    public readonly struct DrawerHandle {
	public readonly ZNetView View;
	public readonly string   Prefab;

	public readonly int      Amount, Quality;

	public DrawerHandle(ZNetView view,
			    string   prefab,
			    int      amount,
			    int      quality) {
	    View = view;
	    Prefab = prefab;
	    Amount = amount;
	    Quality = quality;
	}
    }
}
