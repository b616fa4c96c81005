/*
 * Builds the parameters view model for a given profile.
 */
using Solsarel.Domain.MaterialProfiles;

namespace Solsarel.M50.Desktop.ViewModels
{
    public interface IProfileParametersVmFactory
    {
        public ProfileParametersVm CreateVm(IProfile profile);
    }
}
