using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace CraftFromDrawersAndChests.Chest;

/// <summary>
/// The item-drawers mod fills a drawer by removing its item straight out of a chest's inventory.
/// A chest another peer owns holds its real contents on that peer, so taking from the local copy
/// would duplicate the items; the removal is redirected to <see cref="RemoveFromChest"/>.
/// </summary>
/// <remarks>
/// No class-level [HarmonyPatch]: Harmony's PatchAll(assembly) skips this class, so it is applied
/// only by ChestPatches.ApplyCompatPatches, once, while the mod is loaded.
/// </remarks>
public static class ItemDrawerCompat
{
    private const string PullMethod = "DrawerDev.ItemDrawers.ItemDrawer:PullFrom";

    private static readonly MethodInfo RemoveStack = AccessTools.Method(typeof(Inventory), nameof(Inventory.RemoveItem),
        new[] { typeof(ItemDrop.ItemData), typeof(int) });

    [HarmonyTargetMethod]
    private static MethodBase TargetMethod()
    {
        return AccessTools.Method(PullMethod);
    }

    // inventory.RemoveItem(item, amount) becomes ItemDrawerCompat.RemoveFromChest(inventory, item, amount, chest).
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        // The chest is the method's Container parameter; argument 0 is the drawer.
        int chestArgument = System.Array.FindIndex(original.GetParameters(), p => p.ParameterType == typeof(Container)) + 1;
        CodeMatcher matcher = new CodeMatcher(instructions).MatchStartForward(new CodeMatch(OpCodes.Callvirt, RemoveStack));
        if (matcher.IsInvalid)
        {
            Log.LogInfo($"{PullMethod}: no Inventory.RemoveItem call found; the drawer pull is left as it is.");
            return matcher.InstructionEnumeration();
        }

        matcher.Set(OpCodes.Call, AccessTools.Method(typeof(ItemDrawerCompat), nameof(RemoveFromChest)))
            .Insert(CodeInstruction.LoadArgument(chestArgument))
            .Print(3, 1);
        return matcher.InstructionEnumeration();
    }

    /// <summary>
    /// Takes the place of the drawer's removal from the chest's inventory: the stack leaves the
    /// chest only where this peer may take from it at once (it owns the chest, or nobody does).
    /// </summary>
    public static bool RemoveFromChest(Inventory inventory, ItemDrop.ItemData item, int amount, Container chest)
    {
        ZNetView view = chest.m_nview;
        if (view != null && view.IsValid() && !Logic.ChestTake.CanServeSynchronously(view.HasOwner(), view.IsOwner()))
        {
            Log.LogInfo($"Item drawer left {amount}x '{item.m_shared.m_name}' in chest '{chest.name}': peer {view.GetZDO().GetOwner()} owns it.");
            return false;
        }

        return inventory.RemoveItem(item, amount);
    }
}
