/*
 * Plans one Dyson structure operation at a star from a planet and session. It is bound to the
 * design hash taken before the change and holds the required structure and cell points as long
 * values, the planned object id and the unlocked node latitude.
 */
namespace Norretro.Contracts.Celestial
{
    public sealed class DysonStructurePlan
    {
        public string BeforeDesignStateHash { get; set; }
        public string BindingHash { get; set; }
        public int EvidenceVersion { get; set; }
        public bool NativeChecksComplete { get; set; }
        public string NativeOperation { get; set; }
        public int PlanetId { get; set; }
        public int PlannedObjectId { get; set; }
        public long RequiredCellPoints { get; set; }
        public long RequiredStructurePoints { get; set; }
        public string SessionId { get; set; }
        public int StarId { get; set; }
        public DysonStructureRequest? Structure { get; set; }
        public float UnlockedNodeLatitudeDegrees { get; set; }
    }
}
