/*
 * Mirrors a local directory tree onto a remote file system. Synchronize rebuilds an in-memory tree
 * of the local files, connects, and walks both sides recursively. Remote entries with no local
 * counterpart are deleted, each file pair is copied in whichever direction holds the newer
 * timestamp, and missing remote folders are created. Finally it disconnects. Local content decides
 * which entries exist, and timestamps truncated to whole seconds decide which way content flows.
 * Names starting with a dot are skipped on both sides.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;

namespace Solsarel.Core.Files
{
    public class RemoteFileRepository
    {
        public RepositoryDirectory LocalRoot { get; private set; }
        public RepositoryDirectory RemoteRoot { get; private set; }
        public readonly IRemoteFileSystem remoteFileSystem_;

        public RemoteFileRepository(IRemoteFileSystem remoteFileSystem, string localRootPath, string remoteRootPath)
        {
            this.remoteFileSystem_ = remoteFileSystem ?? throw new ArgumentNullException("remoteFileSystem");

            if (String.IsNullOrWhiteSpace(localRootPath))
            {
                throw new ArgumentNullException("localRootPath");
            }
            // Roots are given an empty parent path.
            LocalRoot = new RepositoryDirectory(localRootPath, string.Empty);

            if (String.IsNullOrWhiteSpace(remoteRootPath))
            {
                throw new ArgumentNullException("remoteRootPath");
            }
            RemoteRoot = new RepositoryDirectory(remoteRootPath, string.Empty);
        }

        public void Synchronize()
        {
            // Both trees are cleared first, so each Synchronize starts from scratch.
            LocalRoot.Children.Clear();
            EnumerateLocalDirectory(LocalRoot);

            remoteFileSystem_.Connect();
            // The remote tree holds only the directory nodes added while walking.
            RemoteRoot.Children.Clear();
            SyncRemoteDirectory(LocalRoot, RemoteRoot);
            remoteFileSystem_.Disconnect();
        }

        /// <summary>
        /// Every occurrence of the remote root string is replaced by the local root. For example,
        /// remote root /srv/repo and local root C:/data map /srv/repo/a.txt to C:/data/a.txt.
        /// </summary>
        public bool RemoteFileExistsInRepo(string remotePath)
        {
            var localPath = remotePath.Replace(RemoteRoot.Path, LocalRoot.Path);
            return System.IO.File.Exists(localPath);
        }

        private void SyncRemoteDirectory(RepositoryDirectory localdirectory, RepositoryDirectory remoteDirectory)
        {
            if (!remoteFileSystem_.Exists(remoteDirectory.Path))
            {
                remoteFileSystem_.CreateDirectory(remoteDirectory.Path);
            }

            var remoteItems = remoteFileSystem_.ListDirectory(remoteDirectory.Path);

            // These are lazy queries over the children and the listing, evaluated in each loop
            // below.
            IEnumerable<FileRepositoryNode> localFiles = localdirectory.Children.Where(x => x.NodeType == FileRepositoryNodeType.File);
            IEnumerable<FileRepositoryNode> remoteFiles = remoteItems.Where(x => x.NodeType == FileRepositoryNodeType.File);

            // Delete remote directory contents which are not in the local repo.
            foreach (var remoteIter in remoteItems)
            {
                // Dot-named remote entries are never deleted.
                if (IgnoreEntry(remoteIter.Name))
                {
                    continue;
                }

                // Names are matched regardless of node type, so a local folder keeps a remote file
                // of the same name from being deleted.
                var match = localdirectory.Children.FirstOrDefault(x => x.Name == remoteIter.Name);
                if (match == null)
                {
                    if (remoteIter.NodeType == FileRepositoryNodeType.File)
                    {
                        remoteFileSystem_.DeleteFile(remoteIter.Path);
                    }
                    else if (remoteIter.NodeType == FileRepositoryNodeType.Directory)
                    {
                        DeleteDirectoryAndContents(remoteIter.Path);
                    }
                }
            }

            // Update whichever side holds the older copy of each local file.
            foreach (var iter in localFiles)
            {
                string relpath = iter.Name;

                if (remoteFiles.FirstOrDefault(x => x.Name == relpath) is RepositoryFile remoteFile)
                {
                    // Local file nodes are always RepositoryFile, since EnumerateLocalDirectory
                    // creates them that way.
                    long localDateTicks = GetDateTicks(((RepositoryFile)iter).LastUpdated);
                    long remoteDateTicks = GetDateTicks(remoteFile.LastUpdated);

                    // Equal truncated times transfer nothing.
                    if (localDateTicks > remoteDateTicks)
                    {
                        remoteFileSystem_.UploadFile(iter.Path, remoteFile.Path, ((RepositoryFile)iter).LastUpdated);
                    }
                    else if (remoteDateTicks > localDateTicks)
                    {
                        remoteFileSystem_.DownloadFile(remoteFile.Path, iter.Path);
                    }
                }
                else
                {
                    // Remote paths are always joined with a forward slash.
                    var remoteFilePath = $"{remoteDirectory.Path}/{relpath}";
                    remoteFileSystem_.UploadFile(iter.Path, remoteFilePath, ((RepositoryFile)iter).LastUpdated);
                }
            }

            // Sync contents of sub directories, creating them in remote if missing.
            var localDirs = localdirectory.Children.Where(x => x.NodeType == FileRepositoryNodeType.Directory);
            var remoteDirs = remoteItems.Where(x => x.NodeType == FileRepositoryNodeType.Directory);
            foreach (RepositoryDirectory iter in localDirs)
            {
                string relpath = iter.Name;

                var remoteFilePath = $"{remoteDirectory.Path}/{relpath}";
                var remoteSubNode = new RepositoryDirectory(remoteFilePath, remoteDirectory.Path);
                if (!remoteDirectory.Children.Contains(remoteSubNode))
                {
                    remoteDirectory.Children.Add(remoteSubNode);
                }

                var match = remoteDirs.FirstOrDefault(x => x.Name == relpath);
                // A missing entry, or a file with the same name, leads to creating the directory
                // before recursing into it.
                if (!(match is RepositoryDirectory))
                {
                    remoteFileSystem_.CreateDirectory(remoteFilePath);
                }
                SyncRemoteDirectory(iter, remoteSubNode);
            }
        }

        private void EnumerateLocalDirectory(RepositoryDirectory directory)
        {
            // A missing local folder leaves its node empty. At the root, this means the next walk
            // deletes every remote entry whose name does not start with a dot.
            if (!System.IO.Directory.Exists(directory.Path))
            {
                return;
            }
            
            foreach (var file in System.IO.Directory.EnumerateFiles(directory.Path))
            {
                if (!Path.GetFileName(file).StartsWith(".")) // Ignore .fseventsd, .Trashes etc
                {
                    // Uses UTC write times so they compare correctly with the remote timestamps.
                    var repFile = new RepositoryFile(file, directory.Path, System.IO.File.GetLastWriteTimeUtc(file));
                    directory.Children.Add(repFile);
                }
            }

            foreach (var subDir in Directory.EnumerateDirectories(directory.Path))
            {
                if (!Path.GetFileName(subDir).StartsWith(".")) // Ignore .fseventsd, .Trashes etc
                {
                    var repDir = new RepositoryDirectory(subDir, directory.Path);
                    // Filled before it is attached, which builds the tree depth-first.
                    EnumerateLocalDirectory(repDir);
                    directory.Children.Add(repDir);
                }
            }
        }

        /// <summary>
        /// Deletes files and subfolders first and then the folder itself; a path that is already
        /// gone is a no-op.
        /// </summary>
        private void DeleteDirectoryAndContents(string remotePath)
        {
            if (!remoteFileSystem_.Exists(remotePath))
            {
                return;
            }

            var contents = remoteFileSystem_.ListDirectory(remotePath);
            foreach (var iter in contents)
            {
                if (IgnoreEntry(iter.Name))
                {
                    continue;
                }

                if (iter.NodeType == FileRepositoryNodeType.File)
                {
                    remoteFileSystem_.DeleteFile(iter.Path);
                }

                if (iter.NodeType == FileRepositoryNodeType.Directory)
                {
                    DeleteDirectoryAndContents(iter.Path);
                }
            }

            remoteFileSystem_.DeleteDirectory(remotePath);
        }

        private long GetDateTicks(DateTime date)
        {
            // Truncates to whole seconds, so 12:00:00.7 and 12:00:00.2 both become 12:00:00 and
            // count as equal, which hides sub-second differences in file times.
            return date.Ticks - (date.Ticks % TimeSpan.TicksPerSecond);
        }

        private bool IgnoreEntry(string name)
        {
            return name.StartsWith(".");
        }
    }
}
