using Solsarel.Core;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// The logo screen shown while startup plans the pending system work (StartupSystemUpdates).
/// </summary>
public class StartupLoadingVm : ViewModelBase
{
}
