/*
 * Pure predicates gate a belt path reversal: a state check before a native stage test, matching a
 * belt's neighbour links, choosing a piler direction, and validating a prepared configure-building
 * response that echoes a reverse-belt-path request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Norretro.Contracts.Actions;

namespace Norretro.Bridge.Core.Factory
{
    public static class BeltPathNativeStagePolicy
    {
        public const int FullPathStage = 1;

        public static bool CanCheck(bool detached, bool activeInHierarchy, bool componentEnabled, int stage)
            => detached && !activeInHierarchy && !componentEnabled && stage == FullPathStage;
    }

    public static class BeltPathReversalPolicy
    {
        /// <summary>
        /// Nonzero inputs must be exactly [previous], or none when previous is 0; for example, with
        /// previous 5, inputs {0,5} match but {5,7} do not.
        /// </summary>
        public static bool MatchesLinearMember(int mainInput, int output, IEnumerable<int> inputs, int previous, int next)
            => mainInput == previous && output == next && inputs.Where(id => id != 0).SequenceEqual(previous == 0 ? Array.Empty<int>() : new[] { previous });

        public static int PilerMode(int firstBelt, int secondBelt, bool firstOutput, bool secondOutput)
        {
            // Both belts need positive ids and exactly one output flag; the result is 1 when the
            // first is the output and 2 when the second is.
            if (firstBelt <= 0 || secondBelt <= 0 || firstOutput == secondOutput)
                return 0;
            return firstOutput ? 1 : 2;
        }

        public static bool ConfirmsEcho(PrepareConfigureBuildingRequest request, PreparedNormalAction? response)
        {
            var plan = response?.BeltPathReversal;
            // The echo needs a path of 1 to 4096 cells, and the request entity must be the
            // selected target and one of the belt ids.
            if (response is null || !response.Prepared || response.ActionKind != "configure-building" ||
                string.IsNullOrEmpty(response.PlanToken) || request.Mode != "reverse-belt-path" ||
                plan is null || plan.EvidenceVersion != 1 || plan.PathId <= 0 ||
                plan.PathLengthCells is < 1 or > 4096 || plan.PilerObjectId <= 0 ||
                !plan.EmptyIndependentPath || plan.NativeOperation != "UIBeltWindow.OnReverseButtonClick" ||
                plan.SelectedObjectId != request.EntityId || response.TargetObjectId != request.EntityId ||
                !ValidIds(plan.BeltObjectIds) || !plan.BeltObjectIds.Contains(request.EntityId) ||
                !ValidIds(plan.PilerLayerObjectIds) || !plan.PilerLayerObjectIds.Contains(plan.PilerObjectId) ||
                plan.SorterObjectIds is not { Count: <= 64 })
                return false;
            if (!plan.SorterObjectIds.All(id => id > 0) ||
                plan.SorterObjectIds.Distinct().Count() != plan.SorterObjectIds.Count)
                return false;
            // Belts may not share ids with piler-layer or sorter lists; for example, belts {3,4}
            // with sorters {4} fail.
            return !plan.BeltObjectIds.Intersect(plan.PilerLayerObjectIds.Concat(plan.SorterObjectIds)).Any();
        }

        private static bool ValidIds(List<int> ids)
            => ids is { Count: > 0 and <= 64 } && ids.All(id => id > 0) && ids.Distinct().Count() == ids.Count;
    }
}
