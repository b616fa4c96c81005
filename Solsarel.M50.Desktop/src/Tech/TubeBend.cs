/*
 * Holds one bend of a tube program: its step number, bend angle, length, indexer position and
 * angle, an optional note, and optional per-bend overrides for the die set, spring-back angle and
 * load angle. GetDeepCopy gives an independent instance whose fingerprint is duplicated through
 * Copy. ValueEquals compares two bends field by field, using FuzzyEquals tolerance on every
 * floating-point value.
 */
using Solsarel.Core.Extensions;
using System;

namespace Solsarel.M50.Desktop.Tech
{
    public class TubeBend
    {
        public int BendNumber { get; set; }

        public int OverrideDieSetId { get; set; }

        public Guid OverrideDieSetGuid { get; set; } = Guid.Empty;

        public DieSetFingerprint? OverrideDieSetFingerprint { get; set; } = null;

        public double BendAngleDegrees { get; set; }

        public double Length { get; set; }

        public double IndexerPosition { get; set; }

        public double IndexerAngleDegrees { get; set; }

        public string? Note { get; set; }

        public double? OverrideSpringBackAngleDegrees { get; set; }

        public double? OverrideLoadAngleDegrees { get; set; }

        /// <summary>
        /// The Note string reference is shared with the copy, which is harmless because strings are
        /// immutable; the fingerprint is copied only when it is non-null.
        /// </summary>
        public TubeBend GetDeepCopy()
        {
            return new()
            {
                BendNumber = BendNumber,
                OverrideDieSetId = OverrideDieSetId,
                OverrideDieSetGuid = OverrideDieSetGuid,
                OverrideDieSetFingerprint = OverrideDieSetFingerprint?.Copy(),
                Length = Length,
                BendAngleDegrees = BendAngleDegrees,
                IndexerPosition = IndexerPosition,
                IndexerAngleDegrees = IndexerAngleDegrees,
                Note = Note,
                OverrideSpringBackAngleDegrees = OverrideSpringBackAngleDegrees,
                OverrideLoadAngleDegrees = OverrideLoadAngleDegrees
            };
        }

        /// <summary>
        /// Bends that differ only in OverrideDieSetFingerprint compare equal, because the
        /// fingerprint takes no part in the checks; other is dereferenced, so it must not be null.
        /// </summary>
        public bool ValueEquals(TubeBend other)
        {
            // Object equality
            if (BendNumber != other.BendNumber
                || OverrideDieSetId != other.OverrideDieSetId
                || OverrideDieSetGuid != other.OverrideDieSetGuid
                || !Length.FuzzyEquals(other.Length)
                || !BendAngleDegrees.FuzzyEquals(other.BendAngleDegrees)
                || !IndexerPosition.FuzzyEquals(other.IndexerPosition)
                || !IndexerAngleDegrees.FuzzyEquals(other.IndexerAngleDegrees)
                || !(Note == null && other.Note == null || Note != null && other.Note != null && Note.Equals(other.Note))
                || OverrideSpringBackAngleDegrees.HasValue != other.OverrideSpringBackAngleDegrees.HasValue
                || OverrideLoadAngleDegrees.HasValue != other.OverrideLoadAngleDegrees.HasValue)
            {
                return false;
            }

            // Presence of each override was already matched above, so only the both-present case
            // needs a value check; two absent overrides count as equal.
            if (OverrideSpringBackAngleDegrees.HasValue && other.OverrideSpringBackAngleDegrees.HasValue)
            {
                if (!OverrideSpringBackAngleDegrees.Value.FuzzyEquals(other.OverrideSpringBackAngleDegrees.Value))
                {
                    return false;
                }
            }

            if (OverrideLoadAngleDegrees.HasValue && other.OverrideLoadAngleDegrees.HasValue)
            {
                if (!OverrideLoadAngleDegrees.Value.FuzzyEquals(other.OverrideLoadAngleDegrees.Value))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
