/*
 * Turns native sail operands into a padded upper bound on the energy of one native tick, or a
 * blocker code naming the first check that failed. The branch-binding flags are checked first,
 * then all operands must be finite and non-negative within the stated ranges, and the body kind
 * must be "none", "planet" or "star". The bound adds a flight term driven by speed, a body term
 * used only near a planet or star, and the caller's independent per-tick energy. A successful
 * decision holds the padded total and the two unpadded parts.
 */
using System;
using System.Linq;

namespace Norretro.Bridge.Core.Safety
{
    /// <summary>Finite native-operand proof for one native sail tick.</summary>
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
        public double? BodyDistance { get; set; }
        public double? BodyRadius { get; set; }
        public double? GravityUpper { get; set; }
        /// <summary>
        /// Any value other than "none", "planet" or "star", null included, fails the body check.
        /// </summary>
        public string BodyKind { get; set; } = string.Empty;
        public double? IndependentEnergyPerTick { get; set; }
    }

    public sealed class NativeSailTickEnergyDecision
    {
        public bool Proved { get; internal set; }
        public string Blocker { get; internal set; }
        /// <summary>
        /// The padded total: the sum times (1 + 1e-8), plus 1 J.
        /// </summary>
        public double? PerNativeTickJoules { get; internal set; }
        public double? ApproachControlJoules { get; internal set; }
        public double? NativeSailJoules { get; internal set; }
    }

    /// <summary>
    /// Computes a finite upper bound for one native sail tick. It never
    /// chooses a target or moves; independent per-tick energy is added as given.
    /// </summary>
    public static class NativeSailTickEnergyPolicy
    {
        public static NativeSailTickEnergyDecision Evaluate(NativeSailTickEnergyFacts f)
        {
            if (!f.NativeSailBranchBound || !f.ManualInputAndNavigationExcluded ||
                !f.NativeInputAffinitiesBound)
                return Fail("native_sail_tick_branch_unproved");
            // KnownNonnegative requires values of at least 0, so negative inputs fail. Distance
            // and radius are checked only when a body is present.
            if (!new[] { f.ThrustPowerPerAcceleration, f.ConsumptionRatio,
                    f.NativeEnergyScale, f.RelativeHomeSpeed,
                    f.HomeToLocalBodyVelocity, f.MaximumSailSpeed,
                    f.GravityUpper, f.IndependentEnergyPerTick }.All(KnownNonnegative) ||
                f.ConsumptionRatio <= 0 || f.MaximumSailSpeed <= 0 ||
                f.MaximumSailSpeed > 1e7 ||
                f.RelativeHomeSpeed > 1e7 || f.HomeToLocalBodyVelocity > 1e7)
                return Fail("native_sail_tick_inputs_unproved");
            var body = f.BodyKind;
            if (body != "none" && body != "planet" && body != "star")
                return Fail("native_sail_tick_body_unproved");

            double speed = f.RelativeHomeSpeed.Value;
            // NativeEnergyScale values below 1 are raised to 1, so the scale can only enlarge the
            // bound.
            double acceleration = 3d * f.ThrustPowerPerAcceleration.Value *
                                  f.ConsumptionRatio.Value *
                                  Math.Max(1, f.NativeEnergyScale.Value);
            // The timestep is at least 7 and grows once speed is over 350 (350 * 0.02 = 7).
            double timestep = Math.Max(7d, Math.Max(1d, speed) * 0.02d);
            // Example: thrust 1, ratio 1, scale 0.5, speed 100. Acceleration is 3, timestep is 7,
            // so flight = 3 * (72 + 1.2 + 7) = 240.6; with no body and no independent energy, the
            // padded result is about 241.6 J.
            double flightPerNativeTick = acceleration *
                (2d * speed * 0.36d + speed * 0.008d * 1.5d + timestep);

            double simulationVelocity = speed * 1.00001d + 1d + timestep;
            double systemPerNativeTick =
                simulationVelocity + f.HomeToLocalBodyVelocity.Value;
            double gravityPerTick = 0d;
            if (f.BodyKind != "none")
            {
                // Distance and radius must be strictly positive only here, since they are unused
                // when there is no body.
                if (!KnownNonnegative(f.BodyDistance) || !KnownNonnegative(f.BodyRadius) ||
                    f.BodyDistance <= 0 || f.BodyRadius <= 0)
                    return Fail("native_sail_tick_geometry_unproved");
                double distance = f.BodyDistance.Value;
                double radius = f.BodyRadius.Value;
                double gravity = f.GravityUpper.Value;
                // The height may be negative when the distance is less than the radius; the
                // Math.Abs below keeps that term non-negative.
                double height = distance - radius;
                // Planets and stars use different constants for the wake distance, the wake gain
                // and the height gain.
                double wake = f.BodyKind == "planet" ? 60d : 300d;
                double wakeGain = f.BodyKind == "planet" ? 0.5d : 0.1d;
                double heightGain = f.BodyKind == "planet" ? 0.7d : 2d;
                double ratio = 0.08d * (2d * systemPerNativeTick +
                    Math.Abs(height - wake) * wakeGain +
                    Math.Sqrt(gravity * distance * heightGain)) +
                    systemPerNativeTick * systemPerNativeTick / distance / 60d;
                gravityPerTick = acceleration * (ratio * 1.5d + gravity / 60d);
            }

            double fixedPerNativeTick = flightPerNativeTick + gravityPerTick;
            double perNativeTick =
                fixedPerNativeTick + f.IndependentEnergyPerTick.Value;
            // Zero is rejected as well: for example, a zero thrust operand with no independent
            // energy gives a zero sum.
            if (double.IsInfinity(perNativeTick) || double.IsNaN(perNativeTick) ||
                perNativeTick <= 0)
                return Fail("native_sail_tick_arithmetic_unproved");
            perNativeTick = perNativeTick * (1d + 1e-8d) + 1d;
            return new NativeSailTickEnergyDecision
            {
                Proved = true,
                PerNativeTickJoules = perNativeTick,
                ApproachControlJoules = flightPerNativeTick,
                NativeSailJoules = gravityPerTick
            };
        }

        internal static NativeSailTickEnergyDecision Fail(string code)
            => new NativeSailTickEnergyDecision { Blocker = code };

        internal static bool KnownNonnegative(double? v)
            => v != null && v.Value >= 0d && !double.IsNaN(v.Value) &&
               !double.IsInfinity(v.Value);
    }
}
