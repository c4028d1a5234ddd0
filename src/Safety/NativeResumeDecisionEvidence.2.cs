/*
 * Accumulates named evidence for one native resume decision and turns it into failure snapshots.
 * Numeric values, tri-state observations and predicate outcomes go into three maps on one held
 * sample, and each map is limited to 96 distinct names. Callers may record these in any order.
 * Require also remembers the first predicate that did not come out true. Failure stamps a code and
 * that predicate onto the result of the sample's Copy, so one instance can produce several failure
 * records.
 */
using System;
using Contracts = Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety;

// Each record keeps its own sample; predicate, observation and value maps are
// bounded to a finite number of distinct names.
    public sealed class NativeResumeDecisionEvidence
    {
        private readonly Contracts.NativeResumeFailureSnapshot _sample;
        /// <summary>
        /// Name of the first predicate passed to Require with a false or null value; later failures
        /// never replace it.
        /// </summary>
        private string? _first;
        public static Contracts.NativeResumeFailureSnapshot UnobservedFailure(
            string code, string stage, long? tick, DateTimeOffset? utc, string? predicate = null) =>
            new NativeResumeDecisionEvidence(stage, tick, utc, false).Failure(code, predicate);
        public NativeResumeDecisionEvidence(string stage, long? tick, DateTimeOffset? utc, bool factsObserved)
        {
            _sample = new Contracts.NativeResumeFailureSnapshot { Stage = stage, CapturedAtGameTick = tick, CapturedAtUtc = utc, FactsState = factsObserved ? "observed" : "not_observed" };
        }
        public void Number(string name, double? value)
        {
            Bound(_sample.Values.Count, _sample.Values.ContainsKey(name));
            // Null, NaN and infinite inputs are all stored as null, so the map holds only finite
            // numbers or an explicit absence.
            _sample.Values[name] = value is not { } x || double.IsNaN(x) || double.IsInfinity(x) ? null : value;
        }
        public void Observe(string name, bool? value)
        {
            Bound(_sample.Observations.Count, _sample.Observations.ContainsKey(name));
            _sample.Observations[name] = value is null ? "unknown" : value.Value ? "true" : "false";
        }
        public void Stage(string stage) => _sample.Stage = stage;
        public void NotReached(params string[] names)
        {
            // Names already present keep their recorded outcome; only names never recorded before
            // are marked not_reached.
            foreach (var name in names) { Bound(_sample.Predicates.Count, _sample.Predicates.ContainsKey(name)); if (!_sample.Predicates.ContainsKey(name)) _sample.Predicates[name] = "not_reached"; }
        }
        public bool Require(string name, bool? value)
        {
            Bound(_sample.Predicates.Count, _sample.Predicates.ContainsKey(name));
            _sample.Predicates[name] = value is null ? "unknown" : value.Value ? "true" : "false";
            if (value != true && _first is null) _first = name;
            return value == true;
        }
        public Contracts.NativeResumeFailureSnapshot Failure(string code, string? predicate = null)
        {
            // The failed predicate falls back from the first failed Require name, to the caller's
            // predicate, and then to the code itself.
            var record = _sample.Copy(); record.Code = code; record.FirstFailedPredicate = _first ?? predicate ?? code; return record;
        }
        private static void Bound(int count, bool exists)
        {
            // Overwriting an existing name is always allowed; a new name is refused once its map
            // already holds 96 entries, so the 97th distinct value name throws.
            if (!exists && count >= 96) throw new InvalidOperationException("Native resume decision evidence exceeds its finite bound.");
        }
    }
