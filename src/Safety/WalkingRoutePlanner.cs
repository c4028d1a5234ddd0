/*
 * Plans and checks short walks over a planet surface from a geometry snapshot, in two rounds of
 * terrain observation. ValidateRequest gates request arguments, and CandidatePoints proposes
 * sample points with origin and target always at indices 0 and 1. Plan takes the observed points
 * back in that order and runs a shortest-path search over dry, not-too-steep nodes whose
 * connecting segments keep clearance from colliders. SurfaceSamples then densifies the chosen
 * segments, and CompleteSurfaceObservation checks the second round of observations against them.
 * Both later steps read preview.Segments, so Plan must run first; each step records its outcome in
 * preview.State and Blockers.
 */
namespace Norretro.Bridge.Core.Safety;

using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Actions;
using Norretro.Contracts.Factory;

public static class WalkingRoutePlanner
{
    public const double MaximumGoalDistanceMetres = 16;
    public const double MaximumRouteLengthMetres = 48;
    public const int MaximumNodes = 64;
    public const int MaximumWaypoints = 16;
    public const int MaximumColliders = 512;
    public const double SafetyMarginMetres = 0.15;
    public const double MaximumSurfaceSpacingMetres = 1.0;
    /// <summary>
    /// Step used when sampling a segment for collisions; it is also reported on each route segment.
    /// </summary>
    private const double CollisionSampleSpacing = 0.25;

    /// <summary>
    /// Returns an error message, or null when the arguments fit together. Without
    /// previewWalkingRoute no observation arguments may appear. A request with neither points nor
    /// hash is a plain preview. Supplying points requires 1..64 valid points plus a non-empty hash.
    /// </summary>
    public static string? ValidateRequest(PrepareMoveRequest request)
    {
        if (!request.PreviewWalkingRoute)
            return request.WalkingPreviewPoints is not null || request.ExpectedWalkingGeometryHash is not null
                ? "Walking observation arguments require previewWalkingRoute=true." : null;
        if (request.AllowPassiveDrift)
            return "Walking route previews require an idle grounded Walk source.";
        if (request.WalkingPreviewPoints is null)
            return request.ExpectedWalkingGeometryHash is null
                ? null : "Terrain sampling requires explicit points.";
        if (request.WalkingPreviewPoints.Count is < 1 or > MaximumNodes ||
            request.WalkingPreviewPoints.Any(point => !MovementGeometryMath.ValidPoint(point)) ||
            string.IsNullOrEmpty(request.ExpectedWalkingGeometryHash))
            return "Walking terrain sampling requires1..64 finite points and the current geometry hash.";
        return null;
    }

    /// <summary>
    /// True only for a response that grants no commit and carries no plan token, with evidence
    /// version 1 and matching session and planet. When a target is given, the effective target must
    /// lie on the origin's sphere (radii equal within 1 mm) and in the requested direction. The
    /// unit-direction difference times the origin radius must be at most 1 cm; at radius 1000 m
    /// that permits a unit difference of 0.00001.
    /// </summary>
    public static bool ConfirmsReadOnlyEcho(PreparedNormalAction? response, string sessionId,
        int planetId, Vector3Snapshot? requestedTarget = null)
    {
        var preview = response?.WalkingRoutePreview;
        var geometry = preview?.Geometry;
        if (response is null || response.CommitAllowedNow || !string.IsNullOrEmpty(response.PlanToken) ||
            preview is null || preview.EvidenceVersion != 1 || geometry is null ||
            geometry.EvidenceVersion != 1 || geometry.SessionId != sessionId ||
            geometry.PlanetId != planetId) return false;
        return requestedTarget is null || (
            MovementGeometryMath.ValidPoint(requestedTarget) &&
            MovementGeometryMath.ValidPoint(geometry.Origin) &&
            MovementGeometryMath.ValidPoint(geometry.EffectiveTarget) &&
            new MovementVector(requestedTarget).Length > 1 &&
            Math.Abs(new MovementVector(geometry.Origin).Length -
                new MovementVector(geometry.EffectiveTarget).Length) < 0.001 &&
            (new MovementVector(requestedTarget).Unit -
                new MovementVector(geometry.EffectiveTarget).Unit).Length *
                new MovementVector(geometry.Origin).Length <= 0.01);
    }

