/*
 * Enums that classify each import row and the outcome of the planning step and the apply step.
 */
using Solsarel.Domain.MaterialProfiles;

namespace Solsarel.Domain.Exchange.Csv
{
    public enum ImportRowKind
    {
        Create,
        Update,
        Delete,
        SkippedWarning
    }

    public enum ImportPlanStatus
    {
        Success,
        GateFailure
    }

    public enum ImportApplyStatus
    {
        Success,
        Aborted
    }
}
