using System;
using Solsarel.Core.Extensions;

namespace Solsarel.M50.Desktop.Tech;

/// <summary>
/// One bend step of a tube program; the nullable override angles mean "no override" when null.
/// </summary>
public class TubeBend
{
    public int BendNumber { get; set; }
    public int OverrideDieSetId { get; set; }
    public Guid OverrideDieSetGuid { get; set; }
    public DieSetFingerprint? OverrideDieSetFingerprint { get; set; }
    public double Length { get; set; }
    public double BendAngleDegrees { get; set; }
    public double IndexerPosition { get; set; }
    public double IndexerAngleDegrees { get; set; }
    public string? Note { get; set; }
    public double? OverrideSpringBackAngleDegrees { get; set; }
    public double? OverrideLoadAngleDegrees { get; set; }

    public TubeBend GetDeepCopy()
    {
        return new TubeBend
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
    /// Doubles use FuzzyEquals rather than ==, so tiny rounding differences do not count as a
    /// change. The override die-set fingerprint is not compared.
    /// </summary>
    public bool ValueEquals(TubeBend other)
    {
        // Note compares null against null as equal, null against text as different, and text
        // exactly; overrides must agree on having a value before their values are compared.
        if (BendNumber != other.BendNumber ||
            OverrideDieSetId != other.OverrideDieSetId ||
            OverrideDieSetGuid != other.OverrideDieSetGuid ||
            !Length.FuzzyEquals(other.Length) ||
            !BendAngleDegrees.FuzzyEquals(other.BendAngleDegrees) ||
            !IndexerPosition.FuzzyEquals(other.IndexerPosition) ||
            !IndexerAngleDegrees.FuzzyEquals(other.IndexerAngleDegrees) ||
            (Note != null && other.Note == null) || (Note == null && other.Note != null) || (Note != null && other.Note != null && !Note.Equals(other.Note, StringComparison.Ordinal)) ||
            OverrideSpringBackAngleDegrees.HasValue != other.OverrideSpringBackAngleDegrees.HasValue ||
            OverrideLoadAngleDegrees.HasValue != other.OverrideLoadAngleDegrees.HasValue)
        {
            return false;
        }
        // Reached only when both sides share HasValue, so checking one pair for null is enough to
        // compare values.
        if (OverrideSpringBackAngleDegrees != null &&
            other.OverrideSpringBackAngleDegrees != null &&
            !OverrideSpringBackAngleDegrees.Value.FuzzyEquals(other.OverrideSpringBackAngleDegrees.Value))
        {
            return false;
        }

        if (OverrideLoadAngleDegrees != null &&
            other.OverrideLoadAngleDegrees != null &&
            !OverrideLoadAngleDegrees.Value.FuzzyEquals(other.OverrideLoadAngleDegrees.Value))
        {
            return false;
        }

        return true;
    }
}
