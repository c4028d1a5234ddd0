/*
 * Computes a conservative upper bound on the energy one native Sail tick may consume, or returns a
 * blocker code when the inputs cannot support such a bound. Evaluate checks the binding flags
 * first, then the numeric inputs and body kind. It then sums an approach-control term, an optional
 * planet or star term and an independent per-tick energy into a decision. Blocked decisions carry
 * only Blocker, with Proved left false.
 */
using System.Linq;
using System;

namespace Norretro.Bridge.Core.Safety;

    /// <summary>Pure arithmetic admission for Norretro's one-tick native Sail calls.</summary>
    public sealed class NativeSailTickEnergyFacts
    {
        public bool NativeSailBranchBound { get; set; }
        public bool ManualInputAndNavigationExcluded { get; set; }
        public bool NativeInputAffinitiesBound { get; set; }
        public double? ThrustPowerPerAcceleration { get; set; }
        public double? ConsumptionRatio { get; set; }
        public double? NativeEnergyScale { get; set; }
        public double? RelativeHomeSpeed { get; set; }
        public double? HomeToLocalBodyVelocity { get; set; }
        public double? MaximumSailSpeed { get; set; }
        public string BodyKind { get; set; } = string.Empty;
        public double? BodyDistance { get; set; }
        public double? BodyRadius { get; set; }
        public double? GravityUpper { get; set; }
        public double? IndependentEnergyPerTick { get; set; }
    }

    public sealed class NativeSailTickEnergyDecision
    {
        public bool Proved { get; internal set; }
        public string? Blocker { get; internal set; }
        public double? PerNativeTickJoules { get; internal set; }
        public double? ApproachControlJoules { get; internal set; }
        public double? NativeSailJoules { get; internal set; }
    }

    public static class NativeSailTickEnergyPolicy
    {
        public static NativeSailTickEnergyDecision Evaluate(NativeSailTickEnergyFacts f)
        {
            // Any unbound branch flag blocks before the numbers are looked at.
            if (!f.NativeSailBranchBound || !f.ManualInputAndNavigationExcluded || !f.NativeInputAffinitiesBound)
                return Block("native_sail_tick_branch_unproved");
            // Every listed input must be present, finite and non-negative. The ratio and maximum
            // speed must also be positive, and the three speeds are capped at 10,000,000. Body
            // distance and radius are checked later, and only when a body is present.
            if (new double?[] { f.ThrustPowerPerAcceleration, f.ConsumptionRatio,
                    f.NativeEnergyScale, f.RelativeHomeSpeed,
                    f.HomeToLocalBodyVelocity, f.MaximumSailSpeed,
                    f.GravityUpper, f.IndependentEnergyPerTick }
                .Any(v => !KnownNonnegative(v)) ||
                    f.ConsumptionRatio <= 0 ||
                    f.MaximumSailSpeed <= 0 || f.MaximumSailSpeed > 10_000_000 ||
                    f.RelativeHomeSpeed > 10_000_000 ||
                    f.HomeToLocalBodyVelocity > 10_000_000)
                return Block("native_sail_tick_inputs_unproved");
            if (f.BodyKind is not "none" and not "planet" and not "star")
                return Block("native_sail_tick_body_unproved");

            var homeSpeed = f.RelativeHomeSpeed!.Value;
            // Per-unit sail energy with the scale floored at 1: thrust 2, ratio 0.5 and scale 0.8
            // give 3 × 2 × 0.5 × 1 = 3.
            var sailEnergy = 3 * f.ThrustPowerPerAcceleration!.Value * f.ConsumptionRatio!.Value *
                Math.Max(1, f.NativeEnergyScale!.Value);
            // Never below 7: a home speed of 100 gives 2, which is raised to 7, while a speed of
            // 1000 gives 20.
            var cargo = Math.Max(7, Math.Max(1, homeSpeed) * 0.02);
            // Simplifies to sailEnergy × (0.732 × homeSpeed + cargo); with speed 100, cargo 7 and
            // sailEnergy 3 this is 3 × 80.2 = 240.6.
            var approach = sailEnergy * (2 * homeSpeed * 0.36 + homeSpeed * 0.008 * 1.5 + cargo);
            var cosmicPeak = homeSpeed * 1.00001 + 1 + cargo + f.HomeToLocalBodyVelocity!.Value;
            double bodyNativeEnergy = 0;
            if (f.BodyKind != "none")
            {
                if (!KnownNonnegative(f.BodyDistance) || !KnownNonnegative(f.BodyRadius) ||
                        f.BodyDistance <= 0 || f.BodyRadius <= 0)
                    return Block("native_sail_tick_geometry_unproved");
                var distance = f.BodyDistance!.Value;
                var radius = f.BodyRadius!.Value;
                var gravity = f.GravityUpper!.Value;
                // Altitude may be negative when distance is below radius; the absolute difference
                // used below keeps that term non-negative.
                var altitude = distance - radius;
                // Planets and stars differ only in ideal altitude (60 vs 300), slope (0.5 vs 0.1)
                // and gravity constant (0.7 vs 2).
                var idealAltitudeRadius = f.BodyKind == "planet" ? 60d : 300;
                var slope = f.BodyKind == "planet" ? 0.5 : 0.1;
                var gravityConstant = f.BodyKind == "planet" ? 0.7 : 2;
                var maxSpeed = 0.08 * (2 * cosmicPeak +
                    Math.Abs(altitude - idealAltitudeRadius) * slope +
                    Math.Sqrt(gravity * distance * gravityConstant)) +
                    cosmicPeak * cosmicPeak / distance / 60d;
                bodyNativeEnergy = sailEnergy * (maxSpeed * 1.5 + gravity / 60d);
            }
            var total = approach + bodyNativeEnergy + f.IndependentEnergyPerTick!.Value;
            if (double.IsInfinity(total) || double.IsNaN(total) || total <= 0)
                return Block("native_sail_tick_arithmetic_unproved");
            // Padding by a relative 1e-8 plus one joule keeps the reported bound strictly above
            // the computed sum.
            total = total * 1.00000001 + 1;
            return new NativeSailTickEnergyDecision
            {
                Proved = true,
                PerNativeTickJoules = total,
                ApproachControlJoules = approach,
                NativeSailJoules = bodyNativeEnergy
            };
        }
        /// <summary>
        /// Blocked decisions leave every energy field null.
        /// </summary>
        internal static NativeSailTickEnergyDecision Block(string code) => new() { Blocker = code };
        internal static bool KnownNonnegative(double? v) =>
            v is { } x && x >= 0 && !double.IsNaN(x) && !double.IsInfinity(x);
    }
