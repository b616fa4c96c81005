using System;

namespace Solsarel.Core.Files
{
	/// <summary>
	/// A document kept in a file: where it is, whether it holds changes not yet saved, and the
	/// object that gets written.
	/// </summary>
	public interface IFileSerializableObject
	{
		string Path { get; set; }

		bool UnsavedChanges { get; set; }

		IObservable<bool> UnsavedChangesObs { get; }

		object GetSerializableObject();
	}

	/// <summary>
	/// A document whose content is one immutable object, replaced as a whole on each change.
	/// </summary>
	public interface IImmutableSerialized
	{
		object ImmutableObject { get; set; }
	}

	/// <summary>
	/// Makes documents of one file type, new or read from a file.
	/// </summary>
	public interface IFileSerializableObjectFactory<T> where T : IFileSerializableObject
	{
		FileExtensionDescriptor FileExtensionDescriptor { get; }

		T CreateDefault();

		T Create(string path);
	}

	/// <summary>
	/// A command handler for the files of certain extensions only.
	/// </summary>
	public interface IFilteredFileCommandHandler<in TCommand> : Command.ICommandHandler<TCommand>
	{
		FileExtensionDescriptor SupportedExtensions { get; }
	}
}
