/*
 * Normalizes category paths and free text, and builds natural-key fingerprints under a resolution
 * policy from either a full snapshot or a reference.
 */
namespace Solsarel.Domain.Exchange
{
    public interface INaturalKeyCanonicalizer
    {
        string NormalizeCategoryPath(string path);
        string NormalizeText(string value);
        NaturalKeyFingerprint BuildNaturalKey(ImportEntitySnapshot entity, ImportResolutionPolicy policy);
        NaturalKeyFingerprint BuildNaturalKey(ImportEntityReference reference, ImportResolutionPolicy policy);
    }
}
