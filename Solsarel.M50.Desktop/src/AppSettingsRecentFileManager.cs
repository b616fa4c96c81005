/*
 * Keeps a list of recently opened file paths, oldest first and newest last, and stores it as the
 * RecentParts array of the user configuration in the application settings. Paths go in through the
 * path provider's tokenized form and come back out through its de-tokenized form. Each public
 * method loads the list from the settings on first use, so callers need no setup call.
 * PushRecentFile moves or appends an entry, drops the oldest when the list is full, and then saves
 * the settings.
 */
using Solsarel.Core.Files;
using Microsoft.Extensions.Logging;

namespace Solsarel.M50.Desktop;


public class AppSettingsRecentFileManager(
    Core.Configuration.ApplicationSettings applicationSettings,
    IFileSystemPathProvider pathProvider,
    ILogger<AppSettingsRecentFileManager> logger) : IRecentFileManager
{
    /// <summary>
    /// Stays null until Initialize first runs; index 0 holds the oldest entry and the last index
    /// holds the newest.
    /// </summary>
    private List<string>? _recentFiles;

    public int MaximumFiles { get; set; } = 10;
    
    public async Task PushRecentFile(string filePath)
    {
        if (_recentFiles == null)
        {
            Initialize();
        }
        
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        // Entries are stored and matched in tokenized form, and the read methods turn them back
        // with GetDeTokenizedPath.
        var tokenizedFilePath = pathProvider.GetTokenizedPath(filePath);

        if (string.Equals(GetMostRecentFile(), tokenizedFilePath, StringComparison.InvariantCultureIgnoreCase))
        {
            // We're trying to re-open the most-recent file. No changes needed.
            return;
        }
        
        var existingEntry = _recentFiles!.FirstOrDefault(f =>
            string.Equals(tokenizedFilePath, f, StringComparison.OrdinalIgnoreCase));

        // A known path is moved rather than duplicated: removing it here lets the Add below put it
        // at the end. For example, pushing a onto [a, b, c] gives [b, c, a], and the count stays
        // the same, so nothing is evicted.
        if (existingEntry != null)
        {
            _recentFiles?.Remove(existingEntry);
        }
        else if (_recentFiles!.Count == MaximumFiles)
        {
            // remove the first entry (e.g. the oldest entry). This keeps the list in "first in, first out" order.
            // The most-recent always goes at the end of the list.
            _recentFiles.RemoveAt(0);
        }
        
        _recentFiles.Add(tokenizedFilePath);
        
        var userConfig = applicationSettings.Get<Configuration.UserConfig>();
        
        // Without a UserConfig the list in memory still changes, but nothing is saved.
        if (userConfig == null)
        {
            return;
        }

        userConfig.RecentParts = _recentFiles.ToArray();

        // A failed save is logged and swallowed, so the caller still completes normally and the
        // change stays in memory.
        try
        {
            await applicationSettings.SaveSettingsAsync();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to save application settings after updating recent files");
        }
    }

    public string? GetMostRecentFile()
    {
        if (_recentFiles == null)
        {
            Initialize();
        }

        return _recentFiles!.Count == 0
            ? null
            : pathProvider.GetDeTokenizedPath(_recentFiles[^1]);
    }

    public string[] GetRecentFiles()
    {
        if (_recentFiles == null)
        {
            Initialize();
        }
        
        return _recentFiles!
            .Select(f => pathProvider.GetDeTokenizedPath(f))
            .ToArray();
    }

    public void RemoveRecentFile(string filePath)
    {
        if (_recentFiles == null)
        {
            Initialize();
        }
        
        var tokenizedPath = pathProvider.GetTokenizedPath(filePath);

        var entryToRemove = 
            _recentFiles!.FirstOrDefault(f => string.Equals(tokenizedPath, f, StringComparison.OrdinalIgnoreCase));

        if (entryToRemove != null)
        {
            _recentFiles?.Remove(entryToRemove);
        }
    }

    private Configuration.UserConfig? GetUserConfig()
    {
        return applicationSettings.Get<Configuration.UserConfig>();
    }
    
    private void Initialize()
    {
        var userConfig =GetUserConfig();
            
        // If the config or its RecentParts array is missing, the list starts empty.
        _recentFiles = new List<string>(MaximumFiles);
        _recentFiles.AddRange(userConfig?.RecentParts ?? []);
    }
}
