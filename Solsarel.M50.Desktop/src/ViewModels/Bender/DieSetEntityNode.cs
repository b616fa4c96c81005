using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Domain.Bender;

namespace Solsarel.M50.Desktop.ViewModels.Bender;

/// <summary>
/// A row of the die set list with its favourite flag.
/// </summary>
public partial class DieSetEntityNode : ObservableObject
{
    [ObservableProperty] private DieSet _dieSet = null!;

    [ObservableProperty] private bool _favorite;
}
