using System;
using Norretro.Bridge.Core.Safety;

namespace Norretro.Bridge.Core.Factory
{
    public static class BeltSourceReusePolicy
    {
        /// <summary>
        /// The freshly read evidence must be a canonical fingerprint equal to the stored one.
        /// </summary>
        public static bool SameEvidence(string? stored, string? current)
            => OwnedWorldRecoveryPolicy.IsCanonicalFingerprint(current)
               && string.Equals(stored, current, StringComparison.Ordinal);
    }
}
