namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// One candidate storage object, reduced to the plain facts the eligibility decision needs.
    /// Everything Valheim/Unity-typed is read on the caller's side and flattened into these
    /// fields, so the decision stays unit-testable.
    /// </summary>
    public readonly struct StorageCandidate
    {
        public readonly StorageKind Kind;
        public readonly Vec3 Position;

        /// <summary>The game object name, possibly with a "(Clone)" suffix.</summary>
        public readonly string ObjectName;

        /// <summary>True when the candidate is parented under a Ship.</summary>
        public readonly bool ParentIsShip;

        /// <summary>True when the candidate is parented under a Wagon.</summary>
        public readonly bool ParentIsWagon;

        /// <summary>True when the candidate was switched off for pulling.</summary>
        public readonly bool ToggledOff;

        /// <summary>Whether the player has access to the candidate.</summary>
        public readonly bool HasAccess;

        public readonly bool HasInventory;

        /// <summary>Whether the candidate is inside a piece.</summary>
        public readonly bool IsInsidePiece;

        /// <summary>True when the guard stone gate passes.</summary>
        public readonly bool PassesGuardStone;

        public StorageCandidate(
            StorageKind kind,
            Vec3 position,
            string objectName,
            bool parentIsShip,
            bool parentIsWagon,
            bool toggledOff,
            bool hasAccess,
            bool hasInventory,
            bool isInsidePiece,
            bool passesGuardStone)
        {
            Kind = kind;
            Position = position;
            ObjectName = objectName;
            ParentIsShip = parentIsShip;
            ParentIsWagon = parentIsWagon;
            ToggledOff = toggledOff;
            HasAccess = hasAccess;
            HasInventory = hasInventory;
            IsInsidePiece = isInsidePiece;
            PassesGuardStone = passesGuardStone;
        }
    }

    /// <summary>
    /// Shared eligibility for both halves of the pull: the real-inventory path counts what it
    /// may draw, and the drawer dispenser finds drawers to draw from.
    /// </summary>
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
            // The switch is checked first; TryBlockReason relies on this to tell a switched-off
            // source apart from one that is ineligible for other reasons.
            if (c.ToggledOff)
            {
                return false;
            }

            return IsEligibleButForSwitch(in c, origin, range, chestsEnabled, drawersEnabled, chestRules);
        }

        /// <summary>
        /// The whole eligibility test except the switch, so a switched-off source can be told
        /// apart from one holding nothing.
        /// </summary>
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

            // Drawers skip the access, inventory, piece, guard stone and chest-type checks; only
            // range and the drawer setting apply to them.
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

            // A null name becomes empty, so IsExcluded never receives null; an empty name matches
            // no chest prefix.
            string name = c.ObjectName ?? string.Empty;
            return !chestRules.IsExcluded(name, c.ParentIsShip, c.ParentIsWagon);
        }

        /// <summary>
        /// Why an in-range candidate that is not eligible was passed over: switched off, or
        /// without access or guard stone clearance. Candidates out of range, disabled by kind,
        /// without an inventory, outside a piece, or excluded by type get no reason.
        /// </summary>
        /// <param name="reason">The <see cref="StorageBlockReason"/> when one applies; otherwise
        /// <see cref="StorageBlockReason.None"/>.</param>
        /// <returns>True only when the candidate is blocked for a reason given in
        /// <paramref name="reason"/>.</returns>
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

            // An eligible candidate is not blocked, so no reason is given.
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
                // A drawer can only be blocked by its switch; with drawers disabled it gets no
                // reason.
                if (!drawersEnabled || !c.ToggledOff)
                {
                    return false;
                }

                reason = StorageBlockReason.SwitchedOff;
                return true;
            }

            // These conditions mean the candidate could never be pulled from at all, so reporting
            // a reason would be misleading.
            if (!chestsEnabled || !c.HasInventory || !c.IsInsidePiece)
            {
                return false;
            }

            string name = c.ObjectName ?? string.Empty;
            if (chestRules.IsExcluded(name, c.ParentIsShip, c.ParentIsWagon))
            {
                return false;
            }

            // When a chest is both switched off and lacks access, only SwitchedOff is reported,
            // because it is checked first.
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

        /// <summary>Range ≤ 0 disables the range limit; otherwise the bound is inclusive.</summary>
        public static bool IsWithinRange(float range, float sqrDistance)
        {
            // Distances are compared squared to avoid a square root. For example range 10 accepts
            // a squared distance of up to 100, boundary included.
            return range <= 0 || sqrDistance <= range * range;
        }
    }
}
