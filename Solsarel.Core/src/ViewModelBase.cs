/*
 * Base view model whose IsActive property, generated with change notification by the toolkit, is
 * set by the activation hooks. Overrides that skip the base call leave IsActive unchanged.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Solsarel.Core;

public partial class ViewModelBase : ObservableObject
{
    [ObservableProperty]
    private bool _isActive;

    public virtual void BindView()
    {
    }

    public virtual void UnbindView()
    {
    }

    public virtual Task OnActivatedAsync()
    {
        IsActive = true;
        return Task.CompletedTask;
    }

    public virtual Task OnDeactivatedAsync()
    {
        IsActive = false;
        return Task.CompletedTask;
    }
}
