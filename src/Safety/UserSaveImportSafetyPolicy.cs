/*
 * Gates user save imports. Writing needs both flags, a prepared candidate must still match the
 * live session, and a saved copy counts as verified only when its header tick matches.
 */
using System; using System.Collections.Generic;
using System.Globalization; using System.IO; using System.Linq;
using System.Security.Cryptography; using Norretro.Contracts.Players;
namespace Norretro.Bridge.Core.Safety { public static class UserSaveImportSafetyPolicy { public static bool IsEnabled(
            bool allowWrites, bool allowUserSaveImport)
            => allowWrites & allowUserSaveImport;

        /// <summary>
        /// The game data must be the same object instance, not merely an equal one. A blank
        /// expected session id or null expected data never matches.
        /// </summary>
        public static bool MatchesPreparedCandidate(
            string expectedSessionId, string currentSessionId,
            long expectedRevision, long currentRevision,
            object expectedGameData, object currentGameData)
            => !string.IsNullOrWhiteSpace(expectedSessionId)
                && string.Equals(expectedSessionId, currentSessionId,
                    StringComparison.Ordinal)
                && expectedRevision == currentRevision
                && expectedGameData != null
                && ReferenceEquals(expectedGameData, currentGameData);

        /// <summary>
        /// A null header tick or a negative expected tick never verifies.
        /// </summary>
        public static bool HasVerifiedCopyHeader(
            bool saveReturnedTrue, long expectedGameTick,
            long? headerGameTick)
            => saveReturnedTrue && expectedGameTick >= 0
                && headerGameTick == expectedGameTick;
} }
