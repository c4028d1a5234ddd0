/*
 * Reload plan that names a checkpoint, its saved game tick and an optional return-only recovery
 * request.
 */
namespace Norretro.Contracts.Sessions
{
    public sealed class PreparedFlightCheckpointReloadPlan
    {
        public string CheckpointId { get; set; }
        public VoyagerReturnOnlyRecoveryRequest? ReturnOnlyTask { get; set; }
        public long SavedGameTick { get; set; }
    }
}