    /// <summary>
    /// Returns an empty list for invalid geometry, so callers cannot sample against stale or
    /// incomplete data.
    /// </summary>
    public static List<Vector3Snapshot> CandidatePoints(
        MovementGeometrySnapshot geometry, double arrivalTolerance = 1.5)
    {
        if (!ValidGeometry(geometry))
            return new List<Vector3Snapshot>();
        var origin = new MovementVector(geometry.Origin);
        var target = new MovementVector(geometry.EffectiveTarget);
        var up = origin.Unit;
        // Removes the radial component from target and origin, leaving the target's sideways
        // offset; origin minus its own projection on up is zero. The result is the walking
        // direction on the local tangent plane.
        var tangent = (target - up * MovementVector.Dot(target, up) -
                       origin + up * MovementVector.Dot(origin, up)).Unit;
        // When the target is directly above or below the origin the projection has no usable
        // length, so an axis perpendicular to up is taken instead, trying z first and then x.
        if (tangent.Length < 0.5)
            tangent = MovementVector.Cross(up, new MovementVector(0, 0, 1)).Unit;
        if (tangent.Length < 0.5)
            tangent = MovementVector.Cross(up, new MovementVector(1, 0, 0)).Unit;
        var sideways = MovementVector.Cross(up, tangent).Unit;
        // Index 0 is the origin and index 1 the target; Plan rejects samples that do not keep this
        // order.
        var result = new List<Vector3Snapshot> { geometry.Origin, geometry.EffectiveTarget };
        void Add(MovementVector position)
        {
            // A walkable point follows the planet radius while preserving its
            // geodesic angle; the bridge previews on rather than through terrain.
            position = position.Unit * origin.Length;
            if ((position - origin).Length <= MaximumGoalDistanceMetres &&
                !result.Any(value => (new MovementVector(value) - position).Length < 0.2))
                result.Add(position.Snapshot());
        }
        var arc = (target - origin).Length;
        // Adds straight-line points every 4 m toward the target; an arc of 10 m gives points at 4
        // m and 8 m.
        for (var distance = 4.0; distance < arc; distance += 4.0)
            Add(origin + tangent * distance);
        // Standoff from an obstacle's projected edge: widest body radius, safety margin, 0.4 m and
        // arrival tolerance. A 0.5 m body with the default tolerance gives 0.5+0.15+0.4+1.5 = 2.55
        // m.
        var clear = geometry.Body.Max(shape => shape.Radius) +
                    SafetyMarginMetres + 0.4 + arrivalTolerance;
        // Colliders nearest the midpoint of the walk come first, so the node budget goes to the
        // obstacles most likely to matter.
        foreach (var obstacle in geometry.Colliders.OrderBy(value =>
            (new MovementVector(value.Centre) - (origin + target) / 2).LengthSquared))
        {
            // Each obstacle may add four points, so the loop stops before the list could exceed
            // MaximumNodes.
            if (result.Count + 4 > MaximumNodes) break;
            var relative = new MovementVector(obstacle.Centre) - origin;
            var lateralExtent = ProjectedExtent(obstacle, sideways) + clear;
            var forwardExtent = ProjectedExtent(obstacle, tangent) + clear;
            var lateral = MovementVector.Dot(relative, sideways);
            var forward = MovementVector.Dot(relative, tangent);
            // The four corners of a rectangle around the obstacle, in the tangent and sideways
            // frame, grown by the standoff on each side.
            foreach (var lateralOffset in new[] { -lateralExtent, lateralExtent })
                foreach (var forwardOffset in new[] { -forwardExtent, forwardExtent })
                    Add(origin + sideways * (lateral + lateralOffset) +
                        tangent * (forward + forwardOffset));
        }
        return result;
    }

