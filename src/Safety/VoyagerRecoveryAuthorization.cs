/*
 * Holds an immutable record of a confirmed resume: its identifiers, a digest, the confirmation
 * time and the VoyagerRecoveryWindowProposal it covers. It also carries two optional links to
 * earlier state. Everything is set once in the constructor and read through getters.
 */
using System;

namespace Norretro.Bridge.Core.Safety;

public sealed class VoyagerRecoveryAuthorization {
  public VoyagerRecoveryAuthorization(string resumeActionId,
      string evidenceFingerprint, string confirmationDigest,
      DateTimeOffset confirmedAtUtc,
      VoyagerRecoveryWindowProposal proposal,
      string priorConsumedResumeTokenHash = null,
      DateTimeOffset? inheritedWindowConfirmedAtUtc = null) {
    ResumeActionId = resumeActionId;
    EvidenceFingerprint = evidenceFingerprint;
    ConfirmationDigest = confirmationDigest;
    ConfirmedAtUtc = confirmedAtUtc; Proposal = proposal;
    PriorConsumedResumeTokenHash = priorConsumedResumeTokenHash;
    InheritedWindowConfirmedAtUtc = inheritedWindowConfirmedAtUtc;
  }
  public string ResumeActionId { get; }
  public string EvidenceFingerprint { get; }
  public string ConfirmationDigest { get; }
  public DateTimeOffset ConfirmedAtUtc { get; }
  public VoyagerRecoveryWindowProposal Proposal { get; }
  public string PriorConsumedResumeTokenHash { get; }
  public DateTimeOffset? InheritedWindowConfirmedAtUtc { get; }
  /// <summary>
  /// An inherited confirmation time wins over this one, so a window chained from an earlier
  /// confirmation keeps that earlier start instead of restarting at ConfirmedAtUtc.
  /// </summary>
  public DateTimeOffset WindowOriginUtc() =>
    InheritedWindowConfirmedAtUtc ?? ConfirmedAtUtc;
  /// <summary>
  /// Both ShouldSerialize checks return false exactly when the optional value is left at the
  /// constructor default of null.
  /// </summary>
  public bool ShouldSerializePriorConsumedResumeTokenHash() =>
    PriorConsumedResumeTokenHash != null;
  public bool ShouldSerializeInheritedWindowConfirmedAtUtc() =>
    InheritedWindowConfirmedAtUtc.HasValue;
}
