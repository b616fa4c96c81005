using System.Diagnostics;

namespace Solsarel.Industrial.Bus.Drivers;

/// <summary>
/// Proof of exclusive bus access granted by <see cref="Cs9010Service.BeginExclusiveAccess"/>.
/// Pass it to the calls that need it; release it when done.
/// </summary>
public sealed class ExclusiveAccessToken
{
    private readonly Cs9010Service _owner;
    private readonly Stopwatch _held = Stopwatch.StartNew();

    internal ExclusiveAccessToken(Cs9010Service owner)
    {
        _owner = owner;
    }

    public Guid Id { get; } = Guid.NewGuid();

    /// <summary>
    /// Time since the token was granted.
    /// </summary>
    public TimeSpan HeldFor => _held.Elapsed;

    /// <summary>
    /// Ends exclusive access; a token already released or timed out is ignored by the service.
    /// </summary>
    public void Release() => _owner.EndExclusiveAccess(this);
}
