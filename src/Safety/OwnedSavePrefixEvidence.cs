/*
 * Facts read from a save prefix: game tick, version string, an identity-match flag and a peaceful
 * flag.
 */
namespace Norretro.Bridge.Core.Safety
{
    public sealed class OwnedSavePrefixEvidence
    {
        public long GameTick { get; set; }
        public string GameVersion { get; set; }
        public bool MatchesExpectedIdentity { get; set; }
        public bool Peaceful { get; set; }
    }
}
