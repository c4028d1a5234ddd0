/*
 * Checks whether the native warper count covers every remaining warp entry, counting the current
 * one, the return entries and any declared extra reserve.
 */
namespace Norretro.Bridge.Core.Safety
{
    public sealed class VoyagerStoredWarperReserveDecision
    {
        public bool Proved { get; internal set; }
        public int? RequiredWarpers { get; internal set; }
        public string Code { get; internal set; }
        public string Message { get; internal set; }
    }
    public static class VoyagerStoredWarperReservePolicy
    {
        /// <summary>
        /// The sum is taken in long so that large inputs fail the int.MaxValue check instead of
        /// wrapping. Example: current 2, return 3, extra 1 makes 6 required. A native count of 5
        /// gives Proved false with warper_return_reserve_insufficient, and a count of 6 proves it.
        /// </summary>
        public static VoyagerStoredWarperReserveDecision Evaluate(int nativeCount,int currentEntries,int returnEntries,int extra)
        { long required=(long)currentEntries+returnEntries+extra; if(nativeCount<0||currentEntries<1||returnEntries<0||extra<0||extra>VoyagerRouteBudgetPolicy.MaximumExtraWarperReserve||required>int.MaxValue) return new VoyagerStoredWarperReserveDecision{Code="invalid_remaining_warper_reserve",Message="Real native counts and all remaining entry reservations must be valid; the current entry is included."}; return new VoyagerStoredWarperReserveDecision{Proved=nativeCount>=required,RequiredWarpers=(int)required,Code=nativeCount>=required?null:"warper_return_reserve_insufficient",Message=nativeCount>=required?null:"Real native warpers must cover this leg, remaining return entries and declared extras; package items are not reserved here."}; }
    }
}
