/*
 * Requests a save of one document. SaveAs forces the save dialog, and the initial directory seeds
 * that dialog. The document must not be null.
 */
using System;

namespace Solsarel.Core.Files
{
    public class SaveFileCommand<T>
        where T : IFileSerializableObject
    {
        public T FileObject { get; }
        public bool SaveAs { get; }
        public string DialogInitialDirectory { get; }

        public SaveFileCommand(T fileObject, bool saveAs, string initialDirectory)
        {
            if (fileObject == null)
                throw new ArgumentNullException(nameof(fileObject));

            FileObject = fileObject;
            SaveAs = saveAs;
            DialogInitialDirectory = initialDirectory;
        }
    }
}
