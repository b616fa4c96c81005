/*
 * Describes one repository entry by its trimmed path, its trimmed parent path and its node type.
 */
using System;

namespace Solsarel.Core.Files
{
	public class FileRepositoryNode
	{
		public string Path { get; }

		public string ParentPath { get; }

		/// <summary>
		/// Removes the parent prefix plus one separator: Path "docs/a.txt" with ParentPath "docs"
		/// gives "a.txt". An empty parent returns the whole path.
		/// </summary>
		public string Name => !string.IsNullOrEmpty(ParentPath) ? Path.Remove(0, ParentPath.Length + 1) : Path;

		public FileRepositoryNodeType NodeType { get; }

		public FileRepositoryNode(string path, string parentPath, FileRepositoryNodeType nodeType)
		{
			Path = !string.IsNullOrEmpty(path) ? path.Trim() : throw new ArgumentOutOfRangeException(nameof(path));
			ParentPath = parentPath != null ? parentPath.Trim() : throw new ArgumentOutOfRangeException(nameof(path));
			NodeType = nodeType;
		}
	}
}
