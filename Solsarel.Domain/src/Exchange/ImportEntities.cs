/*
 * Enums for import resolution. They set strict or relaxed matching, how part numbers affect
 * identity, upsert or delete, and the status each resolved entity receives, such as a Guid or
 * natural-key mismatch.
 */
namespace Solsarel.Domain.Exchange
{
    public enum ImportMatchMode
    {
        Strict,
        RelaxedSuggestions
    }

    public enum PartNumberIdentityPolicy
    {
        Advisory,
        Strict
    }

    public enum ImportOperation
    {
        Upsert,
        Delete
    }

    public enum ImportResolutionStatus
    {
        ExactMatch,
        NaturalKeyMatchGuidMismatch,
        GuidMatchNaturalKeyMismatch,
        EquivalentMatch,
        Ambiguous,
        MissingDependency,
        CreateNew,
        DeleteRequested
    }

}
