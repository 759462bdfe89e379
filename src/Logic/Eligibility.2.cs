/*
 * Decides whether a storage candidate near an origin may be drawn from and, when it may not,
 * whether the cause is one worth telling the player about. IsEligible adds the switch test on top
 * of IsEligibleButForSwitch, while TryBlockReason gives a reason only for storage that is in
 * range, enabled and not excluded but is held back by its switch or by access.
 */
namespace CraftFromDrawersAndChests.Logic;

public static class Eligibility
{
    public static bool IsEligible(
        in StorageCandidate c,
        Vec3 origin,
        float range,
        bool chestsEnabled,
        bool drawersEnabled,
        ChestTypeRules chestRules)
    {
        if (c.ToggledOff)
        {
            return false;
        }

        return IsEligibleButForSwitch(in c, origin, range, chestsEnabled, drawersEnabled, chestRules);
    }

    public static bool IsEligibleButForSwitch(
        in StorageCandidate c,
        Vec3 origin,
        float range,
        bool chestsEnabled,
        bool drawersEnabled,
        ChestTypeRules chestRules)
    {
        if (!IsWithinRange(range, c.Position.SqrDistanceTo(origin)))
        {
            return false;
        }

        // Drawers skip the access, inventory, piece, guard-stone and exclusion checks; only the
        // drawers setting decides, once range has passed.
        if (c.Kind == StorageKind.Drawer)
        {
            return drawersEnabled;
        }

        if (!chestsEnabled || !c.HasAccess || !c.HasInventory)
        {
            return false;
        }

        if (!c.IsInsidePiece || !c.PassesGuardStone)
        {
            return false;
        }

        // A null name becomes empty, which starts with none of the chest prefixes, so only the
        // ship and wagon rules can still exclude it.
        var name = c.ObjectName ?? string.Empty;
        return !chestRules.IsExcluded(name, c.ParentIsShip, c.ParentIsWagon);
    }

    public static bool TryBlockReason(
        in StorageCandidate c,
        Vec3 origin,
        float range,
        bool chestsEnabled,
        bool drawersEnabled,
        ChestTypeRules chestRules,
        out StorageBlockReason reason)
    {
        reason = StorageBlockReason.None;

        if (IsEligible(in c, origin, range, chestsEnabled, drawersEnabled, chestRules))
        {
            return false;
        }

        if (!IsWithinRange(range, c.Position.SqrDistanceTo(origin)))
        {
            return false;
        }

        if (c.Kind == StorageKind.Drawer)
        {
            // A drawer can only be blocked by its switch, never by access.
            if (!drawersEnabled || !c.ToggledOff)
            {
                return false;
            }

            reason = StorageBlockReason.SwitchedOff;
            return true;
        }

        if (!chestsEnabled || !c.HasInventory || !c.IsInsidePiece)
        {
            return false;
        }

        if (chestRules.IsExcluded(c.ObjectName ?? string.Empty, c.ParentIsShip, c.ParentIsWagon))
        {
            return false;
        }

        // The switch is tested before access, so a chest both switched off and locked reports
        // SwitchedOff alone.
        if (c.ToggledOff)
        {
            reason = StorageBlockReason.SwitchedOff;
            return true;
        }

        if (!c.HasAccess || !c.PassesGuardStone)
        {
            reason = StorageBlockReason.NoAccess;
            return true;
        }

        return false;
    }

    public static bool IsWithinRange(float range, float sqrDistance)
    {
        // Squared values avoid a square root: range 10 admits sqrDistance 100 but not 100.01, and
        // any range at or below zero admits everything.
        return range <= 0f || sqrDistance <= range * range;
    }
}
