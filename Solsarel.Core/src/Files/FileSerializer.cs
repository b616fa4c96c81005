/*
 * Writes an IFileSerializableObject to the path it carries, using the injected IObjectSerializer
 * for the text. Serialize fixes the file name's extension and creates any missing directory. It
 * leaves the file untouched when its content already matches. On success it stores the full path
 * back on the object and clears its unsaved flag.
 */
using ReactiveUI;
using System;
using System.IO;
using System.Linq;

namespace Solsarel.Core.Files
{
	public class FileSerializer : ReactiveObject
	{
		public FileExtensionDescriptor FileExtensionDescriptor { get; }

		public FileSerializer(FileExtensionDescriptor extensionDesc, IObjectSerializer serializer)
		{
			FileExtensionDescriptor = extensionDesc ?? throw new ArgumentNullException(nameof(extensionDesc));
			serializer_ = serializer ?? throw new ArgumentNullException(nameof(serializer));
		}

		public void Serialize<T>(T fileObject) where T : IFileSerializableObject
		{
			var filename = string.Empty;

			if (!string.IsNullOrWhiteSpace(fileObject.Path))
			{
				if (!string.IsNullOrWhiteSpace(fileObject.Path))
				{
					filename = fileObject.Path;
				}
			}
			else
			{
				throw new ArgumentException("Path");
			}

			// If the name ends with none of the listed extensions, the first one is appended, so
			// "notes" with [".sol"] becomes "notes.sol". First throws when the descriptor lists no
			// extensions.
			if (FileExtensionDescriptor.Extensions.FirstOrDefault(x => filename.EndsWith(x)) == null)
			{
				filename += FileExtensionDescriptor.Extensions.First();
			}

			var serialized = serializer_.SerializeObject(fileObject.GetSerializableObject());

			var savingFi = new FileInfo(filename);

			if (!Directory.Exists(savingFi.DirectoryName))
			{
				Directory.CreateDirectory(savingFi.DirectoryName);
			}

			bool same = false;

			// Reading the existing file and comparing texts avoids rewriting identical content.
			// The Path and UnsavedChanges updates below run in either case.
			if (savingFi.Exists)
			{
				var loaded = File.ReadAllText(savingFi.FullName);
				same = string.Equals(serialized, loaded);
			}

			if (!same)
			{
				File.WriteAllText(savingFi.FullName, serialized);
			}

			fileObject.Path = savingFi.FullName;
			fileObject.UnsavedChanges = false;
		}

		private readonly IObjectSerializer serializer_;
	}
}
