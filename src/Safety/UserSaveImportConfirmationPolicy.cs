/*
 * Counts an import commit as declared only when the user confirmed in conversation and
 * acknowledged both that the original save stays unchanged and that the journal starts at import.
 */
using System; using System.Collections.Generic;
using System.Globalization; using System.IO; using System.Linq;
using System.Security.Cryptography; using Norretro.Contracts.Players;
namespace Norretro.Bridge.Core.Safety {
    public static class UserSaveImportConfirmationPolicy {
        public static bool IsCommitDeclared(
            bool userConfirmedInConversation,
            bool acknowledgeOriginalSaveRemainsUnchanged,
            bool acknowledgeJournalStartsAtImport)
            => userConfirmedInConversation
                & acknowledgeOriginalSaveRemainsUnchanged
                & acknowledgeJournalStartsAtImport; } }