    /// <summary>
    /// Runs Dijkstra's algorithm over observed points, picking the cheapest unvisited node by
    /// linear scan; with at most 64 nodes this stays small. Edge cost is straight-line distance.
    /// </summary>
    public static WalkingRoutePreview Plan(
        MovementGeometrySnapshot geometry,
        IReadOnlyList<WalkingTerrainPoint> points,
        double arrivalTolerance)
    {
        var preview = new WalkingRoutePreview
        {
            Geometry = geometry,
            SafetyMarginMetres = SafetyMarginMetres,
        };
        if (!ValidGeometry(geometry))
        {
            preview.State = "partial";
            preview.Blockers.AddRange(geometry.Blockers);
            return preview;
        }
        // Samples must be 2..64, each Index must equal its position, and points 0 and 1 must match
        // origin and target within 1 cm, mirroring CandidatePoints.
        if (points.Count < 2 || points.Count > MaximumNodes ||
            points.Where((point, index) => point is null || point.Index != index ||
                !MovementGeometryMath.ValidPoint(point.RequestedPosition)).Any() ||
            (new MovementVector(points[0].RequestedPosition) -
             new MovementVector(geometry.Origin)).Length > 0.01 ||
            (new MovementVector(points[1].RequestedPosition) -
             new MovementVector(geometry.EffectiveTarget)).Length > 0.01)
        {
            preview.Blockers.Add("walking_candidate_samples_mismatch");
            return preview;
        }
        preview.TerrainPoints = points.ToList();
        // A usable node is observed, dry and has a ground normal whose dot with up is at least
        // 0.5. For unit vectors that is a slope of at most 60 degrees. Indices are unique by the
        // check above, so ToDictionary cannot see duplicates.
        var nodes = points.Where(point => point.Observed && point.Dry &&
                MovementGeometryMath.ValidPoint(point.Position) &&
                point.GroundNormalDotUp is { } normal &&
                MovementGeometryMath.Finite(normal) && normal >= 0.5)
            .ToDictionary(point => point.Index);
        if (!nodes.ContainsKey(0) || !nodes.ContainsKey(1))
        {
            preview.State = "partial";
            preview.Blockers.Add("walking_start_or_goal_surface_unavailable");
            return preview;
        }
        var costs = nodes.Keys.ToDictionary(index => index, _ => double.PositiveInfinity);
        var previous = new Dictionary<int, int>();
        var visited = new HashSet<int>();
        var clearances = new Dictionary<(int, int), double>();
        costs[0] = 0;
        while (visited.Count < nodes.Count)
        {
            var current = nodes.Keys.Where(index => !visited.Contains(index))
                .OrderBy(index => costs[index]).First();
            // An infinite cheapest cost means the rest is unreachable. Once the goal is selected
            // its cost is final, so the search stops.
            if (double.IsPositiveInfinity(costs[current]) || current == 1) break;
            visited.Add(current);
            foreach (var other in nodes.Keys.Where(index => !visited.Contains(index)))
            {
                var source = nodes[current].Position;
                var destination = nodes[other].Position;
                // Skips edges whose endpoints differ in radius by more than max(0.1, tolerance −
                // 0.2). A tolerance of 1.5 allows 1.3 m, while 0.25 allows 0.1 m.
                if (Math.Abs(new MovementVector(source).Length -
                             new MovementVector(destination).Length) >
                    Math.Max(0.1, arrivalTolerance - 0.2)) continue;
                // Clearance is cached under the unordered index pair, so direction does not
                // matter.
                var key = current < other ? (current, other) : (other, current);
                if (!clearances.TryGetValue(key, out var clearance))
                {
                    clearance = SegmentClearance(geometry, source, destination);
                    clearances[key] = clearance;
                }
                var permittedStart = current == 0 ? 0 : arrivalTolerance;
                if (clearance < SafetyMarginMetres + permittedStart) continue;
                var cost = costs[current] + (new MovementVector(source) -
                    new MovementVector(destination)).Length;
                // Paths longer than 48 m are never recorded, even if they are the cheapest.
                if (cost < costs[other] && cost <= MaximumRouteLengthMetres)
                {
                    costs[other] = cost;
                    previous[other] = current;
                }
            }
        }
        if (!previous.ContainsKey(1))
        {
            preview.State = "search_exhausted";
            preview.Blockers.Add("no_route_in_bounded_candidate_graph");
            return preview;
        }
        // Walks predecessors back from the goal. More than 17 entries means more than 16 waypoints
        // once the start is excluded.
        var reversed = new List<int> { 1 };
        while (reversed[reversed.Count - 1] != 0)
        {
            reversed.Add(previous[reversed[reversed.Count - 1]]);
            if (reversed.Count > MaximumWaypoints + 1)
            {
                preview.State = "search_exhausted";
                preview.Blockers.Add("walking_waypoint_limit");
                return preview;
            }
        }
        reversed.Reverse();
        // Waypoints omit the start node and end with the goal.
        preview.Waypoints = reversed.Skip(1).Select(index => nodes[index].Position).ToList();
        for (var i = 1; i < reversed.Count; i++)
        {
            var start = nodes[reversed[i - 1]].Position;
            var end = nodes[reversed[i]].Position;
            preview.Segments.Add(new WalkingRouteSegment
            {
                Start = start, End = end,
                MinimumClearanceMetres = SegmentClearance(geometry, start, end),
                StartPositionAllowanceMetres = i == 1 ? 0 : arrivalTolerance,
                MaximumSampleSpacingMetres = CollisionSampleSpacing,
            });
        }
        // Total length is the sum of the chord lengths along the chosen path.
        preview.LengthMetres = costs[1];
        preview.State = "route_candidate";
        return preview;
    }

