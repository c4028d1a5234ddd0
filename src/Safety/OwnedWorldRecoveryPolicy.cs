using System.Linq;
using Norretro.Contracts.Sessions;

namespace Norretro.Bridge.Core.Safety;

public static class OwnedWorldRecoveryPolicy
{
    /// <summary>
    /// True exactly for the form CanonicalStateHash.Combine returns.
    /// </summary>
    public static bool IsCanonicalFingerprint(string? value)
        => value != null && value.Length == 71 && value.StartsWith("sha256:", System.StringComparison.Ordinal)
           && value.Skip(7).All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Any claim about a prior failed resume: its terminal-failure attestation, consumed token or
    /// source fingerprints.
    /// </summary>
    public static bool HasPriorFailedResumeWitness(PrepareOwnedWorldResumeRequest request)
        => request.PriorActionKnownTerminalFailed != null
           || !string.IsNullOrEmpty(request.PriorConsumedResumeToken)
           || !string.IsNullOrEmpty(request.PriorSourceFingerprint)
           || !string.IsNullOrEmpty(request.PriorLegacySourceFingerprint)
           || !string.IsNullOrEmpty(request.PriorIntermediateSourceFingerprint);
}
