using System;
using System.Linq;
using System.Collections.Generic;

namespace Norretro.Bridge.Core.Safety;

    /// <summary>Pure bounded authorization predicate for target assignment from
    /// actual native construction-drone reservations. Norretro never asks for
    /// the terminal anchor: a high-stage route is either zero target or no target.</summary>
    public static class NativeSavedPaidDroneTargetPolicy
    {
        public static bool Proved(
            int stage,
            int target,
            IReadOnlyList<int>? queued,
            IReadOnlyCollection<int>? paid)
        {
            // Requires exactly three queue slots and 1 to 512 paid ids, every one negative. A
            // single nonnegative paid id rejects the whole set.
            if (stage is < 1 or > 4 || queued?.Count != 3 ||
                    paid is null || paid.Count is < 1 or > 512 ||
                    paid.Any(n => n >= 0)) return false;
            // Stage 4 requires target 0 and all queue slots 0. Paid ids are still validated above.
            if (stage == 4) return target == 0 && queued.All(n => n == 0);
            return target < 0 && paid.Contains(target) &&
                queued.All(n => n == 0 || (n < 0 && paid.Contains(n)));
        }
    }
