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
    }

    public BendProgram? ActiveProgram { get; private set; }

    /// <summary>
    /// Returns the drive's response (0 = done; -5 when the drive is not ready). The program stays
    /// active even when the drive refused it, so the next run sends it again.
    /// </summary>
    public async Task<int> RunAsync(BendProgram program)
    {
        ActiveProgram = program;
        var response = await _cs9010Service.TryWriteObjectAsync(Cs9010ObjectIndex.ProgramTarget, M50Helpers.ConvertDegreesToEncoder(program.SpindleTargetDegrees));
        if (response != 0)
        {
            return response;
        }

        return await _cs9010Service.TryWriteEnable(true);
    }

    public async Task<int> StopAsync()
    {
        ActiveProgram = null;
        return await _cs9010Service.TryWriteEnable(false);
    }
}
