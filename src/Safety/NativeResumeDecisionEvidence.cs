/*
 * Collects named numbers, yes/no observations and predicate outcomes for one native resume
 * decision into a single failure snapshot, then hands out copies of it stamped with a failure
 * code. Each of the three maps accepts at most 96 distinct names; a 97th new name throws, but an
 * existing name can always be overwritten. Require records predicates in call order and remembers
 * the first that was not exactly true. Failure can be called any number of times, and the static
 * UnobservedFailure builds a one-off failure whose facts state is "not_observed".
 */
using System;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety
{
    public sealed class NativeResumeDecisionEvidence
    {
        /// <summary>
        /// Applies separately to Values, Observations and Predicates, not to their total.
        /// </summary>
        private const int MaximumEntries = 96;

        private readonly NativeResumeFailureSnapshot _sample;
        /// <summary>
        /// The first predicate passed to Require with false or null; later failures never replace
        /// it.
        /// </summary>
        private string _first;

        public static NativeResumeFailureSnapshot UnobservedFailure(string code, string stage,
            long? tick, DateTimeOffset? utc, string predicate = null)
        {
            return new NativeResumeDecisionEvidence(stage, tick, utc, factsObserved: false)
                .Failure(code, predicate);
        }

        public NativeResumeDecisionEvidence(string stage, long? tick, DateTimeOffset? utc, bool factsObserved)
        {
            _sample = new NativeResumeFailureSnapshot
            {
                Stage = stage,
                CapturedAtGameTick = tick,
                CapturedAtUtc = utc,
                FactsState = factsObserved ? "observed" : "not_observed"
            };
        }

        public void Number(string name, double? value)
        {
            Bound(_sample.Values.Count, _sample.Values.ContainsKey(name));
            // NaN and infinities are stored as null, so the snapshot only ever holds finite
            // numbers or null.
            _sample.Values[name] = value.HasValue && !double.IsNaN(value.Value) && !double.IsInfinity(value.Value) ? value : null;
        }

        public void Observe(string name, bool? value)
        {
            Bound(_sample.Observations.Count, _sample.Observations.ContainsKey(name));
            _sample.Observations[name] = value.HasValue ? (value.Value ? "true" : "false") : "unknown";
        }

        public void Stage(string stage)
        {
            _sample.Stage = stage;
        }

        public void NotReached(params string[] names)
        {
            foreach (var name in names)
            {
                Bound(_sample.Predicates.Count, _sample.Predicates.ContainsKey(name));
                // A predicate that already has an outcome keeps it, so calling NotReached after
                // Require cannot hide a true or false result.
                if (!_sample.Predicates.ContainsKey(name)) _sample.Predicates[name] = "not_reached";
            }
        }

        public bool Require(string name, bool? value)
        {
            Bound(_sample.Predicates.Count, _sample.Predicates.ContainsKey(name));
            _sample.Predicates[name] = value.HasValue ? (value.Value ? "true" : "false") : "unknown";
            // A null value counts as a failure here, the same as false.
            if (value != true && _first == null) _first = name;
            return value == true;
        }

        public NativeResumeFailureSnapshot Failure(string code, string predicate = null)
        {
            var copy = _sample.Copy();
            copy.Code = code;
            // Fallback order is the first failed Require name, then the caller's predicate, then
            // the code itself. With no Require failures, Failure("x") gives "x".
            copy.FirstFailedPredicate = _first ?? predicate ?? code;
            return copy;
        }

        private static void Bound(int count, bool exists)
        {
            // Replacing an existing name never throws, even when the map is full.
            if (!exists && count >= MaximumEntries)
                throw new InvalidOperationException(
                    "Native resume decision evidence exceeds its finite bound.");
        }
    }
}
