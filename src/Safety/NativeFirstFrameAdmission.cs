/*
 * Gates a remote Movement resume through one armed attempt. An Arm variant records the source tick
 * and an optional recheck after the preflight proofs hold, then ObserveUniverse and ObservePhysics
 * must each succeed once, in that order, on source tick plus one, with the recheck running inside
 * ObservePhysics. Every public step first returns any stored failure, so the first recorded code
 * wins and the object never re-arms. NativeTerrainObservationPolicy turns a terrain physics
 * snapshot into blocker strings: Blocker checks completeness, poses, layers and each collider, and
 * FootBlocker adds owned-foot overlap proofs on layer 31.
 */
using System;
using Norretro.Contracts.Factory;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// Binds a native-proved remote Movement resume to the first frame after its exact source tick.
/// The universe observation and then the physics observation must both occur on source tick + 1
/// with an exact binding; a recheck supplied when arming runs at the physics observation. The
/// first failure is kept and blocks execution.
/// </summary>
public sealed class NativeFirstFrameAdmission
{
    /// <summary>
    /// Both radii must be finite, lie within 120..6000 m and differ by at most 0.5 m. For example,
    /// 200.3 against 200.0 passes, while 200.6 against 200.0 fails.
    /// </summary>
    public static bool TerrainInitializationHeightIsBounded(double? playerRadius, double? nativeSurfaceRadius) =>
        playerRadius.HasValue && nativeSurfaceRadius.HasValue
        && !double.IsNaN(playerRadius.Value) && !double.IsInfinity(playerRadius.Value)
        && !double.IsNaN(nativeSurfaceRadius.Value) && !double.IsInfinity(nativeSurfaceRadius.Value)
        && playerRadius.Value >= 120.0 && playerRadius.Value <= 6000.0
        && nativeSurfaceRadius.Value >= 120.0 && nativeSurfaceRadius.Value <= 6000.0
        && Math.Abs(playerRadius.Value - nativeSurfaceRadius.Value) <= 0.5;

    /// <summary>
    /// Set only by ArmBound and never cleared, so a second arm attempt records a failure instead of
    /// re-arming.
    /// </summary>
    public bool Armed { get; private set; }
    public bool UniverseObserved { get; private set; }
    public bool PhysicsObserved { get; private set; }
    public long SourceGameTick { get; private set; }
    /// <summary>
    /// Sticky: once set, every Arm, Observe and Fail call returns this first code unchanged.
    /// </summary>
    public string Failure { get; private set; }
    public string FailureDetail { get; private set; }
    public string Arm(
        long sourceTick, bool exactLoader, bool guideComplete, bool terrainOwned31FootHit,
        bool funded, Func<string> recheckAtPhysics = null) =>
        ArmBound(sourceTick, exactLoader, guideComplete, terrainOwned31FootHit, funded, recheckAtPhysics);

    /// <summary>
    /// Unlike Arm, this path requires a recheck; a null delegate records a failure and leaves the
    /// object unarmed.
    /// </summary>
    public string ArmNearSupport(
        long sourceTick, bool exactLoader, bool guideComplete, bool exactCurrentSupport, bool funded,
        Func<string> recheckAtPhysics)
    {
        if (recheckAtPhysics is not null)
            return ArmBound(sourceTick, exactLoader, guideComplete, exactCurrentSupport, funded, recheckAtPhysics);
        return Fail("remote_resume_near_support_recheck_unavailable");
    }

    public string ArmTerrainInitialization(
        long sourceTick, bool exactLoader, bool guideComplete, bool exactLoadedTerrainAndHeight,
        bool funded, Func<string> recheckAtPhysics)
    {
        if (recheckAtPhysics is not null)
            return ArmBound(
                sourceTick, exactLoader, guideComplete, exactLoadedTerrainAndHeight, funded, recheckAtPhysics);
        return Fail("remote_resume_terrain_initialization_recheck_unavailable");
    }

    private string ArmBound(
        long sourceTick, bool exactLoader, bool guideComplete, bool supportProved, bool funded,
        Func<string> recheckAtPhysics)
    {
        // Returning the stored failure keeps a failed attempt from being armed again.
        if (Failure is not null) return Failure;
        // long.MaxValue is rejected because both observers compare against SourceGameTick + 1,
        // which would overflow.
        if (Armed || sourceTick < 0 || sourceTick == long.MaxValue || !exactLoader || !guideComplete
            || !supportProved || !funded)
            return Fail("remote_resume_first_frame_preflight_unproved");
        SourceGameTick = sourceTick;
        _recheckAtPhysics = recheckAtPhysics;
        Armed = true;
        return null;
    }

    public string ObserveUniverse(
        long tick, bool exactBinding, bool unchangedPlayer, bool expectedTerrain) =>
        ObserveUniverse(
            tick, exactBinding, unchangedPlayer, expectedTerrain, null, null, null);

    /// <summary>
    /// Checks run in a fixed order: armed, not yet observed, physics not yet observed, tick equals
    /// source plus one, binding, player, terrain. A supplied blocker string replaces the default
    /// detail for its check; for example, tick = source + 2 gives detail "universe_tick_changed".
    /// </summary>
    public string ObserveUniverse(
        long tick, bool exactBinding, bool unchangedPlayer, bool expectedTerrain,
        string bindingBlocker, string playerBlocker, string terrainBlocker)
    {
        if (Failure is not null) return Failure;
        var problem = !Armed ? "universe_not_armed"
            : !UniverseObserved ? !PhysicsObserved ? tick != SourceGameTick + 1
                ? "universe_tick_changed" : exactBinding ? unchangedPlayer
                    ? expectedTerrain ? null : terrainBlocker ?? "universe_terrain_unproved"
                    : playerBlocker ?? "universe_player_unproved"
                    : bindingBlocker ?? "universe_binding_unproved" : "universe_after_physics"
                : "universe_already_observed";
        // The general code becomes Failure, and the specific problem is kept in FailureDetail.
        if (problem is not null)
            return Fail("remote_resume_first_frame_universe_unproved", problem);
        UniverseObserved = true;
        return null;
    }