    /// <summary>
    /// Splits each segment into ceil(length / 1 m) intervals, at least one, and adds the first
    /// start once. Shared segment ends are not repeated, so 2.5 m and 0.4 m segments give 1+3+1 = 5
    /// samples. More than 64 samples returns an empty list, which CompleteSurfaceObservation then
    /// rejects.
    /// </summary>
    public static List<Vector3Snapshot> SurfaceSamples(WalkingRoutePreview preview)
    {
        var samples = new List<Vector3Snapshot>();
        foreach (var segment in preview.Segments)
        {
            var start = new MovementVector(segment.Start);
            var end = new MovementVector(segment.End);
            var count = Math.Max(1, (int)Math.Ceiling(
                (end - start).Length / MaximumSurfaceSpacingMetres));
            if (samples.Count == 0) samples.Add(segment.Start);
            for (var step = 1; step <= count; step++)
                samples.Add(Interpolate(start, end, step / (double)count).Snapshot());
        }
        return samples.Count <= MaximumNodes ? samples : new List<Vector3Snapshot>();
    }

    public static void CompleteSurfaceObservation(
        WalkingRoutePreview preview,
        IReadOnlyList<WalkingTerrainPoint> samples)
    {
        var expected = SurfaceSamples(preview);
        // Every sample must be observed, dry, not too steep and at its expected index. Its
        // requested position must also lie within 1 cm of what SurfaceSamples produces now.
        if (preview.Geometry is null || !ValidGeometry(preview.Geometry) ||
            samples.Count != expected.Count || samples.Count < 2 ||
            samples.Where((point, index) => point.Index != index || !point.Observed ||
                !point.Dry || !MovementGeometryMath.ValidPoint(point.Position) ||
                point.GroundNormalDotUp is not { } normal ||
                !MovementGeometryMath.Finite(normal) || normal < 0.5 ||
                (new MovementVector(point.RequestedPosition) -
                 new MovementVector(expected[index])).Length > 0.01).Any())
        {
            preview.State = "partial";
            preview.Blockers.Add("walking_route_surface_incomplete_or_wet");
            return;
        }
        // Repeats each segment's start allowance once per interval, with the same ceiling as
        // SurfaceSamples. allowances[k] therefore belongs to the step between samples k and k+1.
        var allowances = preview.Segments.SelectMany(segment =>
            Enumerable.Repeat(segment.StartPositionAllowanceMetres,
                Math.Max(1, (int)Math.Ceiling(
                    (new MovementVector(segment.End) - new MovementVector(segment.Start)).Length /
                    MaximumSurfaceSpacingMetres)))).ToArray();
        // Starts at 4.0, the cap SegmentClearance itself applies.
        var minimumAdjustedClearance = 4.0;
        for (var index = 1; index < samples.Count; index++)
        {
            var start = samples[index - 1].Position;
            var end = samples[index].Position;
            var surfaceDistance = (new MovementVector(start) - new MovementVector(end)).Length;
            // A step may change radius by at most max(0.1, half its straight-line length); samples
            // 1 m apart allow a 0.5 m rise.
            if (Math.Abs(new MovementVector(start).Length - new MovementVector(end).Length) >
                Math.Max(0.1, surfaceDistance * 0.5))
            {
                preview.State = "blocked";
                preview.Blockers.Add("walking_surface_gradient_exceeds_preview_subset");
                return;
            }
            // Clearance minus the allowance is compared with the margin, the same test Plan
            // applies to segments.
            var clearance = SegmentClearance(preview.Geometry, start, end);
            minimumAdjustedClearance = Math.Min(minimumAdjustedClearance,
                clearance - allowances[index - 1]);
        }
        if (minimumAdjustedClearance < SafetyMarginMetres)
        {
            preview.State = "blocked";
            preview.Blockers.Add("walking_ground_adjustment_reduces_clearance");
            return;
        }
        // Replaces the candidate samples with the route samples and marks coverage complete.
        preview.TerrainPoints = samples.ToList();
        preview.TerrainCoverageComplete = true;
        preview.State = "route_observed";
    }

