namespace Solsarel.Industrial.Bus.Drivers;

/// <summary>
/// boot or run state
/// </summary>
public enum CakeAppState : byte
{
    /// <summary>
    /// Zero, so a default or unset value is neither boot nor run.
    /// </summary>
    None = 0,

    /// <summary>
    /// boot mode
    /// </summary>
    Boot = 0x1,

    /// <summary>
    /// run mode
    /// </summary>
    Run = 0x2
}
