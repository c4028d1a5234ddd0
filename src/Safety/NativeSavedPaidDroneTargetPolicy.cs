/*
 * Checks that a saved construction task's target and its three queued slots refer only to paid
 * IDs, which must all be negative. At stage 4 the target and every queued slot must be 0. At
 * stages 1 to 3 the target must be a paid ID, and each queued slot must be 0 or a paid ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>Exact target proof for saved construction tasks.</summary>
    public static class NativeSavedPaidDroneTargetPolicy
    {
        public static bool Proved(int stage, int target,
            IReadOnlyList<int> queued, IReadOnlyCollection<int> paid)
        {
            if (stage < 1 || stage > 4 || queued == null || queued.Count != 3 ||
                paid == null || paid.Count < 1 || paid.Count > 512 ||
                paid.Any(n => n >= 0))
                return false;
            if (stage == 4)
                return target == 0 && queued.All(n => n == 0);
            return target < 0 && paid.Contains(target) &&
                   queued.All(n => n == 0 || (n < 0 && paid.Contains(n)));
        }
    }
}
