using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;
using Solsarel.Domain.Bender;

namespace Solsarel.M50.Desktop.ViewModels.Bender;

/// <summary>
/// The chosen die set as shown beside a bend or part, with a warning icon when it does not suit
/// the active profile.
/// </summary>
public partial class DieSetSelectionSummaryVm : ViewModelBase
{
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Description))]
    private DieSet? _dieSet;

    [ObservableProperty] private bool _showWarningIcon;

    public string Description => DieSet?.FullDescription ?? "No die set selected";
}
