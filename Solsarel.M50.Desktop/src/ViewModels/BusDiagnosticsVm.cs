/*
 * Places the packet echo test and the object read/write test on one page by passing each lifecycle
 * call on to both child view models.
 */
using Solsarel.Core;

namespace Solsarel.M50.Desktop.ViewModels;

/// <summary>
/// The "Com" tab: the packet echo test and the object read/write test on one page.
/// </summary>
public class BusDiagnosticsVm : ViewModelBase
{
    public BusDiagnosticsVm(CommunicationDiagnosticsVm communicationDiagnostics, ObjectReadWriteTestVm objectReadWriteTest)
    {
        CommunicationDiagnostics = communicationDiagnostics;
        ObjectReadWriteTest = objectReadWriteTest;
    }

    public CommunicationDiagnosticsVm CommunicationDiagnostics { get; }
    public ObjectReadWriteTestVm ObjectReadWriteTest { get; }

    /// <summary>
    /// The base is bound first, then the children in page order; UnbindView undoes the same steps
    /// in reverse, so the read/write test is released first.
    /// </summary>
    public override void BindView()
    {
        base.BindView();
        CommunicationDiagnostics.BindView();
        ObjectReadWriteTest.BindView();
    }

    public override void UnbindView()
    {
        ObjectReadWriteTest.UnbindView();
        CommunicationDiagnostics.UnbindView();
        base.UnbindView();
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        await CommunicationDiagnostics.OnActivatedAsync();
        await ObjectReadWriteTest.OnActivatedAsync();
    }

    /// <summary>
    /// Reverses the order of OnActivatedAsync and awaits each child before the next, so the base
    /// deactivates only after both tests have.
    /// </summary>
    public override async Task OnDeactivatedAsync()
    {
        await ObjectReadWriteTest.OnDeactivatedAsync();
        await CommunicationDiagnostics.OnDeactivatedAsync();
        await base.OnDeactivatedAsync();
    }
}
