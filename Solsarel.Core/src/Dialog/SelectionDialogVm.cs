using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core.Collections;

namespace Solsarel.Core.Dialog;

/// <summary>
/// A dialog that hosts a selection view model and returns what it selected. One generic view
/// serves every kind, bound to this non-generic base.
/// </summary>
public abstract partial class SelectionDialogVm : DialogViewModelBase
{
    [ObservableProperty] private string _title = string.Empty;

    public MessageBoxDialogResult Result { get; protected set; } = MessageBoxDialogResult.Cancel;

    public abstract ViewModelBase SelectionVm { get; }

    public override void BindView()
    {
        base.BindView();
        SelectionVm.BindView();
    }

    public override void UnbindView()
    {
        SelectionVm.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await SelectionVm.OnActivatedAsync();
    }

    public override async Task OnDeactivatedAsync()
    {
        await SelectionVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }

    /// <summary>
    /// Takes the selection view model's current selection as the result.
    /// </summary>
    protected abstract void TakeSelection();

    [RelayCommand]
    private void OkaySelected()
    {
        TakeSelection();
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

/// <summary>
/// Selection dialog around a TSelectionVm made by the DI factory. Selected holds the item chosen
/// with okay, and null after cancel.
/// </summary>
public class SelectionDialogVm<TItem, TSelectionVm> : SelectionDialogVm
    where TItem : class
    where TSelectionVm : ViewModelBase, ISelectionViewModel<TItem>
{
    public SelectionDialogVm(IFactory<TSelectionVm> selectionVmFactory)
    {
        TypedSelectionVm = selectionVmFactory.Create();
    }

    public TSelectionVm TypedSelectionVm { get; }

    public override ViewModelBase SelectionVm => TypedSelectionVm;

    public TItem? Selected { get; private set; }

    protected override void TakeSelection()
    {
        Selected = TypedSelectionVm.Selection;
    }
}