    public string ObservePhysics(long tick, bool exactBinding)
    {
        if (Failure is not null) return Failure;
        // Universe must already be observed, so a physics call that arrives first fails
        // permanently.
        var problem = !Armed ? "physics_not_armed"
            : !UniverseObserved ? "physics_before_universe"
            : PhysicsObserved ? "physics_already_observed"
            : tick != SourceGameTick + 1 ? "physics_tick_changed"
            : exactBinding ? null : "physics_binding_unproved";
        if (problem is not null)
            return Fail("remote_resume_first_frame_physics_unproved", problem);
        // A failing or throwing recheck blocks execution.
        try
        {
            // Any non-null string from the recheck becomes the Failure code itself, with no
            // detail.
            var failure = _recheckAtPhysics?.Invoke();
            if (failure is not null)
                return Fail(failure);
        }
        catch (Exception ex)
        {
            // Only the exception type name is kept in the code.
            return Fail("remote_resume_first_frame_physics_capture_unavailable:" + ex.GetType().Name);
        }
        // Fail is public, so the recheck delegate may have recorded a failure on this object while
        // still returning null; that failure still blocks.
        if (Failure is not null) return Failure;
        PhysicsObserved = true;
        return null;
    }

    public string Fail(string code) => Fail(code, null);
    public string Fail(string code, string detail)
    {
        // The first failure wins; later codes and details are discarded, and the earlier code is
        // returned.
        if (Failure is not null) return Failure;
        FailureDetail = detail;
        return Failure = code;
    }

    private Func<string> _recheckAtPhysics;
}

/// <summary>
/// Exact, finite predicates over a captured planet terrain physics snapshot, used by the local
/// physics-step recheck.
/// </summary>
public static class NativeTerrainObservationPolicy
{
    /// <summary>
    /// Upper bound for both the collider list and the foot overlap count.
    /// </summary>
    public const int MaximumSurfaceColliders = 256;

    public static string Blocker(NativePlanetTerrainPhysicsSnapshot s, int expectedLayer)
    {
        if (s.State != "observed" || !s.Complete || s.Truncated
            || s.SurfaceColliders is not { } colliders
            || colliders.Count < 1 || colliders.Count > MaximumSurfaceColliders)
            return "remote_resume_first_frame_terrain_incomplete";
        if (!Vector(s.RootWorldPosition) || !Rotation(s.RootWorldRotation) || !Scale(s.RootWorldLossyScale)
            || !Vector(s.BodyWorldPosition) || !Rotation(s.BodyWorldRotation) || !Scale(s.BodyWorldLossyScale))
            return "remote_resume_first_frame_terrain_pose_unproved";
        // The root layer must be 31 only when 31 is expected and 0 otherwise; the body layer must
        // always equal the expected layer.
        if (s.RootLayer != (expectedLayer == 31 ? 31 : 0) || s.BodyLayer != expectedLayer)
            return "remote_resume_first_frame_terrain_layer_unproved";
        foreach (var c in colliders)
        {
            // Nullable flags are compared with true or false explicitly, so a null value fails
            // membership.
            if (c is null || c.Type != "mesh" || c.Enabled != true || c.ActiveInHierarchy != true
                || c.Layer != expectedLayer || c.IsTrigger != false || c.SharedMeshPresent != true
                || c.SameDefaultPhysicsScene != true || !Vector(c.WorldPosition)
                || !Rotation(c.WorldRotation) || !Scale(c.WorldLossyScale))
                return "remote_resume_first_frame_terrain_membership_unproved";
        }
        return null;
    }

    public static string FootBlocker(NativePlanetTerrainPhysicsSnapshot s)
    {
        var baseline = Blocker(s, 31);
        if (baseline is not null) return baseline;
        // A null ground-sphere result fails as well; only an explicit false passes, together with
        // a foot overlap count in 1..256.
        if (s.NativeGroundSphereHit != false || s.GuideComplete != true || s.FootOverlapComplete != true
            || s.FootOverlapsOwnedSurfaceOnly != true || s.FootOverlapCount is not { } n || n < 1
            || n > MaximumSurfaceColliders)
            return "remote_resume_first_frame_owned_foot_unproved";
        return null;
    }

    private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);

    private static bool Vector(Vector3Snapshot p) =>
        p is not null && Finite(p.X) && Finite(p.Y) && Finite(p.Z);

    private static bool Scale(Vector3Snapshot p) =>
        Vector(p) && p.X > 0f && p.Y > 0f && p.Z > 0f;

    private static bool Rotation(QuaternionSnapshot q)
    {
        if (q is null || !Finite(q.X) || !Finite(q.Y) || !Finite(q.Z) || !Finite(q.W)) return false;
        var sq = q.X * q.X + q.Y * q.Y + q.Z * q.Z + q.W * q.W;
        // Accepts near-unit quaternions only; for example, identity (0,0,0,1) gives 1, while an
        // all-zero quaternion gives 0 and fails.
        return sq > 0.99f && sq < 1.01f;
    }
}
