/*
 * Immutable-style record of update metadata: application, version, file, description, SHA-256 hash
 * and size.
 */
namespace Solsarel.Core.Updates
{
    public record UpdateDescription
    {
        /// <summary>
        /// Unlike the init-only properties, ApplicationId stays settable after construction.
        /// </summary>
        public required string ApplicationId { get; set; }
        public required string Version { get; init; }
        public required string FileName { get; init; }
        public required string Description { get; init; }
        public required string SHA256 { get; init; }
        public required long Size { get; init; }
    }
}
