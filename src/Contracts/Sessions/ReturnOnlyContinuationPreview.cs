/*
 * Continuation preview: original and effective deadlines as non-nullable times, the original
 * maximum and the remaining game ticks, the source tick, an optional task id, and two authority
 * flags.
 */
namespace Norretro.Contracts.Sessions
{
    using System;

    public sealed class ReturnOnlyContinuationPreview
    {
        public DateTimeOffset EffectiveDeadlineUtc { get; set; }
        public bool NewTicksGranted { get; set; }
        public bool NewWallAuthorityRequired { get; set; }
        public DateTimeOffset OriginalDeadlineUtc { get; set; }
        public long OriginalMaximumGameTicks { get; set; }
        public string? OriginalTaskId { get; set; }
        public long RemainingGameTicks { get; set; }
        public long SourceGameTick { get; set; }
    }
}
