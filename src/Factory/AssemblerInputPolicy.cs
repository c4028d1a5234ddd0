/*
 * Pure checks that gate and then verify a transfer of items from a package into one assembler
 * input buffer. CanInsert screens the request before anything runs, and HasMatchingEcho confirms
 * that a prepared action describes exactly the same entity, item and count. BuffersConserved
 * compares before and after buffer lists. HasConservedResult checks a finished action's readback
 * for the same exchange. Shared constants tie the prepared plan and the readback to one evidence
 * format and one native operation name.
 */
using System.Collections.Generic;
using Norretro.Contracts.Actions;

namespace Norretro.Bridge.Core.Factory
{
    public static class AssemblerInputPolicy
    {
        /// <summary>
        /// Both the prepared plan and the readback must carry this exact value, or HasMatchingEcho
        /// and HasConservedResult reject them.
        /// </summary>
        public const int EvidenceVersion = 1;
        public const string NativeOperation = "PlanetFactory.InsertInto";

        /// <summary>
        /// Checks run left to right with short-circuiting, so the count upper bound is checked
        /// before count * 10 is computed, and that product can't overflow.
        /// </summary>
        public static bool CanInsert(
            int itemId,
            int count,
            int packageCount,
            int inputCount,
            int inputInc,
            bool exactAssembler,
            bool requiredByRecipe,
            bool withinReach,
            bool emptyHand,
            bool packageIncValid)
        {
            return itemId > 0
                && count >= 1
                && count <= 100
                && packageCount >= count
                && inputCount >= 0
                && inputCount <= int.MaxValue - count
                && inputInc >= 0
                && inputInc <= (int.MaxValue - (count * 10))
                && exactAssembler
                && requiredByRecipe
                && withinReach
                && emptyHand
                && packageIncValid;
        }

        public static bool BuffersConserved(
            IReadOnlyList<int> beforeServed,
            IReadOnlyList<int> afterServed,
            IReadOnlyList<int> beforeInc,
            IReadOnlyList<int> afterInc,
            IReadOnlyList<int> beforeProduced,
            IReadOnlyList<int> afterProduced,
            int inputIndex,
            int count,
            int inc)
        {
            // Any null list, mismatched before/after lengths, out-of-range index, zero count or
            // negative inc makes the check fail rather than throw.
            if (beforeServed == null || afterServed == null || beforeInc == null
                || afterInc == null || beforeProduced == null || afterProduced == null
                || beforeServed.Count != afterServed.Count
                || beforeInc.Count != afterInc.Count
                || beforeProduced.Count != afterProduced.Count
                || inputIndex < 0 || inputIndex >= beforeServed.Count
                || inputIndex >= beforeInc.Count || count < 1 || inc < 0)
            {
                return false;
            }

            for (var index = 0; index < beforeServed.Count; index += 1)
            {
                // Only the slot at inputIndex may grow, and only by count. For example, before
                // [3,5], index 1 and count 2 require after [3,7]. The long cast stops the sum from
                // overflowing.
                var expected = (long)beforeServed[index] + (index == inputIndex ? count : 0);
                if (afterServed[index] != expected) return false;
            }

            for (var index = 0; index < beforeInc.Count; index += 1)
            {
                var expected = (long)beforeInc[index] + (index == inputIndex ? inc : 0);
                if (afterInc[index] != expected) return false;
            }

            // Produced values must be unchanged in every slot.
            for (var index = 0; index < beforeProduced.Count; index += 1)
            {
                if (afterProduced[index] != beforeProduced[index]) return false;
            }

            return true;
        }

        public static bool HasMatchingEcho(
            int entityId,
            int itemId,
            int count,
            PreparedNormalAction prepared)
        {
            // plan may be null here, but the null checks below come first in the chain, so it is
            // never dereferenced while null.
            var plan = prepared?.AssemblerInput;
            return prepared != null
                && prepared.Prepared
                && prepared.CommitAllowedNow
                && prepared.ActionKind == "transfer"
                && plan != null
                && entityId > 0
                && itemId > 0
                && count >= 1
                && count <= 100
                && prepared.DestinationObjectId == entityId
                && plan.EvidenceVersion == EvidenceVersion
                && plan.EntityId == entityId
                && plan.BuildingItemId > 0
                && plan.RecipeId > 0
                && plan.ItemId == itemId
                && plan.Count == count
                && plan.BeforeInputCount >= 0
                && plan.NativeOperation == NativeOperation
                && System.Linq.Enumerable.Count(
                       prepared.ItemBudget,
                       row => row.ItemId == itemId
                          && row.Count == count
                          && row.Direction == "player-to-assembler-input") == 1;
        }

        public static bool HasConservedResult(
            int entityId,
            int itemId,
            int count,
            ActionResultSnapshot result)
        {
            var observed = result?.AssemblerInputReadback;
            // Accepts only a terminal, successful transfer whose readback flags all report
            // verified preservation and conservation.
            return result != null && result.Terminal && result.Succeeded
                && result.ActionKind == "transfer"
                && observed != null
                && observed.EvidenceVersion == EvidenceVersion
                && observed.ExactNativeBindingVerified
                && observed.OtherBuffersPreserved
                && observed.OtherPackageStockPreserved
                && observed.ConservationVerified
                && entityId > 0
                && itemId > 0
                && count >= 1
                && count <= 100
                && observed.EntityId == entityId
                && observed.ItemId == itemId
                && observed.RequestedCount == count
                && observed.RecipeId > 0
                && observed.CapturedAtGameTick == result.CompletedAtGameTick
                && observed.InputCountBefore >= 0
                && observed.PackageCountAfter >= 0
                && observed.InputIncBefore >= 0
                && observed.PackageIncAfter >= 0
                && ((long)observed.InputCountAfter - observed.InputCountBefore)
                    == count
                && ((long)observed.PackageCountBefore
                    - observed.PackageCountAfter) == count
                && ((long)observed.InputIncAfter - observed.InputIncBefore)
                    == ((long)observed.PackageIncBefore - observed.PackageIncAfter)
                && observed.InputIncAfter >= observed.InputIncBefore
                && observed.PackageIncBefore >= observed.PackageIncAfter;
        }
    }
}
