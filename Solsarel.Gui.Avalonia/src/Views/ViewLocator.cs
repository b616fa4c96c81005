using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace Solsarel.Gui.Avalonia.Views;

/// <summary>
/// Builds the view for a view model from the factory registered for its exact type. The content
/// presenter then gives the view the view model as its DataContext.
/// </summary>
public class ViewLocator : IDataTemplate
{
    private readonly Dictionary<Type, Func<Control?>> _viewFactories = new();

    /// <summary>
    /// A later registration for the same view model type replaces the earlier one.
    /// </summary>
    public void RegisterViewFactory(Type vmType, Func<Control?> factory)
    {
        _viewFactories[vmType] = factory;
    }

    public Control? Build(object? param)
    {
        if (param is null)
        {
            return null;
        }

        if (_viewFactories.TryGetValue(param.GetType(), out var factory) && factory() is { } view)
        {
            return view;
        }

        return new TextBlock { Text = "View not found for " + param.GetType().FullName };
    }

    public bool Match(object? data)
    {
        return data is not null && _viewFactories.ContainsKey(data.GetType());
    }
}
