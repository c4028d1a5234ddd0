using System;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>
    /// Blank ticket names never match, even against each other. The comparison is case-sensitive.
    /// </summary>
    public static class OwnedWorldProvenancePolicy
    {
        /// <summary>True only when the owned ticket captured a non-blank name and the opened save matches it byte-for-byte.</summary>
        public static bool MatchesProtectedSaveIdentity(string ticketOwnedSaveName, string loadedSaveName)
            => !string.IsNullOrWhiteSpace(ticketOwnedSaveName)
               && string.Equals(ticketOwnedSaveName, loadedSaveName, StringComparison.Ordinal);
    }
}
