/*
 * Records the outcome of one action: its ids, state, success and terminal flags, and the game
 * ticks at start and completion. It can also carry an assembler readback or the first native
 * failure. The tick and hash fields are nullable, so a missing value stays distinct from zero.
 */
namespace Norretro.Contracts.Actions
{
    using Norretro.Contracts.Players;

    public sealed class ActionResultSnapshot
    {
        public string ActionId { get; set; }
        public string ActionKind { get; set; }
        public AssemblerInputReadbackSnapshot? AssemblerInputReadback { get; set; }
        public string? BeforeStateHash { get; set; }
        public long? CompletedAtGameTick { get; set; }
        public string FailureKind { get; set; }
        public string IdempotencyKey { get; set; }
        public string? Message { get; set; }
        public NativeResumeFailureSnapshot? NativeFirstFailure { get; set; }
        public int PlanetId { get; set; }
        public bool ReconciledFromOutcomeUnknown { get; set; }
        public string SessionId { get; set; }
        public long? StartedAtGameTick { get; set; }
        public string State { get; set; }
        public bool Succeeded { get; set; }
        public bool Terminal { get; set; }
    }
}
