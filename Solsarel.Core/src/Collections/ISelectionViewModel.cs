namespace Solsarel.Core.Collections;

/// <summary>
/// A view model the user picks an item in; Selection is null while nothing is picked.
/// </summary>
public interface ISelectionViewModel
{
    object? Selection { get; }
}

public interface ISelectionViewModel<out T> : ISelectionViewModel
{
    new T? Selection { get; }
}
