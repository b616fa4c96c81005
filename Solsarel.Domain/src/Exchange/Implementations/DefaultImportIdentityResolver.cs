/*
 * Resolves each incoming entity against local entities of the same kind. Each kind's locals are
 * loaded from the catalog and keyed once, on first need, then cached for the rest of the request.
 * Resolve gives each source one decision, and a natural-key match with a differing Guid also
 * yields a Guid remap. When the policy allows deletes, a non-ambiguous source marked as a delete
 * has its status replaced by DeleteRequested but keeps any target. The report carries all
 * decisions, the remaps and per-status counts.
 */
namespace Solsarel.Domain.Exchange.Implementations;

/// <summary>
/// Matches each incoming row, in file order, to a held entity: by Guid first, then by canonical
/// natural key, then by physical equivalence. Delete rows keep the matched entity as their target.
/// </summary>
public class DefaultImportIdentityResolver(
    IImportEntityCatalog catalog,
    INaturalKeyCanonicalizer canonicalizer,
    IPhysicalEquivalenceComparer equivalenceComparer) : IImportIdentityResolver
{
    public async Task<ImportResolutionReport> ResolveAsync(ImportResolutionRequest request, CancellationToken cancellationToken = default)
    {
        var policy = request.Policy;
        // Caches locals per kind, each paired with its canonical natural key, so a key is built
        // once rather than for every source compared.
        var localsByKind = new Dictionary<EntityKind, List<(ImportEntitySnapshot Entity, string Key)>>();
        var decisions = new List<ImportEntityResolutionDecision>();
        var remaps = new List<ImportGuidRemap>();

        foreach (var source in request.IncomingEntities)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!localsByKind.TryGetValue(source.Kind, out var locals))
            {
                // Locals are keyed with the same policy as the source key, so both sides are
                // canonicalised identically; each kind not yet seen costs one catalog call.
                locals = (await catalog.GetEntitiesAsync(source.Kind, cancellationToken))
                         .Select(e => (e, canonicalizer.BuildNaturalKey(e, policy).Key))
                         .ToList();
                localsByKind[source.Kind] = locals;
            }

            var key = canonicalizer.BuildNaturalKey(source, policy).Key;
            var decision = Resolve(source, key, locals, policy);

            // Only sources that carry a Guid reach this status; a Guid-less source matched by key
            // resolves to ExactMatch instead. The remap also needs the matched local to have a
            // Guid.
            if (decision.Status == ImportResolutionStatus.NaturalKeyMatchGuidMismatch && source.Guid is { } sourceGuid && decision.TargetGuid is { } targetGuid)
                remaps.Add(new ImportGuidRemap { Kind = source.Kind, SourceGuid = sourceGuid, TargetGuid = targetGuid, Reason = "Natural key match" });

            // Ambiguous rows stay as they are, since there is no single target to delete.
            // Otherwise any matched TargetId is kept and only the status and reason change: a
            // CreateNew delete row becomes DeleteRequested with no target.
            if (policy.AllowDeleteOperations && IsDelete(source) && decision.Status != ImportResolutionStatus.Ambiguous)
            {
                decision.Status = ImportResolutionStatus.DeleteRequested;
                decision.Reason = decision.TargetId is null ? "Delete requested; no local match" : "Delete requested";
            }

            decisions.Add(decision);
        }

        // Counts are taken after delete rewriting, so a row counted as DeleteRequested is not also
        // counted under its matched status.
        return new ImportResolutionReport
        {
            EntityDecisions = decisions,
            GuidRemaps = remaps,
            Summary = new ImportResolutionSummary
            {
                ExactMatchCount = decisions.Count(d => d.Status == ImportResolutionStatus.ExactMatch),
                NaturalKeyMatchGuidMismatchCount = decisions.Count(d => d.Status == ImportResolutionStatus.NaturalKeyMatchGuidMismatch),
                GuidMatchNaturalKeyMismatchCount = decisions.Count(d => d.Status == ImportResolutionStatus.GuidMatchNaturalKeyMismatch),
                EquivalentMatchCount = decisions.Count(d => d.Status == ImportResolutionStatus.EquivalentMatch),
                AmbiguousCount = decisions.Count(d => d.Status == ImportResolutionStatus.Ambiguous),
                MissingDependencyCount = decisions.Count(d => d.Status == ImportResolutionStatus.MissingDependency),
                CreateNewCount = decisions.Count(d => d.Status == ImportResolutionStatus.CreateNew),
                DeleteRequestedCount = decisions.Count(d => d.Status == ImportResolutionStatus.DeleteRequested),
            }
        };
    }

    private ImportEntityResolutionDecision Resolve(
        ImportEntitySnapshot source,
        string key,
        List<(ImportEntitySnapshot Entity, string Key)> locals,
        ImportResolutionPolicy policy)
    {
        // A Guid match wins over the key. The first local with the same Guid decides, and an
        // ordinal comparison of the two canonical keys picks ExactMatch or
        // GuidMatchNaturalKeyMismatch. The Entity-not-null pattern tells a found tuple from the
        // default tuple FirstOrDefault returns when nothing matches.
        if (source.Guid is { } guid && locals.FirstOrDefault(l => l.Entity.Guid == guid) is { Entity: not null } byGuid)
        {
            return string.Equals(byGuid.Key, key, StringComparison.Ordinal)
                ? Matched(source, ImportResolutionStatus.ExactMatch, byGuid.Entity, "Guid and natural key match")
                : Matched(source, ImportResolutionStatus.GuidMatchNaturalKeyMismatch, byGuid.Entity, "Guid match; natural key differs");
        }

        // Reached only when the source has no Guid or no local carries it. Keys are compared
        // ordinally because both are already canonical.
        var byKey = locals.Where(l => string.Equals(l.Key, key, StringComparison.Ordinal)).ToList();
        if (byKey.Count == 1)
        {
            return source.Guid is null
                ? Matched(source, ImportResolutionStatus.ExactMatch, byKey[0].Entity, "Natural key match")
                : Matched(source, ImportResolutionStatus.NaturalKeyMatchGuidMismatch, byKey[0].Entity, "Natural key match; Guid differs");
        }

        // Several locals sharing the key are not separated further; equivalence is not tried for
        // them.
        if (byKey.Count > 1)
            return Ambiguous(source, byKey, "Several entities share the natural key");

        // Equivalence is the last resort and applies only to kinds that have a tolerance. One
        // equivalent local matches, several are ambiguous, and none falls through to CreateNew.
        if (equivalenceComparer.Supports(source.Kind))
        {
            var equivalent = locals.Where(l => equivalenceComparer.AreEquivalent(source, l.Entity, policy)).ToList();
            if (equivalent.Count == 1)
                return Matched(source, ImportResolutionStatus.EquivalentMatch, equivalent[0].Entity, "Physically equivalent");
            if (equivalent.Count > 1)
                return Ambiguous(source, equivalent, "Several entities are physically equivalent");
        }

        return new ImportEntityResolutionDecision { Source = source, Status = ImportResolutionStatus.CreateNew, Reason = "No match" };
    }

    private static ImportEntityResolutionDecision Matched(ImportEntitySnapshot source, ImportResolutionStatus status, ImportEntitySnapshot target, string reason)
        => new()
        {
            Source = source,
            Status = status,
            TargetId = target.Id,
            TargetGuid = target.Guid,
            Reason = reason
        };

    /// <summary>
    /// Lists every matching local with its key and display name, so a caller can choose among them.
    /// </summary>
    private static ImportEntityResolutionDecision Ambiguous(ImportEntitySnapshot source, List<(ImportEntitySnapshot Entity, string Key)> matches, string reason)
        => new()
        {
            Source = source,
            Status = ImportResolutionStatus.Ambiguous,
            Reason = reason,
            Candidates = matches.Select(m => new ImportResolutionCandidate
            {
                TargetId = m.Entity.Id ?? 0,
                TargetGuid = m.Entity.Guid ?? Guid.Empty,
                TargetNaturalKey = m.Key,
                TargetDisplayName = m.Entity.DisplayName
            }).ToList()
        };

    /// <summary>
    /// A row is a delete only when its Operation metadata parses, ignoring case, to Delete; a
    /// missing or unparseable value is not a delete.
    /// </summary>
    private static bool IsDelete(ImportEntitySnapshot source)
        => source.Metadata.TryGetValue("Operation", out var raw)
           && Enum.TryParse<ImportOperation>(raw, true, out var operation)
           && operation == ImportOperation.Delete;
}
