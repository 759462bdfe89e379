namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// Pure decisions for the build path, kept free of Unity so they can be tested without a game.
    /// </summary>
    public static class BuildPullRules
    {
        /// <summary>
        /// Whether a build click should run the pull wrapper at all.
        /// </summary>
        /// <param name="modEnabled">False ⇒ behave as stock.</param>
        /// <param name="pullKeyHeld">Whether the pull key is held.</param>
        /// <param name="preventKeyHeld">Whether the prevent-modifier key is held.</param>
        /// <param name="switchPrevent">Whether <see cref="PullKeyRules.ShouldPull"/> is switch-inverted.</param>
        /// <param name="inPlaceMode">Whether <c>Player.InPlaceMode</c> is true.</param>
        /// <param name="takeInput">Whether <c>Player.TakeInput</c> is true.</param>
        /// <param name="pieceSelectionVisible">Whether the piece selection is already up.</param>
        public static bool ShouldIntercept(
            bool modEnabled,
            bool pullKeyHeld,
            bool preventKeyHeld,
            bool switchPrevent,
            bool inPlaceMode,
            bool takeInput,
            bool pieceSelectionVisible)
        {
            // Every condition must hold; with the mod disabled the result is false whatever keys
            // are held, so a build click behaves as stock.
            return modEnabled && PullKeyRules.ShouldPull(pullKeyHeld, preventKeyHeld, switchPrevent)
                && inPlaceMode
                && takeInput
                && !pieceSelectionVisible;
        }

        /// <summary>
        /// Whether a placement status is exactly <c>0</c>, the valid one.
        /// </summary>
        public static bool IsPlacementValid(int placementStatus)
        {
            // Any nonzero status, including the -1 that marks an unreadable field, counts as
            // invalid.
            return placementStatus == 0;
        }

        /// <summary>
        /// Converts a reflected placement status to an int; -1 when it is missing or not numeric.
        /// </summary>
        public static int PlacementStatusOf(object fieldValue)
        {
            if (fieldValue == null)
            {
                return -1;
            }

            // Convert.ToInt32 handles boxed enums and other numeric types; a value it cannot
            // convert lands in the catch and gives -1.
            try
            {
                return System.Convert.ToInt32(fieldValue);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// The placement status, or -1 when the field could not be resolved.
        /// </summary>
        public static int PlacementStatusFrom(bool fieldResolved, object fieldValue)
        {
            if (!fieldResolved)
            {
                return -1;
            }

            return PlacementStatusOf(fieldValue);
        }

        /// <summary>
        /// What the prefix does once a build click has been intercepted.
        /// </summary>
        public static BuildPullDecision Decide(
            bool pieceSelected,
            bool repairPiece,
            bool placementGhostPresent,
            bool placementValid)
        {
            // Order matters: a missing piece is refused before the repair check, and a repair
            // piece skips the ghost and placement checks entirely.
            if (!pieceSelected)
            {
                return BuildPullDecision.RefuseWithoutPull;
            }

            if (repairPiece)
            {
                // Repair makes no new placement, so nothing is pulled and the game handles the
                // click.
                return BuildPullDecision.LetVanillaHandle;
            }

            if (!placementGhostPresent)
            {
                return BuildPullDecision.RefuseWithoutPull;
            }

            if (!placementValid)
            {
                return BuildPullDecision.RefuseWithoutPull;
            }

            return BuildPullDecision.Pull;
        }
    }
}
