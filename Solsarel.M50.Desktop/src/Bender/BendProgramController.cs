using Solsarel.Industrial.Bus.Drivers;
using Solsarel.M50.Desktop.Drivers;

namespace Solsarel.M50.Desktop.Bender;

/// <summary>
/// Hands the active bend to the CS9010: the spindle target goes to ProgramTarget (encoder counts)
/// and the drive is enabled; Stop disables it again.
/// </summary>
public class BendProgramController
{
    private readonly Cs9010Service _cs9010Service;

    public BendProgramController(Cs9010Service cs9010Service)
    {
        _cs9010Service = cs9010Service;
        _cs9010Service.ConnectionStateChanged += Cs9010ServiceOnConnectionStateChanged;
    }

    public BendProgram? ActiveProgram { get; private set; }

    /// <summary>
    /// Returns the drive's response (0 = done, or held for a drive that is not Ready yet, which gets
    /// it once it is). The program stays active even when the drive refused it, so the next run
    /// sends it again.
    /// </summary>
    public async Task<int> RunAsync(BendProgram program)
    {
        ActiveProgram = program;
        if (_cs9010Service.ConnectionState != Cs9010ConnectionState.Ready)
        {
            return 0;
        }

        var response = await _cs9010Service.TryWriteObjectAsync(Cs9010ObjectIndex.ProgramTarget, M50Helpers.ConvertDegreesToEncoder(program.SpindleTargetDegrees));
        if (response != 0)
        {
            return response;
        }

        return await _cs9010Service.TryWriteEnable(true);
    }

    /// <summary>
    /// A program handed over before the drive was ready, or kept through a lost connection, is sent
    /// again once the drive is Ready.
    /// </summary>
    private async void Cs9010ServiceOnConnectionStateChanged(object? sender, Cs9010ConnectionState state)
    {
        if (state == Cs9010ConnectionState.Ready && ActiveProgram is { } program)
            await RunAsync(program);
    }

    public async Task<int> StopAsync()
    {
        ActiveProgram = null;
        return await _cs9010Service.TryWriteEnable(false);
    }
}
