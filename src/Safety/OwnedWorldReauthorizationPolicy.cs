namespace Norretro.Bridge.Core.Safety;

public static class OwnedWorldReauthorizationPolicy
{
    /// <summary>
    /// Null when the save is the exact owned, peaceful source of the given version and tick,
    /// otherwise a refusal message.
    /// </summary>
    public static string? ValidateCandidate(long savedTick, string sourceVersion, OwnedSavePrefixEvidence evidence)
        => evidence.MatchesExpectedIdentity && evidence.Peaceful && evidence.GameVersion == sourceVersion
           && evidence.GameTick == savedTick
            ? null : "The protected primary must be the exact owned, peaceful save of the source version at the disclosed tick.";
}
