/*
 * Reports the checks for a return to the main menu: the save and its tick, the native end request,
 * and the predicate that failed, if any.
 */
namespace Norretro.Contracts.Actions
{
    public sealed class MainMenuReturnReadback
    {
        public bool CompleteSaveVerified { get; set; }
        public string? FailedPredicate { get; set; }
        public bool MainMenuVerified { get; set; }
        public bool NativeEndRequested { get; set; }
        public bool NormalSaveConfirmed { get; set; }
        public long SavedGameTick { get; set; }
    }
}
