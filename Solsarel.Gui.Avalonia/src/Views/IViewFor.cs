namespace Solsarel.Gui.Avalonia.Views;

/// <summary>
/// Marks a view as the one that shows TViewModel. The app finds views by this interface and
/// registers each with the ViewLocator under its view model type.
/// </summary>
// ReSharper disable once UnusedTypeParameter
public interface IViewFor<TViewModel>
{
}
