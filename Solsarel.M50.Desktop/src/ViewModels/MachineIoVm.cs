using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// One row of the IO diagnostics page: a numbered input or output bit of the drive.
/// </summary>
public partial class MachineIoVm : ViewModelBase
{
    public MachineIoVm(int number, string description, uint mask)
    {
        Number = number;
        Description = description;
        Mask = mask;
    }

    public int Number { get; }
    public string Description { get; }

    /// <summary>
    /// The bit of the input or output word that this row shows.
    /// </summary>
    public uint Mask { get; }

    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isFaulted;
}
