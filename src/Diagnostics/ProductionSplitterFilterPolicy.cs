/*
 * Decides whether a splitter output lets an item through, given a filter item id where zero means
 * no filter.
 */
using System;

namespace Norretro.Bridge.Core.Diagnostics;

public static class ProductionSplitterFilterPolicy
{
    public static bool AllowsItem(int filterItemId, bool isPriorityOutput, int itemId)
    {
        if (filterItemId < 0) throw new ArgumentOutOfRangeException(nameof(filterItemId));
        if (itemId <= 0) throw new ArgumentOutOfRangeException(nameof(itemId));
        if (filterItemId == 0) return true;
        // With filter 5, item 5 passes only the priority output, and item 7 passes only the
        // non-priority one.
        return isPriorityOutput ? itemId == filterItemId : itemId != filterItemId;
    }
}
