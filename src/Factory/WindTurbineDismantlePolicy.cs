/*
 * Decides whether a factory entity snapshot is a standalone wind generator and predicts the power
 * topology after its node is removed. Validate enforces size limits and structural rules: positive
 * unique ids, reciprocal same-network links, one connected component per network and no consumer
 * in two networks. Project validates the state before removal, drops the target node and its
 * links, and recomputes connected components through Components. It then checks the native limits
 * and reports which consumers lose coverage. Matches validates an observed state after removal and
 * compares it with the projection by fingerprints that ignore network ids. Fingerprint hashes a
 * whole state including network ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Bridge.Core.Safety;
using Norretro.Contracts.Factory;

namespace Norretro.Bridge.Core.Factory
{
    public static class WindTurbineDismantlePolicy
    {
        public const int ItemId = 2203;
        /// <summary>
        /// These limits are checked by Validate and Project. Exceeding any of them throws
        /// ArgumentException instead of yielding a partial result.
        /// </summary>
        public const int MaximumNodes = 8192;
        public const int MaximumNetworks = 1024;
        public const int MaximumConnections = 65536;
        public const int MaximumNativeLineNeighbors = 2048;
        public const int MaximumNativeSplitComponents = 1021;

        /// <summary>
        /// Accepts only a positive-id entity of ItemId with the power-generator kind, recipe 0, an
        /// empty Connections list and at most one buffer. A null Connections or Buffers fails the
        /// property patterns.
        /// </summary>
        public static bool SupportsSnapshot(FactoryEntitySnapshot target)
        {
            return target != null &&
                   target.ObjectKind == "entity" &&
                   target.ObjectId > 0 &&
                   target.ItemId == ItemId &&
                   target.ComponentKind == "power-generator" &&
                   target.RecipeId == 0 &&
                   target.Connections is { Count: 0 } &&
                   target.Buffers is { Count: <= 1 } &&
                   target.Buffers.All(IsWindGenerationObservation);
        }

        /// <summary>
        /// Two unit encodings are accepted: joules_per_tick with UnitsPerItem 0, or items with
        /// UnitsPerItem 1. In both cases the item id and Inc must be 0 and Count must be
        /// non-negative.
        /// </summary>
        private static bool IsWindGenerationObservation(FactoryBufferSnapshot buffer)
        {
            return buffer is not null &&
                   buffer.Role == "power-generation-current-tick" &&
                   buffer.ItemId == 0 &&
                   buffer.Count >= 0 &&
                   buffer.Inc == 0 &&
                   ((buffer.CountUnit == "joules_per_tick" && buffer.UnitsPerItem == 0) ||
                    (buffer.CountUnit == "items" && buffer.UnitsPerItem == 1));
        }

        public static WindPowerProjection Project(WindPowerState before, int removedNodeId)
        {
            Validate(before);
            // Validate has already made node ids unique, so SingleOrDefault finds at most one
            // match.
            var target = before.Nodes.SingleOrDefault(node => node.NodeId == removedNodeId)
                      ?? throw new ArgumentException("The wind power node is absent from the complete topology.");
            if (target.GeneratorId <= 0 || target.AccumulatorId != 0 || target.ExchangerId != 0)
                throw new ArgumentException("The wind target requires exactly one generator.");
            var affectedNodeIds = new HashSet<int>(target.ConnectedNodeIds);
            var affected = before.Nodes.Where(node => affectedNodeIds.Contains(node.NodeId)).ToList();
            // Only the target's direct neighbours are checked, and their counts still include the
            // link to the target.
            if (affected.Any(node => node.ConnectedNodeIds.Count > MaximumNativeLineNeighbors))
                throw new ArgumentException("Native power-line rearrangement exceeds its neighbor scratch capacity.");
            // WithoutConnection builds new lists, so the before state is left unchanged.
            var remaining = before.Nodes.Where(node => node.NodeId != removedNodeId)
                                  .Select(node => node.WithoutConnection(removedNodeId))
                                  .ToList();
            // Preserved consumers are on the target but on none of its neighbours. For example,
            // with target consumers {5,6} and a neighbour listing {5}, consumer 6 is preserved,
            // and any remaining non-neighbour node that lists 6 causes a throw.
            var inheritedConsumers = new HashSet<int>(affected.SelectMany(node => node.ConsumerIds));
            var preservedConsumers = new HashSet<int>(target.ConsumerIds.Except(inheritedConsumers));
            if (remaining.SelectMany(node => node.ConsumerIds).Any(preservedConsumers.Contains))
                throw new ArgumentException("Native wind unlink would leave consumer coverage outside its neighboring power nodes.");
            var components = Components(remaining);
            // Counts how many pieces the target's old network splits into. For example, a target
            // that bridges two chains leaves two components that contain old-network nodes.
            var oldNetworkNodeIds = new HashSet<int>(remaining.Where(node => node.NetworkId == target.NetworkId)
                                                          .Select(node => node.NodeId));
            if (components.Count(group => group.NodeIds.Any(oldNetworkNodeIds.Contains)) > MaximumNativeSplitComponents ||
                components.Count > MaximumNetworks)
                throw new ArgumentException("The projected wind removal exceeds native network split limits.");
            // A consumer listed under two projected components throws. Within one component,
            // Components has already removed repeats.
            var inherited = components.SelectMany(group => group.ConsumerIds).ToList();
            if (inherited.Distinct().Count() != inherited.Count)
                throw new ArgumentException("Consumer membership spans multiple projected power components.");
            // With target consumers {5,6} and only a neighbour still listing 5, the disconnected
            // list is [6].
            var disconnectedConsumerIds = target.ConsumerIds.Except(inherited).OrderBy(id => id).ToList();
            // Validate keeps node consumers out of the unpowered list, so this concatenation adds
            // no duplicates.
            return new WindPowerProjection
            {
                Target = target,
                Nodes = remaining,
                Components = components,
                UnpoweredConsumerIds = before.UnpoweredConsumerIds.Concat(disconnectedConsumerIds).OrderBy(id => id).ToList(),
                DisconnectedConsumerIds = disconnectedConsumerIds
            };
        }

        /// <summary>
        /// Throws ArgumentException at the first broken rule and returns normally otherwise. The
        /// connection total is summed as long to avoid int overflow.
        /// </summary>
        public static void Validate(WindPowerState state)
        {
            if (state.Nodes.Count > MaximumNodes ||
                state.UnpoweredConsumerIds.Count > MaximumNodes ||
                state.Nodes.Select(node => node.NetworkId).Distinct().Count() > MaximumNetworks ||
                state.Nodes.Sum(node => (long)node.ConnectedNodeIds.Count) > MaximumConnections)
                throw new ArgumentException("The complete power topology exceeds its bounded observation limits.");
            // Node, entity and network ids must be positive. Node ids and entity ids must each be
            // unique across nodes, and unpowered ids must be positive and unique.
            if (state.Nodes.Any(node => node.NodeId <= 0 || node.EntityId <= 0 || node.NetworkId <= 0) ||
                state.Nodes.Select(node => node.NodeId).Distinct().Count() != state.Nodes.Count ||
                state.Nodes.Select(node => node.EntityId).Distinct().Count() != state.Nodes.Count ||
                state.UnpoweredConsumerIds.Any(id => id <= 0) ||
                state.UnpoweredConsumerIds.Distinct().Count() != state.UnpoweredConsumerIds.Count)
                throw new ArgumentException("Power node or unpowered-consumer identity is incomplete.");
            var nodes = state.Nodes.ToDictionary(node => node.NodeId);
            foreach (var node in state.Nodes)
            {
                // A node may not repeat a peer or a consumer, and may not list a consumer that is
                // also marked unpowered.
                if (node.ConnectedNodeIds.Distinct().Count() != node.ConnectedNodeIds.Count ||
                    node.ConsumerIds.Any(id => id <= 0) ||
                    node.ConsumerIds.Distinct().Count() != node.ConsumerIds.Count ||
                    node.ConsumerIds.Intersect(state.UnpoweredConsumerIds).Any())
                    throw new ArgumentException("Power node membership contains invalid or repeated references.");
                foreach (var peerId in node.ConnectedNodeIds)
                {
                    // Each link must point to a different existing node in the same network, and
                    // that node must list this node back.
                    if (peerId == node.NodeId || !nodes.TryGetValue(peerId, out WindPowerNode? peer) ||
                        peer.NetworkId != node.NetworkId || !peer.ConnectedNodeIds.Contains(node.NodeId))
                        throw new ArgumentException("A power connection is dangling, cross-network or nonreciprocal.");
                }
            }
            // Links never cross networks, so every component lies inside one network. Equal counts
            // therefore mean each network forms exactly one connected component.
            var components = Components(state.Nodes);
            if (components.Count != state.Nodes.Select(node => node.NetworkId).Distinct().Count())
                throw new ArgumentException("A native power network contains disconnected node components.");
            // Consumers shared by nodes of one network are merged by Components. Only a consumer
            // that appears in two networks fails here.
            var inheritedAcrossNetworks = components.SelectMany(group => group.ConsumerIds).ToList();
            if (inheritedAcrossNetworks.Distinct().Count() != inheritedAcrossNetworks.Count)
                throw new ArgumentException("A consumer belongs to multiple native power networks.");
        }

        /// <summary>
        /// An invalid actual state throws rather than returning false. Node fingerprints exclude
        /// network ids so that renumbered networks still match. Project already sorts the expected
        /// unpowered list, and here only the actual list is sorted.
        /// </summary>
        public static bool Matches(WindPowerProjection expected, WindPowerState actual)
        {
            Validate(actual);
            return NodeFingerprint(expected.Nodes, false) == NodeFingerprint(actual.Nodes, false) &&
                   ComponentFingerprint(expected.Components) == ComponentFingerprint(Components(actual.Nodes)) &&
                   expected.UnpoweredConsumerIds.SequenceEqual(actual.UnpoweredConsumerIds.OrderBy(id => id));
        }

        /// <summary>
        /// The tag strings are part of the hash input, so changing a tag changes every fingerprint.
        /// </summary>
        public static string Fingerprint(WindPowerState state) =>
            CanonicalStateHash.Combine("wind-power-state-v1", NodeFingerprint(state.Nodes, true),
                string.Join(",", state.UnpoweredConsumerIds.OrderBy(id => id)));

        /// <summary>
        /// A breadth-first search where the "visited" set starts with every id and an id is removed
        /// when first reached. Starting in ascending NodeId order yields components ordered by
        /// their smallest node id. For example, links 1–2 and an isolated node 3 yield [1,2] then
        /// [3]. Peer ids that are not in the input are never enqueued, and duplicate node ids make
        /// ToDictionary throw.
        /// </summary>
        public static List<WindPowerComponent> Components(IReadOnlyList<WindPowerNode> nodes)
        {
            var byId = nodes.ToDictionary(node => node.NodeId);
            var visited = new HashSet<int>(byId.Keys);
            var groups = new List<WindPowerComponent>();
            foreach (var start in nodes.OrderBy(node => node.NodeId))
            {
                if (!visited.Remove(start.NodeId)) continue;
                var pending = new Queue<int>();
                var group = new List<WindPowerNode>();
                pending.Enqueue(start.NodeId);
                while (pending.Count > 0)
                {
                    var current = byId[pending.Dequeue()];
                    group.Add(current);
                    foreach (var peerId in current.ConnectedNodeIds)
                        if (visited.Remove(peerId)) pending.Enqueue(peerId);
                }
                groups.Add(new WindPowerComponent
                {
                    NodeIds = group.Select(node => node.NodeId).OrderBy(id => id).ToList(),
                    ConsumerIds = group.SelectMany(node => node.ConsumerIds).Distinct().OrderBy(id => id).ToList(),
                    GeneratorIds = group.Where(node => node.GeneratorId > 0).Select(node => node.GeneratorId).OrderBy(id => id).ToList(),
                    AccumulatorIds = group.Where(node => node.AccumulatorId > 0).Select(node => node.AccumulatorId).OrderBy(id => id).ToList(),
                    ExchangerIds = group.Where(node => node.ExchangerId > 0).Select(node => node.ExchangerId).OrderBy(id => id).ToList()
                });
            }
            return groups;
        }

        /// <summary>
        /// Sorting the nodes, peers and consumers makes the hash independent of input order. When
        /// network ids are excluded, 0 is hashed in their place.
        /// </summary>
        private static string NodeFingerprint(IEnumerable<WindPowerNode> nodes, bool includeNetworkIds)
        {
            var parts = new List<object>();
            foreach (var node in nodes.OrderBy(node => node.NodeId))
                parts.Add(CanonicalStateHash.Combine("wind-power-node-v1", node.NodeId, node.EntityId,
                    includeNetworkIds ? node.NetworkId : 0, node.GeneratorId, node.AccumulatorId, node.ExchangerId,
                    string.Join(",", node.ConnectedNodeIds.OrderBy(id => id)),
                    string.Join(",", node.ConsumerIds.OrderBy(id => id))));
            return CanonicalStateHash.Combine("wind-power-nodes-v1", parts.ToArray());
        }

        private static string ComponentFingerprint(IEnumerable<WindPowerComponent> groups)
        {
            var parts = new List<object>();
            // NodeIds is sorted and Components never builds an empty group, so index 0 is each
            // group's smallest node id.
            foreach (var group in groups.OrderBy(group => group.NodeIds[0]))
                parts.Add(CanonicalStateHash.Combine("wind-power-component-v1",
                    string.Join(",", group.NodeIds), string.Join(",", group.ConsumerIds),
                    string.Join(",", group.GeneratorIds), string.Join(",", group.AccumulatorIds),
                    string.Join(",", group.ExchangerIds)));
            return CanonicalStateHash.Combine("wind-power-components-v1", parts.ToArray());
        }
    }

    /// <summary>
    /// A complete topology. Unpowered consumers are listed separately and Validate forbids them
    /// from appearing on any node.
    /// </summary>
    public sealed class WindPowerState
    {
        public List<WindPowerNode> Nodes { get; set; } = new();
        public List<int> UnpoweredConsumerIds { get; set; } = new();
    }

    public sealed class WindPowerNode
    {
        public int NodeId { get; set; }
        public int EntityId { get; set; }
        public int NetworkId { get; set; }
        public List<int> ConnectedNodeIds { get; set; } = new();
        public int GeneratorId { get; set; }
        public int AccumulatorId { get; set; }
        public int ExchangerId { get; set; }
        public List<int> ConsumerIds { get; set; } = new();

        /// <summary>
        /// The consumer list is copied too, so the projection shares no list instances with the
        /// state it came from.
        /// </summary>
        internal WindPowerNode WithoutConnection(int removedNodeId) => new()
        {
            NodeId = NodeId,
            EntityId = EntityId,
            NetworkId = NetworkId,
            ConnectedNodeIds = ConnectedNodeIds.Where(id => id != removedNodeId).ToList(),
            GeneratorId = GeneratorId,
            AccumulatorId = AccumulatorId,
            ExchangerId = ExchangerId,
            ConsumerIds = ConsumerIds.ToList()
        };
    }

    /// <summary>
    /// Target is the removed node, Nodes and Components describe the topology after removal, and
    /// DisconnectedConsumerIds lists the consumers that lost coverage because of it.
    /// </summary>
    public sealed class WindPowerProjection
    {
        public WindPowerNode Target { get; set; } = new();
        public List<WindPowerNode> Nodes { get; set; } = new();
        public List<WindPowerComponent> Components { get; set; } = new();
        public List<int> UnpoweredConsumerIds { get; set; } = new();
        public List<int> DisconnectedConsumerIds { get; set; } = new();
    }

    public sealed class WindPowerComponent
    {
        public List<int> NodeIds { get; set; } = new();
        public List<int> ConsumerIds { get; set; } = new();
        public List<int> GeneratorIds { get; set; } = new();
        public List<int> AccumulatorIds { get; set; } = new();
        public List<int> ExchangerIds { get; set; } = new();
    }
}
