/*
 * Holds what is known about one deleted file or directory, including where it came from and when
 * it was deleted.
 */
namespace Solsarel.Core.Files;

public sealed record DeletedItem(int Number, string Name, bool IsDirectory, string OriginalPath, DateTimeOffset Deleted, string Path);
