using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Solsarel.Core.Dialog;

/// <summary>
/// A message with an okay button and an optional cancel button. Result stays Cancel unless okay
/// is chosen.
/// </summary>
public partial class MessageBoxDialogVm : DialogViewModelBase
{
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _message = string.Empty;
    [ObservableProperty] private string _okayText = "Okay";
    [ObservableProperty] private string _cancelText = "Cancel";
    [ObservableProperty] private bool _cancelVisible;

    public MessageBoxDialogResult Result { get; private set; } = MessageBoxDialogResult.Cancel;

    [RelayCommand]
    private void OkaySelected()
    {
        Result = MessageBoxDialogResult.Okay;
        CloseDialog();
    }

    [RelayCommand]
    private void CancelSelected()
    {
        Result = MessageBoxDialogResult.Cancel;
        CloseDialog();
    }
}
