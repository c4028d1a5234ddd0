using System;
using System.Collections;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Norretro.Contracts.Players;

namespace Norretro.Bridge.Core.Safety;

/// <summary>
/// "sha256:" and 64 lower-case hex digits over the tag and the parts in order. Each part is
/// written with a type letter and its length, numbers culture-invariantly (floating point in
/// round-trip form), times as UTC ticks and arrays element by element, so null, "1" and 1 differ.
/// </summary>
public static class CanonicalStateHash
{
    public static string Combine(string tag, params object?[] parts)
    {
        var text = new StringBuilder();
        Append(text, tag);
        Append(text, parts);
        return "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// The hash a player snapshot's StateHash (version 1) must carry. StateHash itself is left out.
    /// </summary>
    public static string PlayerAction(PlayerStateSnapshot player) => Combine("player-action-v1", Fields(player));

    public static string Player(PlayerStateSnapshot player) => Combine("player-v1", Fields(player));

    private static object?[] Fields(PlayerStateSnapshot p)
    {
        var d = p.ConstructionDrones;
        return new object?[]
        {
            p.StateHashVersion, p.SessionId, p.PlanetId, p.CapturedAtGameTick,
            p.Position?.X, p.Position?.Y, p.Position?.Z, p.MovementState, p.Speed,
            p.IsAlive, p.IsOnPlanet, p.IsFlying, p.IsSailing, p.CoreEnergy,
            p.HandcraftQueue.Count, p.AutoManageResearchItems, p.MechaResearchItemBuffer.Count,
            p.InHandItem != null, p.SpaceTransit != null,
            d?.Enabled, d?.ConstructionEnabled, d?.Total, d?.Alive, d?.Idle, d?.Working,
            d?.PendingBuildTargets, d?.PendingRepairTargets
        };
    }

    private static void Append(StringBuilder text, object? part)
    {
        switch (part)
        {
            case null: text.Append('n'); return;
            case string s: Item(text, 's', s); return;
            case bool b: text.Append(b ? "b1" : "b0"); return;
            case float f: Item(text, 'f', f.ToString("R", CultureInfo.InvariantCulture)); return;
            case double d: Item(text, 'd', d.ToString("R", CultureInfo.InvariantCulture)); return;
            case DateTimeOffset t: Item(text, 't', t.UtcTicks.ToString(CultureInfo.InvariantCulture)); return;
            case Enum e: Item(text, 'e', e.ToString()); return;
            case IEnumerable list:
                var items = new StringBuilder();
                int count = 0;
                foreach (var item in list) { Append(items, item); count++; }
                text.Append('a').Append(count).Append(':').Append(items);
                return;
            case IFormattable n: Item(text, 'i', n.ToString(null, CultureInfo.InvariantCulture)); return;
            default: Item(text, 'o', part.ToString() ?? string.Empty); return;
        }
    }

    private static void Item(StringBuilder text, char type, string value)
        => text.Append(type).Append(value.Length).Append(':').Append(value);
}
