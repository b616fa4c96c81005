/*
 * Wraps a 3D part view model and ties its lifecycle to this one. On activation the base class runs
 * first and then the wrapped model; deactivation runs in the reverse order, so the wrapped model
 * starts after its owner and stops before it.
 */
using System;
using System.Collections.ObjectModel;
using System.Numerics;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;
using Solsarel.M50.Desktop.OpenGl;
using Solsarel.M50.Desktop.Tech;
using ScottPlot;
using SkiaSharp;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class PartVisualizerVm : ViewModelBase
{
    /// <summary>
    /// Holds the 3D part view model passed in at construction; this view model forwards its
    /// activation and deactivation to it.
    /// </summary>
    public PartGlVm PartGlVm { get; init; }

    /// <summary>
    /// The generated ControlPoints property raises a change notification only when the whole
    /// collection is replaced.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<TubeControlPointVm> _controlPoints;

    public PartVisualizerVm(PartGlVm partGlVm)
    {
        PartGlVm = partGlVm;
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await PartGlVm.OnActivatedAsync();
    }

    public override async Task OnDeactivatedAsync()
    {
        await PartGlVm.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }
    #region Event Handlers
    private void TubeControllerOnStateChanged(object sender, TubeControllerState e)
    {

    }

    #endregion
}
