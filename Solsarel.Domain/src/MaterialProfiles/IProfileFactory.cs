/*
 * Creates an IProfile from its encoded profile string.
 */
namespace Solsarel.Domain.MaterialProfiles
{
    public interface IProfileFactory
    {
        IProfile Create(string encodedProfile);
    }
}
