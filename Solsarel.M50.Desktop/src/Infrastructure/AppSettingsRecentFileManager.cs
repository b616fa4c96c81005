/*
 * Keeps a list of recent file paths in tokenized form, loaded on first use from the user config's
 * RecentParts and written back to the application settings after each change. Paths go through the
 * path provider's tokenizer before they are compared or stored, and are de-tokenized on the way
 * out. Pushing a path moves it to the end of the list, or drops the oldest entry when the list is
 * full. Removing or moving paths rewrites the list. Errors from saving are logged and not thrown
 * to callers.
 */
using Solsarel.Core.Configuration;
using Solsarel.Core.Files;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Solsarel.M50.Desktop.Infrastructure;

public class AppSettingsRecentFileManager : IRecentFileManager
{
    private readonly ApplicationSettings _applicationSettings;
    private readonly IFileSystemPathProvider _pathProvider;
    private readonly ILogger<AppSettingsRecentFileManager> _logger;


    /// <summary>
    /// Null until Initialize runs; index 0 is the oldest entry and the last index is the newest.
    /// </summary>
    private List<string> _recentFiles;

    /// <summary>
    /// Cap checked when a new path is pushed.
    /// </summary>
    public int MaximumFiles { get; set; } = 10;

    public AppSettingsRecentFileManager(
        ApplicationSettings applicationSettings, 
        IFileSystemPathProvider pathProvider, 
        ILogger<AppSettingsRecentFileManager> logger)
    {
        _applicationSettings = applicationSettings;         
        _pathProvider = pathProvider;
        _logger = logger;
    }

    public async Task PushRecentFile(string filePath)
    {
        // Every public method loads the list first, so the call order does not matter.
        if (_recentFiles == null)
        {
            Initialize();
        }

        // Blank paths are ignored, but only after the list has been loaded.
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        // tokenize the path
        var tokenizedPath = _pathProvider.GetTokenizedPath(filePath);

        // if most recent is same, do nothing
        if (string.Equals(GetMostRecentFile(), tokenizedPath, StringComparison.InvariantCultureIgnoreCase))
        {
            return;
        }

        // see if it is already in the list
        var exits = _recentFiles.FirstOrDefault(f => string.Equals(tokenizedPath, f, StringComparison.OrdinalIgnoreCase));
        // Example: with [A, B, C], pushing B gives [A, C, B]; with ten entries and a new D, A is
        // dropped and D appended.
        if (exits != null)
        {
            // remove its old spot on the list
            _recentFiles.Remove(exits);
        }
        else if (_recentFiles.Count == MaximumFiles)
        {
            _recentFiles.RemoveAt(0);
        }

        _recentFiles.Add(tokenizedPath);

        // Without a UserConfig the change stays in memory only and is not saved.
        var config = _applicationSettings.Get<M50.Desktop.Configuration.UserConfig>();
        if (config == null)
        {
            return;
        }

        config.RecentParts = _recentFiles.ToArray();

        try
        {
            await _applicationSettings.SaveSettingsAsync();
        }
        catch(Exception ex)
        {
            _logger.LogError(ex, "Failed to save application settings after updating recent files");
        }        
    }

    public string GetMostRecentFile()
    {
        if (_recentFiles == null)
        {
            Initialize();
        }

        if (_recentFiles.Count > 0)
        {
            // The newest entry is the last one, returned de-tokenized.
            return _pathProvider.GetDeTokenizedPath(_recentFiles[_recentFiles.Count - 1]);
        }

        return null;
    }

    public string[] GetRecentFiles()
    {
        if (_recentFiles == null)
        {
            Initialize();
        }

        // Returned oldest first, each entry de-tokenized.
        return _recentFiles.Select(f => _pathProvider.GetDeTokenizedPath(f)).ToArray();
    }

    public void RemoveRecentFile(string filePath)
    {
        if (_recentFiles == null)
        {
            Initialize();
        }

        // tokenize the path
        var tokenizedPath = _pathProvider.GetTokenizedPath(filePath);

        // find the path in the recent list
        var exits = _recentFiles.FirstOrDefault(f => string.Equals(tokenizedPath, f, StringComparison.OrdinalIgnoreCase));
        if (exits != null)
        {
            _recentFiles.Remove(exits);
            // The save is not awaited, so this method returns before the write finishes; any error
            // is logged inside SaveRecentFilesAsync.
            _ = SaveRecentFilesAsync();
        }
    }

    private async Task SaveRecentFilesAsync()
    {
        var config = GetUserConfig();
        if (config == null)
        {
            return;
        }

        config.RecentParts = _recentFiles.ToArray();

        try
        {
            await _applicationSettings.SaveSettingsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save application settings after removing a recent file");
        }
    }

    public async Task MovedAsync(string oldPath, string newPath)
    {

        if (_recentFiles == null)
        {
            Initialize();
        }

        // Rebuilds the list in order. Each stored path is de-tokenized and passed to
        // FileNames.Moved; a null result keeps the entry as it was. A non-null result replaces the
        // entry with its tokenized form, unless newPath is null, in which case the entry is
        // dropped. Example: moving folder X to Y turns X/a into Y/a.
        List<string> newPaths = new(MaximumFiles);
       
        // iterate through the current saved list
        foreach (var f in _recentFiles)
        {
            var updated = FileNames.Moved(_pathProvider.GetDeTokenizedPath(f), oldPath, newPath ?? oldPath);

            // keep it in place
            if (updated == null)
            {
                newPaths.Add(f);
                continue;
            }

            // but if oldpath replaced, tokenize the new path and add it to the list
            if (newPath != null)
            {
                newPaths.Add(_pathProvider.GetTokenizedPath(updated));
            }
        }

        // SequenceEqual compares ordinally, so a change in letter case alone still counts as a
        // change and is saved.
        if(newPaths.SequenceEqual(_recentFiles))
        {
            // nothing changed
            return;
        }

        _recentFiles = newPaths;

        // update the app settings list
        var config = _applicationSettings.Get<M50.Desktop.Configuration.UserConfig>();
        if (config == null)
        {
            return;
        }

        config.RecentParts = _recentFiles.ToArray();
       

        try
        {
            await _applicationSettings.SaveSettingsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to save application settings after moving recent files");
        }
    }

    private M50.Desktop.Configuration.UserConfig GetUserConfig()
    {
        return _applicationSettings.Get<M50.Desktop.Configuration.UserConfig>();
    }

    private void Initialize()
    {
        var config = GetUserConfig();

        // The stored entries are copied as they are, with no trimming to MaximumFiles and no
        // removal of duplicates.
        _recentFiles = new List<string>(MaximumFiles);

        if (config?.RecentParts != null)
        {
            _recentFiles.AddRange(config.RecentParts);
        }
    }
}
