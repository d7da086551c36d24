/*
 * Reasons an appearance update can be refused; None is 0, and SameRevisionConflict is another name
 * for ConflictingRevision.
 */
using System.Numerics;

namespace RenraDex.Core.Modern;

public enum ModernAppearanceRejectionReason
{
    None,
    NoSession,
    InvalidSnapshot,
    HistoryLimit,
    UnknownActor,
    ActorNotVisible,
    EpochMismatch,
    CatalogMismatch,
    StaleIncarnation,
    StaleRevision,
    ConflictingRevision,
    AbaRevision,
    SameRevisionConflict = ConflictingRevision
}
