using System;

namespace CraftFromDrawersAndChests.Toggle
{
    /// <summary>
    /// Per-storage pull switch, stored as one ZDO bool on the storage.
    /// </summary>
    public static class StorageToggle {
	/// <summary>
	/// A missing view or ZDO, or an absent key, counts as on, so storage pulls by default.
	/// </summary>
	public static bool IsOff(ZNetView view) {
	    var zdo = view != null ? view.GetZDO() : null;
	    return zdo != null && zdo.GetBool(ZdoHash, false);
	}

	public static void Flip(ZNetView view) {
	    if (view == null)
		return;
	    // Ownership is claimed first, because a write from a non-owner does not persist.
	    view.ClaimOwnership(); // only the owner's write persists
	    var zdo = view.GetZDO();
	    if (zdo == null)
		return;
	    // An absent key reads as false, so the first flip switches the storage off.
	    zdo.Set(ZdoHash, !zdo.GetBool(ZdoHash, false));
	}

	/// <summary>
	/// Hover suffix for a storage's pull state.
	/// </summary>
	public static string HoverSuffix(bool off) =>
	    Logic.ToggleRules.HoverSuffix(off);

	/// <summary>Both hover parts a storage carries: its pull state and the toggle hint.</summary>
	public static string HoverText(ZNetView view) =>
	    view != null ? HoverSuffix(IsOff(view)) + ToggleHint() : string.Empty;

	public static string ToggleHint() =>
	    Logic.ToggleRules.ToggleHint(PluginConfig.Flags?.ToggleStorageKey);

	/// <summary>
	/// Every part but the last must be held, and the last must go down this frame. For "left shift
	/// + e", holding e alone does nothing.
	/// </summary>
	public static bool IsToggleKeyPressed() {
	    var parts = Logic.ToggleRules.SplitKeys(PluginConfig.Flags?
						    .ToggleStorageKey);
	    if (parts.Length == 0)
		return false;

	    // An unknown key name throws; treat it as not pressed.
	    try {
		for (int i = 0; i < (parts.Length - 1); i++) {
		    if (!UnityEngine.Input.GetKey(parts[i]))
			return false;
		}

		return UnityEngine.Input.GetKeyDown(parts[parts.Length - 1]);
	    } catch {
		// Unity throws on an unknown key name; that is reported as not pressed rather than
		// breaking Player.Update.
		return false;
	    }
	}

	/// <summary>The ZDO key. Part of the save format - never rename it.</summary>
	public static readonly int ZdoHash =
	    StringExtensionMethods.GetStableHashCode("CFDAC_NoPull");
    }
}
