/*
 * Checks a request to point an ejector at a fixed swarm orbit against a snapshot of that ejector,
 * and on success produces a plan holding the star, the orbit id and two state hashes. Validate
 * recomputes the configuration hash from the snapshot fields and compares it with the stored hash.
 * For a nonzero orbit id it does the same for the target orbit's hash, so a snapshot whose fields
 * changed after hashing is rejected. ConfirmsPreparedEcho later checks that a prepared action
 * returned for the same request carries a matching plan. Failures come back as fixed reason
 * strings, and null means success.
 */
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;
using System.Linq;

namespace Norretro.Bridge.Core.Factory
{
    /// <summary>
    /// Pure validation/token policy for a fixed ejector orbit. No Unity,
    /// streams, native commit, or dates are used here.
    /// </summary>
    public static class EjectorOrbitConfigurationPolicy
    {
        /// <summary>
        /// The version tag and the field order are part of the hash input. Reordering or adding
        /// fields changes every hash, and stored ConfigurationStateHash values would then fail the
        /// comparison in Validate.
        /// </summary>
        public static string ConfigurationHash(FactoryEntitySnapshot entity, EjectorStateSnapshot state) =>
            CanonicalStateHash.Combine("ejector-orbit-configuration-v1",
                entity.PlanetId, entity.ObjectId, entity.ItemId,
                state.EjectorComponentId, state.StarId,
                entity.Position.X, entity.Position.Y, entity.Position.Z,
                entity.Rotation.X, entity.Rotation.Y, entity.Rotation.Z,
                entity.Rotation.W, state.SailItemId, state.OrbitId,
                state.AutomaticOrbitSelection, state.BoostEnabled);

        public static string OrbitHash(int starId, SwarmOrbitSnapshot orbit) =>
            CanonicalStateHash.Combine("native-swarm-orbit-v1",
                starId, orbit.OrbitId, orbit.Enabled, orbit.Radius,
                orbit.Rotation.X, orbit.Rotation.Y,
                orbit.Rotation.Z, orbit.Rotation.W);

        /// <summary>
        /// On success it returns null and sets plan; on any failure it returns a reason code and
        /// plan stays null. An orbit id of zero is accepted and planned with a hash that stands for
        /// targeting disabled on the star, not for a particular orbit.
        /// </summary>
        public static string? Validate(PrepareConfigureBuildingRequest request,
                                       FactoryEntitySnapshot entity,
                                       out EjectorOrbitPlanSnapshot? plan)
        {
            plan = null;
            // Every parameter of the other configuration modes must hold its neutral value (0, -1,
            // "none" or empty), so one request can't configure an ejector and something else at
            // the same time.
            if (request.Mode != "ejector-orbit" || request.EjectorOrbitId < 0 ||
                request.RecipeId != 0 || request.TechId != 0 ||
                request.FilterItemId != 0 ||
                !string.IsNullOrEmpty(request.StorageOperation) ||
                request.StorageBannedGridCount != -1 ||
                request.StationStorageIndex != -1 ||
                request.StationBeltSlotIndex != -1 ||
                request.StationBeltStorageIndex != -1 ||
                request.StationItemId != 0 ||
                request.StationMaximumCount != 0 ||
                request.StationMaximumChargePowerWatts != 0 ||
                request.StationVesselDeliveryMinimumPercent != -1 ||
                request.StationLocalLogic != "none" ||
                request.StationRemoteLogic != "none" ||
                !string.IsNullOrEmpty(request.ExpectedStationConfigurationStateHash))
                return "ejector_orbit_requires_exclusive_configuration_parameters";

            var state = entity.Ejector;
            // Besides the identity checks, three hashes must agree: the caller's expected hash,
            // the stored hash and a fresh recomputation from the snapshot.
            if (entity.ObjectKind != "entity" ||
                entity.ComponentKind != "ejector" || entity.ItemId != 2311 ||
                entity.ObjectId != request.EntityId ||
                entity.PlanetId != request.PlanetId ||
                state == null || !state.NativeBindingVerified ||
                state.EjectorComponentId <= 0 || state.SailItemId != 1501 || state.StarId <= 0 ||
                string.IsNullOrEmpty(state.ConfigurationStateHash) ||
                request.ExpectedFactoryStateHash != state.ConfigurationStateHash ||
                state.ConfigurationStateHash != ConfigurationHash(entity, state))
                return "ejector_identity_or_configuration_changed";
            // A snapshot with automatic selection on is rejected even when the request's orbit id
            // is 0.
            if (state.AutomaticOrbitSelection)
                return "ejector_fixed_orbit_requires_native_automatic_selection_off";

            // This default is kept only when EjectorOrbitId is 0; for StarId 7 it hashes the tag
            // and 7 with no orbit fields.
            string orbitHash = CanonicalStateHash.Combine(
                "native-ejector-targeting-disabled-v1", state.StarId);
            if (request.EjectorOrbitId > 0)
            {
                if (!state.SwarmAvailable || !state.OrbitCoverageComplete ||
                    state.Orbits == null)
                    return "ejector_native_orbit_coverage_unavailable";
                // Filtering instead of taking the first match catches duplicates: two entries with
                // the requested id give Length 2 and fail the check below.
                var matches = state.Orbits.Where(o => o != null &&
                    o.OrbitId == request.EjectorOrbitId).ToArray();
                if (matches.Length != 1 || !matches[0].Enabled ||
                    !ValidOrbit(matches[0]) ||
                    matches[0].StateHash != OrbitHash(state.StarId, matches[0]))
                    return "ejector_target_orbit_missing_disabled_or_changed";
                orbitHash = matches[0].StateHash!;
            }
            plan = new EjectorOrbitPlanSnapshot
            {
                OrbitId = request.EjectorOrbitId,
                StarId = state.StarId,
                ConfigurationStateHash = state.ConfigurationStateHash!,
                OrbitStateHash = orbitHash
            };
            return null;
        }

        /// <summary>
        /// Only a result that is prepared and allowed to commit now can pass. It must echo the
        /// requested orbit id and the expected factory hash, so a result planned for another
        /// request or for older state returns false. Unlike Validate, it recomputes no hashes.
        /// </summary>
        public static bool ConfirmsPreparedEcho(
            PrepareConfigureBuildingRequest request,
            PreparedNormalAction? result)
        {
            if (request.Mode != "ejector-orbit" || request.EjectorOrbitId < 0 ||
                result == null || !result.Prepared || !result.CommitAllowedNow)
                return false;
            var plan = result.PlannedEjectorOrbit;
            return plan != null &&
                !string.IsNullOrEmpty(result.PlanToken) &&
                result.ActionKind == "configure-building" &&
                plan.OrbitId == request.EjectorOrbitId && plan.StarId > 0 &&
                plan.ConfigurationStateHash == request.ExpectedFactoryStateHash &&
                !string.IsNullOrEmpty(plan.OrbitStateHash);
        }

        /// <summary>
        /// The squared components are summed in double. In float, a component of 1e-20 squares to
        /// zero, but in double it gives 1e-40, which is still above 0.
        /// </summary>
        private static bool ValidOrbit(SwarmOrbitSnapshot orbit)
        {
            var r = orbit.Rotation;
            return orbit.Radius > 0f && !float.IsNaN(orbit.Radius) &&
                !float.IsInfinity(orbit.Radius) && r != null &&
                Finite(r.X) && Finite(r.Y) && Finite(r.Z) && Finite(r.W) &&
                (double)r.X * r.X + (double)r.Y * r.Y +
                (double)r.Z * r.Z + (double)r.W * r.W > 0d;
        }

        private static bool Finite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
