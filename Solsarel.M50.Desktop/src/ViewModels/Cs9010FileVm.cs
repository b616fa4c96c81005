/*
 * Moves files between a local path and the device through the service and checks a local file
 * against the device's CRC. Upload and download show their progress through Progress and report
 * the service's result text in Message. Both take exclusive access around the transfer, except
 * when the remote file is "trace_log". The CRC check computes a CRC-32 of the local file and
 * compares it with the value the service reports for the remote file.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solsarel.Core;
using Solsarel.Industrial.Bus.Drivers;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.ViewModels;

public partial class Cs9010FileVm : ViewModelBase
{
    private readonly Cs9010Service _m50Service;

    public Cs9010FileVm(Cs9010Service m50Service)
    {
        _m50Service = m50Service;
    }

    [ObservableProperty] private string _remoteFilename = "firmware.henx";
    [ObservableProperty] private string _localFilepath = "cs9010.henx";

    [ObservableProperty] private int _progress;
    [ObservableProperty] private string _message = string.Empty;

    [RelayCommand]
    private async Task UploadFile()
    {
        Message = "Writing file...";
        // Progress<int> posts each report to the context it was created on, so Progress is updated
        // from the command's thread.
        var progress = new Progress<int>(x => Progress = x);
        // Uploads are served only under exclusive access; the token is given back afterwards.
        var token = _m50Service.BeginExclusiveAccess();
        var result = await _m50Service.UploadFileAsync(LocalFilepath, RemoteFilename, progress, token);
        // The token is released after the call completes, and the null-conditional call skips a
        // null token.
        token?.Release();
        Message = result.Item2;
    }

    [RelayCommand]
    private async Task DownloadFile()
    {
        Message = "Reading file...";
        var progress = new Progress<int>(x => Progress = x);
        // The flag passed is false only when the remote name is exactly "trace_log".
        // Reading in the boot state also needs exclusive access.
        var useBootState = RemoteFilename != "trace_log";
        var token = useBootState ? _m50Service.BeginExclusiveAccess() : null;
        var readFileResult = await _m50Service.DownloadFileAsync(RemoteFilename, useBootState, progress, token);
        token?.Release();

        // A null payload leaves any existing local file untouched, and a non-null payload replaces
        // the file's contents.
        if (readFileResult.Item3 != null)
        {

            await File.WriteAllBytesAsync(LocalFilepath, readFileResult.Item3);
        }
        Message = readFileResult.Item2;
    }

    [RelayCommand]
    private async Task VerifyRemoteFileCrc()
    {
        Message = "Verifying CRC...";
        if (!File.Exists(LocalFilepath))
        {
            Message = $"File not found: {LocalFilepath}";
            return;
        }

        byte[] fileContents;
        try
        {
            fileContents = await File.ReadAllBytesAsync(LocalFilepath);
        }
        catch
        {
            Message = $"Unable to read file: {LocalFilepath}";
            return;
        }

        var result = await _m50Service.TryGetFileCrcAsync(RemoteFilename, 0);
        // A negative first value signals failure and is shown as it stands, and the CRC itself is
        // taken from the second value.
        if (result.Item1 < 0)
        {
            Message = $"Unable to read file CRC: {result.Item1}";
            return;
        }

        var crc32 = new Crc32();
        crc32.Append(fileContents);
        var crcBytes = crc32.GetHashAndReset();
        // Crc32 returns its four hash bytes little-endian, so ToUInt32 rebuilds the numeric CRC on
        // little-endian machines.
        var localCrc32 = BitConverter.ToUInt32(crcBytes);

        if (localCrc32 != result.Item2)
        {
            Message = $"CRC mismatch between local file and remote file Expected {localCrc32:x} Received {result.Item2:x}";
        }
        else
        {
            Message = "CRC OK";
        }
    }

}
