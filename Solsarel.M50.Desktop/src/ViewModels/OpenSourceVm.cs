/*
 * Loads the open source license list shown by this view model each time it is activated. A keyed
 * file path is resolved, its tokens are expanded, and the file is read as UTF-8 JSON into license
 * records. Only records with a package id, license and license URL are kept, each wrapped in a
 * display view model. A missing file, JSON null, or a read or parse error leaves the current array
 * in place, which starts empty.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Solsarel.Core;
using Solsarel.Core.Files;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop.ViewModels;

public class OpenSourceVm : ViewModelBase
{
    private readonly IFileService _fileService;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly ILogger<OpenSourceVm> _logger;
    public OpenSourceLicenseInfoVm[] OpenSourceLicenses { get; private set; } = [];

    public OpenSourceVm(IFileService fileService, IFileSystemPathProvider pathProvider, ILogger<OpenSourceVm> logger)
    {
        _fileService = fileService;
        _pathProvider = pathProvider;
        _logger = logger;
    }

    public override async Task OnActivatedAsync()
    {
        await base.OnActivatedAsync();
        // Runs after base activation, so each activation rereads the file and replaces the array
        // only on success.
        LoadOpenSourceLicenses();
    }

    private void LoadOpenSourceLicenses()
    {
        const string fileKey = "oss-license-file";
        var pathInfo = _pathProvider.GetPathForFile(fileKey);
        var path = _pathProvider.GetDeTokenizedPath(pathInfo.Path);
        var fileInfo = _fileService.GetFileInfo(path);
        // A missing file returns quietly with no log entry, unlike read or parse failures below.
        if (!fileInfo.Exists)
            return;
        try
        {
            var fileContent = _fileService.ReadAllText(fileInfo.FullName, Encoding.UTF8);
            var data = JsonSerializer.Deserialize<OpenSourceLicenseInfo[]>(fileContent);
            // Deserialize yields null when the file holds the JSON literal null.
            if (data == null)
                return;

            // A record with any of the three fields null or empty is dropped, for example one
            // whose LicenseUrl is "".
            OpenSourceLicenses = data
                .Where(x => !string.IsNullOrEmpty(x.PackageId)
                            && !string.IsNullOrEmpty(x.License)
                            && !string.IsNullOrEmpty(x.LicenseUrl))
                .Select(x => new OpenSourceLicenseInfoVm(x))
                .ToArray();
        }
        catch (Exception ex)
        {
            // The logged path is the one with tokens already expanded.
            _logger.LogWarning(ex, "Failed to load open source license file from {FilePath}", path);
        }
    }
}
