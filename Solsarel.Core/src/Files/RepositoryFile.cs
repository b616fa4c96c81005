/*
 * A file node in the repository tree that stores the write time used to decide the copy direction.
 */
using System;

namespace Solsarel.Core.Files
{
    public class RepositoryFile : FileRepositoryNode
    {
        public DateTime LastUpdated { get; }

        public RepositoryFile(string path, string parentPath, DateTime lastUpdated)
            : base(path, parentPath, FileRepositoryNodeType.File)
        {
            LastUpdated = lastUpdated;
        }
    }
}
