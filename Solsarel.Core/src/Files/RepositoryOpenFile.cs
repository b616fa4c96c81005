/*
 * Pairs a relative path with an already open FileStream; it never closes or disposes that stream.
 */
using System.IO;

namespace Solsarel.Core.Files
{
    public class RepositoryOpenFile
    {
        public string RelativePath { get; private set; }
        public FileStream FileStream { get; private set; }

        public RepositoryOpenFile(string relpath, FileStream fileStream)
        {
            this.RelativePath = relpath;
            this.FileStream = fileStream;
        }
    }
}
