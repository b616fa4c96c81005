/*
 * Implements IRemoteFileSystem in memory as a flat list of path strings that files and directories
 * share. Connect, Disconnect and DownloadFile do nothing. ListDirectory returns an empty list.
 * UploadFile records only the remote path and ignores the local path and timestamp.
 */
using System;
using System.Collections.Generic;

namespace Solsarel.Core.Files
{
	public class MockRemoteFileSystem : IRemoteFileSystem
	{
		public void Connect()
		{
		}

		public void CreateDirectory(string remotePath)
		{
			// The containment check keeps each path at most once, so a single Remove in the delete
			// methods fully clears it.
			if (!fileNodes_.Contains(remotePath))
			{
				fileNodes_.Add(remotePath);
			}
		}

		public void DeleteDirectory(string path)
		{
			if (fileNodes_.Contains(path))
			{
				fileNodes_.Remove(path);
			}
		}

		public void DeleteFile(string path)
		{
			if (fileNodes_.Contains(path))
			{
				fileNodes_.Remove(path);
			}
		}

		public void Disconnect()
		{
		}

		public void DownloadFile(string remotePath, string localPath)
		{
		}

		public bool Exists(string remotePath)
		{
			return fileNodes_.Contains(remotePath);
		}

		public IEnumerable<FileRepositoryNode> ListDirectory(string remotePath)
		{
			return new List<FileRepositoryNode>();
		}

		public void UploadFile(string localPath, string remotePath, DateTime lastUpdated)
		{
			if (!fileNodes_.Contains(remotePath))
			{
				fileNodes_.Add(remotePath);
			}
		}

		private readonly List<string> fileNodes_ = new List<string>();
	}
}
