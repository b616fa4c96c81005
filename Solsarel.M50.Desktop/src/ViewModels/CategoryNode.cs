using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core.Collections;
using Solsarel.Domain.Common;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// One row of the category tree built by CategorySelectionVm. Children are filled while the tree
/// is built, parents before children.
/// </summary>
public partial class CategoryNode : ObservableObject
{
    [ObservableProperty] private string _name = string.Empty;

    [ObservableProperty] private Category _category = null!;

    [ObservableProperty] private bool _isExpanded;

    public CategoryNode? Parent { get; set; }

    public RangeObservableCollection<CategoryNode> Children { get; } = new();
}
