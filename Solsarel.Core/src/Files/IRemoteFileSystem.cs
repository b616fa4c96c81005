using System;
using System.Collections.Generic;

namespace Solsarel.Core.Files
{
	/// <summary>
	/// A file store on another machine that a local directory tree is synchronized with.
	/// </summary>
	public interface IRemoteFileSystem
	{
		void Connect();
		void Disconnect();
		bool Exists(string remotePath);
		void CreateDirectory(string remotePath);
		void DeleteDirectory(string path);
		void DeleteFile(string path);
		void DownloadFile(string remotePath, string localPath);
		void UploadFile(string localPath, string remotePath, DateTime lastUpdated);
		IEnumerable<FileRepositoryNode> ListDirectory(string remotePath);
	}

	public enum FileRepositoryNodeType
	{
		File,
		Directory
	}

	/// <summary>
	/// Which side a synchronization is expected to change.
	/// </summary>
	public enum SyncRemoteDirection
	{
		LocalToRemote,
		RemoteToLocal,
		Both
	}

	public enum SyncResult
	{
		Success,
		Failure
	}
}
