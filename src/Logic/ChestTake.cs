namespace CraftFromDrawersAndChests.Logic
{
    /// <summary>
    /// Pure decisions behind routing a chest take through its owner. Kept free of the game so
    /// the rules that decide whether a remote debit happens are tested.
    /// </summary>
    public static class ChestTake
    {
        /// <summary>
        /// What an owner's delivery reports back to a dragging peer — "the RPC is on its way". A
        /// negative amount, so it can never be mistaken for a real delivered count.
        /// </summary>
        public const int Deferred = -1;

        /// <summary>
        /// Whether a take can run where it was asked, from what is locally known: either the
        /// chest has no known owner, or this peer is the owner. Only a peer that knows the owner
        /// and is not it routes.
        /// </summary>
        public static bool CanServeSynchronously(bool hasOwner, bool isOwner)
        {
            // With no known owner there is no one to route to, so the take is served locally.
            return !hasOwner || isOwner;
        }

        /// <summary>
        /// Whether the game's take routed an RPC through its owner. That delivery reports
        /// <see cref="Deferred"/> and does no local work, so the caller must not treat it as a
        /// completed delivery.
        /// </summary>
        public static bool WasRouted(bool requestIsNull, int requestDragAmount)
        {
            // Both conditions must hold: a request object exists and its drag amount is positive.
            return !requestIsNull && requestDragAmount > 0;
        }

        /// <summary>
        /// Normalises what the host reports back to a dragging peer: <see cref="Deferred"/> when
        /// the RPC went owner-ward rather than being delivered, else the amount actually
        /// delivered (zero for a local miss).
        /// </summary>
        public static int Result(bool routed, int delivered)
        {
            if (routed)
            {
                return Deferred;
            }

            // A negative delivered count that is not a routed one is reported as zero, so Deferred
            // stays the only negative result.
            return delivered >= 0 ? delivered : 0;
        }

        /// <summary>
        /// Whether a synchronous take delivered nothing, distinct from either success or a
        /// routed delivery.
        /// </summary>
        public static bool DeliveredNothing(bool routed, int delivered)
        {
            // A routed take never counts as a miss, even though it delivered nothing locally.
            return !routed && delivered <= 0;
        }
    }
}
