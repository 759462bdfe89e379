/*
 * Throttles storage refreshes by elapsed time.
 */
namespace CraftFromDrawersAndChests.Logic;

public static class StorageRefreshRules
{
    public const float ChestIntervalSeconds = 10f;
    public const float PassIntervalSeconds = 2f;

    public static bool IsDue(float now, float lastSeenAt, float minIntervalSeconds)
    {
        if (minIntervalSeconds <= 0f)
        {
            return false;
        }

        // A non-positive lastSeenAt counts as never seen and is due at once. With now 12,
        // lastSeenAt 3 and interval 10, the gap is 9, so it is not due.
        return lastSeenAt <= 0f || (now - lastSeenAt) >= minIntervalSeconds;
    }
}
