/*
 * Validates a sorter's filter item for a build request and compares the built sorter's filter and
 * icon against it. A zero filter means no filter, and readback then expects icon type 0; any other
 * filter expects icon type 1.
 */
namespace Norretro.Bridge.Core.Factory;

public static class SorterBuildFilterPolicy
{
    public static string? Validate(
        int buildingItemId,
        bool nativeInserter,
        int filterItemId,
        bool filterExists,
        bool filterUnlocked)
    {
        if (filterItemId is < 0 or > 32767)
            return "INVALID_REQUEST";
        if (filterItemId == 0)
            return null;
        if (!nativeInserter ||
            (buildingItemId is not 2011 and not 2012 || !filterExists))
        {
            return "INVALID_REQUEST";
        }

        // The lock status is checked last, so a malformed request reports INVALID_REQUEST first.
        return filterUnlocked ? null : "TECHNOLOGY_LOCKED";
    }

    public static bool MatchesReadback(
        int expectedFilter,
        int actualFilter,
        uint iconItemId,
        uint iconType) =>
        expectedFilter >= 0 &&
        actualFilter == expectedFilter &&
        iconItemId == expectedFilter &&
        iconType == (uint)(expectedFilter > 0 ? 1 : 0);
}
