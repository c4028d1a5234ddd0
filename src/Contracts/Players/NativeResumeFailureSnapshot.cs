/*
 * Failure record for a resume attempt: a code and stage, an optional first failed predicate,
 * capture tick and time, and three string-keyed maps. The maps start empty rather than null.
 */
namespace Norretro.Contracts.Players
{
    using System;
    using System.Collections.Generic;

    public sealed class NativeResumeFailureSnapshot
    {
        public string Code { get; set; }
        public string Stage { get; set; }
        public string? FirstFailedPredicate { get; set; }
        public long? CapturedAtGameTick { get; set; }
        public DateTimeOffset? CapturedAtUtc { get; set; }
        public string FactsState { get; set; }
        public Dictionary<string, string> Predicates { get; set; } = new();
        public Dictionary<string, string> Observations { get; set; } = new();
        public Dictionary<string, double?> Values { get; set; } = new();

        /// <summary>
        /// The maps are copied too, so writes to the copy never reach this sample.
        /// </summary>
        public NativeResumeFailureSnapshot Copy()
        {
            // MemberwiseClone copies every scalar, string and nullable member, but on its own it
            // would leave both objects sharing the three dictionaries. The lines below replace
            // those dictionaries.
            var copy = (NativeResumeFailureSnapshot)MemberwiseClone();
            // Each new(...) copies the entries. Keys and values are strings or nullable doubles,
            // so the entries need no deeper copy.
            copy.Predicates = new(Predicates);
            copy.Observations = new(Observations);
            copy.Values = new(Values);
            return copy;
        }
    }
}
