/*
 * Base for settings screens that read and write device objects through Cs9010Service and report
 * failures in the bindable Message. A negative status counts as failure. The helpers return the
 * status so callers decide what to do next. A success never clears an earlier Message. The
 * generated SaveSettingsCommand asks the service to save gains to nonvolatile memory.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Solsarel.Core;
using Solsarel.Industrial.Bus.Drivers;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;

namespace Solsarel.M50.Desktop.ViewModels
{
    public partial class SettingsBaseVm : ViewModelBase
    {
        protected readonly Cs9010Service M50Service;

        [ObservableProperty] private string _message = string.Empty;

        public SettingsBaseVm(Cs9010Service m50Service)
        {
            M50Service = m50Service;
        }

        protected async Task<(int status, uint value)> ReadObjectValue(Cs9010ObjectIndex index)
        {
            var tuple = await M50Service.TryReadObjectAsync(index);

            // On failure the value is still passed through unchanged, so callers must check status
            // before using it.
            if (tuple.Item1 < 0)
            {
                Message = $"Error: Failed to get object {index}";
            }

            return (tuple.Item1, tuple.Item2);
        }

        protected async Task<int> AssignObjectValue(Cs9010ObjectIndex index, uint value)
        {
            int status = await M50Service.TryWriteObjectAsync(index, value);

            if (status < 0)
            {
                Message = $"Error: Failed to set object at {index} to {value}";
            }

            return status;
        }

        [RelayCommand]
        private async Task SaveSettings()
        {
            int saveStatus = await M50Service.TryNonvolatileSaveGains();

            if (saveStatus < 0)
            {
                Message = "Error: Unable to write settings to flash.";
            }
        }
    }
}
