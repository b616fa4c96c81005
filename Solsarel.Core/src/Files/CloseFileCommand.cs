/*
 * Carries the file object that a close request is about; the constructor rejects null, so
 * FileObject is never null.
 */
using System;

namespace Solsarel.Core.Files
{
	public class CloseFileCommand<T> where T : IFileSerializableObject
	{
		public CloseFileCommand(T fileObject)
		{
			if (fileObject == null)
			{
				throw new ArgumentNullException(nameof(fileObject));
			}

			FileObject = fileObject;
		}

		public T FileObject { get; }
	}
}
