/*
 * A directory node in the repository tree; Children holds its files and subdirectories as filled
 * during a scan.
 */
using System.Collections.Generic;

namespace Solsarel.Core.Files
{
    public class RepositoryDirectory : FileRepositoryNode
    {
        public List<FileRepositoryNode> Children { get; } = new List<FileRepositoryNode>();

        public RepositoryDirectory(string path, string parentPath)
            : base(path, parentPath, FileRepositoryNodeType.Directory)
        {
        }
    }
}
