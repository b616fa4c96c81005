/*
 * Runs manual object tests against a Cs9010Service. ReadObject, WriteObject and ReadProcessData
 * each await one service call, put the returned numeric response in ObjectEditResponse, and set
 * ObjectValueMessage from that response. ObjectIndex is cast to Cs9010ObjectIndex for both read
 * and write. Read fills ObjectValue from the device, while write sends the current ObjectValue.
 * CommunityToolkit generates a bindable property for each [ObservableProperty] field and a command
 * for each [RelayCommand] method.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Industrial.Bus.Drivers;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class ObjectReadWriteTestVm : ViewModelBase
{
    private const string SUCCESS = "Object Access Successful";
    private const string ERROR = "Object Access Failed";

    private readonly Cs9010Service _m50Service;

    [ObservableProperty] 
    private int _objectIndex;
    [ObservableProperty] 
    private int _objectValue;
    [ObservableProperty] 
    private string _objectValueMessage = string.Empty;
    [ObservableProperty] 
    private int _objectEditResponse;

    public ObjectReadWriteTestVm(Cs9010Service m50Service)
    {
        _m50Service = m50Service;
    }
    
    [RelayCommand]
    private async Task ReadObject()
    {
        var result = await _m50Service.TryReadObjectAsync(
            (Cs9010ObjectIndex)ObjectIndex);
        
        ObjectEditResponse = result.response;
        // The read value is cast to int and stored even when the response reports a failure.
        ObjectValue = (int)result.value;

        // Only a response of 0 counts as success; every other code shows ERROR.
        if (result.response == 0)
        {
            ObjectValueMessage = SUCCESS;
        }
        else
        {
            ObjectValueMessage = ERROR;
        }
    }

    [RelayCommand]
    private async Task WriteObject()
    {
        int result = await _m50Service.TryWriteObjectAsync(
            (Cs9010ObjectIndex)ObjectIndex,
            ObjectValue);

        ObjectEditResponse = result;

        if (result == 0)
        {
            ObjectValueMessage = SUCCESS;
        }
        else
        {
            ObjectValueMessage = ERROR;
        }
    }
    
    [RelayCommand]
    private async Task ReadProcessData()
    {
        // The argument 200 is fixed here, and ObjectValue is left unchanged because only the
        // response code comes back.
        int result = await _m50Service.TryReadProcessDataAsync(200);

        ObjectEditResponse = result;

        if (result == 0)
        {
            ObjectValueMessage = SUCCESS;
        }
        else
        {
            ObjectValueMessage = ERROR;
        }
    }
}