    /// <summary>
    /// Requires complete, observed geometry with valid endpoints and a target within 16 m of the
    /// origin plus 5 cm slack. It also bounds the radius to 16 m, allows 1..16 body shapes with
    /// radius (0, 4] and centre heights within ±8 m, and permits at most 512 valid colliders.
    /// </summary>
    internal static bool ValidGeometry(MovementGeometrySnapshot geometry) =>
        geometry.Complete && geometry.State == "observed" &&
        MovementGeometryMath.ValidPoint(geometry.Origin) &&
        MovementGeometryMath.ValidPoint(geometry.EffectiveTarget) &&
        // Wells' inclusive distance limits are 120 metres and 6,100 metres.
        new MovementVector(geometry.Origin).Length is >= 120 and <= 6100 &&
        (new MovementVector(geometry.Origin) - new MovementVector(geometry.EffectiveTarget))
            .Length <= MaximumGoalDistanceMetres + 0.05 &&
        MovementGeometryMath.Finite(geometry.RadiusMetres) &&
        geometry.RadiusMetres > 0 && geometry.RadiusMetres <= MaximumGoalDistanceMetres &&
        geometry.Body is { Count: > 0 and <= MaximumWaypoints } &&
        geometry.Body.All(shape => shape is not null && MovementGeometryMath.Finite(shape.Radius) &&
            shape.Radius > 0 && shape.Radius <= 4 &&
            MovementGeometryMath.Finite(shape.LowerCentreHeight) &&
            MovementGeometryMath.Finite(shape.UpperCentreHeight) &&
            shape.LowerCentreHeight <= shape.UpperCentreHeight &&
            Math.Abs(shape.LowerCentreHeight) <= 8 &&
            Math.Abs(shape.UpperCentreHeight) <= 8) &&
        geometry.Colliders is { Count: <= MaximumColliders } &&
        geometry.Colliders.All(MovementGeometryMath.ValidCollider);

