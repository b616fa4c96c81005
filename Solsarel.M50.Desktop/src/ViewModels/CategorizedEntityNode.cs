using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// A list row for an entity that sits in a category (materials, material profiles), with its
/// favourite flag. Favorite raises change notifications so the favourite cell follows a toggle.
/// </summary>
public abstract partial class CategorizedEntityNode : ObservableObject
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    private Entity? _entity;

    [ObservableProperty] private CategoryNode? _parentCategory;

    [ObservableProperty] private bool _favorite;

    public abstract string DisplayName { get; }
}
