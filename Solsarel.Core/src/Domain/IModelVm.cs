namespace Solsarel.Core.Domain
{
    /// <summary>
    /// Marks a view model that presents a model object.
    /// </summary>
    public interface IModelVm
    {
    }

    /// <summary>
    /// A view model that edits a model object given to it.
    /// </summary>
    public interface IEditableVm
    {
        object ModelObject { get; }

        void AssignModel(object model);
    }
}
