/*
 * Decides whether a blueprint build may open a new paid construction window, then picks that
 * window's anchor. A window opens only with explicit permission, no remaining work, fewer than 16
 * earlier windows, and objects that are all pending or completed with at least one pending. It
 * must also come from a readmittable pause or an outcome-unknown native stop. ReserveAnchor then
 * takes the current position for a new window and otherwise keeps the stored anchor.
 */
using System;
using System.Linq;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Factory
{
    /// <summary>Opens one exclusive paid pending duration and anchors motion.</summary>
    public static class StructuredConstructionWindowPolicy
    {
        public static bool StartsNewPaidWindow(
            BlueprintBuildState b,
            bool explicitlyAllowed,
            bool currentNativeStop,
            long tick,
            DateTimeOffset now)
        {
            var c = b.ConstructionControl;
            if (!explicitlyAllowed || c == null || c.RemainingWorkGameTicks(tick, now) != null ||
                b.PreviousConstructionWindows.Count >= 16 ||
                !b.Objects.Any(o => o.State == "pending_construction") ||
                b.Objects.Any(o => o.State != "pending_construction" &&
                                   o.State != "completed")) return false;
            return (b.Phase == "paused" &&
                    c.CanReadmitPaidPending(tick, now)) ||
                   (b.Phase == "outcome_unknown" && currentNativeStop &&
                    SavedPaidConstructionStop.Current(b, tick) != null);
        }

        public static Vector3Snapshot ReserveAnchor(BlueprintBuildState b, Vector3Snapshot current,
            bool startsNewPaidWindow)
        {
            var anchor = startsNewPaidWindow || b.ConstructionControl == null ? current :
                b.ConstructionControl.Anchor;
            // Returns a fresh snapshot, so edits to the result never touch the stored anchor or
            // the caller's value.
            return new Vector3Snapshot { X = anchor.X, Y = anchor.Y, Z = anchor.Z };
        }
    }
}