    internal static double SegmentClearance(MovementGeometrySnapshot geometry,
        Vector3Snapshot source, Vector3Snapshot destination)
    {
        var start = new MovementVector(source);
        var end = new MovementVector(destination);
        // dot is the cosine of the angle θ between the radial directions. directionScale is
        // cos(θ/2), and below 0.9 (θ beyond about 51.7°) the segment is refused.
        var dot = MovementGeometryMath.Clamp(MovementVector.Dot(start.Unit, end.Unit), -1, 1);
        var directionScale = Math.Sqrt((1 + dot) / 2);
        if (directionScale < 0.9) return double.NegativeInfinity;
        // Unit chord divided by cos(θ/2) equals 2·tan(θ/2), never less than θ in radians. The arc
        // estimate therefore errs long.
        var angularArc = (end.Unit - start.Unit).Length / directionScale;
        var arc = Math.Abs(end.Length - start.Length) +
                  Math.Max(end.Length, start.Length) * angularArc;
        // Segments needing more than 256 samples at 0.25 m, over about 64 m, are refused.
        var intervals = Math.Max(1, (int)Math.Ceiling(arc / CollisionSampleSpacing));
        if (intervals > MaximumNodes * 4) return double.NegativeInfinity;
        var bodyHeight = geometry.Body.Max(shape =>
            Math.Max(Math.Abs(shape.LowerCentreHeight), Math.Abs(shape.UpperCentreHeight)));
        // Half the largest distance any body point, up to bodyHeight off the path, moves between
        // samples. Subtracting it makes the sampled minimum an underestimate. A 2 m arc with 8
        // intervals gives about 0.125 m.
        var halfSampleGap = (arc + bodyHeight * angularArc) / (2 * intervals) + 1e-4;
        // Skips colliders whose centre is farther from the chord than their bounding radius plus
        // body height plus the 4 m cap.
        var nearby = geometry.Colliders.Where(collider =>
            {
                var obstacleRadius = collider.Shape == "sphere"
                    ? collider.Radius
                    : new MovementVector(collider.Extents).Length + collider.Radius;
                return MovementGeometryMath.SegmentPointDistance(start, end,
                    new MovementVector(collider.Centre)) <=
                    obstacleRadius + bodyHeight + 4;
            }).ToArray();
        var clearance = 4.0;
        for (var step = 0; step <= intervals; step++)
        {
            var position = Interpolate(start, end, step / (double)intervals);
            foreach (var obstacle in nearby)
                clearance = Math.Min(clearance, MovementGeometryMath.BodyClearance(
                    geometry, position, obstacle));
        }
        // With no nearby colliders the result is 4 − halfSampleGap.
        return clearance - halfSampleGap;
    }

    /// <summary>
    /// Blends directions and normalises, then blends radii, so the path bends with the sphere
    /// instead of cutting through it.
    /// </summary>
    private static MovementVector Interpolate(MovementVector start, MovementVector end, double t) =>
        (start.Unit * (1 - t) + end.Unit * t).Unit *
        (start.Length * (1 - t) + end.Length * t);

    /// <summary>
    /// Half-width of a collider along an axis. A sphere gives its radius, and a capsule gives its
    /// extent vector projected on the axis plus its radius. A box gives the sum of each rotated
    /// local axis's projection times the matching extent.
    /// </summary>
    private static double ProjectedExtent(WalkingColliderSnapshot collider, MovementVector axis)
    {
        var extent = new MovementVector(collider.Extents);
        if (collider.Shape == "sphere") return collider.Radius;
        if (collider.Shape == "capsule") return Math.Abs(MovementVector.Dot(axis, extent)) +
            collider.Radius;
        return Math.Abs(MovementVector.Dot(axis,
                MovementGeometryMath.Rotate(new MovementVector(1, 0, 0), collider.Rotation, false))) * extent.X +
               Math.Abs(MovementVector.Dot(axis,
                MovementGeometryMath.Rotate(new MovementVector(0, 1, 0), collider.Rotation, false))) * extent.Y +
               Math.Abs(MovementVector.Dot(axis,
                MovementGeometryMath.Rotate(new MovementVector(0, 0, 1), collider.Rotation, false))) * extent.Z;
    }
}
