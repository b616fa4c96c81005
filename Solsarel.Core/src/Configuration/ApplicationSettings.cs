namespace Solsarel.Core.Configuration;

/// <summary>
/// The application's settings, one section per IApplicationConfig type. Changes stay in memory
/// until SaveSettingsAsync writes them through the SaveHandler.
/// </summary>
public class ApplicationSettings
{
    private readonly Dictionary<Type, IApplicationConfig> _sections = new();

    public ApplicationSettings(IEnumerable<IApplicationConfig>? sections = null)
    {
        foreach (var section in sections ?? [])
        {
            Update(section);
        }
    }

    /// <summary>
    /// Attached after loading; without it SaveSettingsAsync does nothing.
    /// </summary>
    public ApplicationSettingsFileHandler? SaveHandler { get; set; }

    public IReadOnlyList<IApplicationConfig> Sections
    {
        get
        {
            lock (_sections)
            {
                return _sections.Values.OrderBy(s => s.GetOrder()).ToList();
            }
        }
    }

    /// <summary>
    /// Returns null when no section of that type is held.
    /// </summary>
    public T Get<T>() where T : class, IApplicationConfig
    {
        lock (_sections)
        {
            return _sections.TryGetValue(typeof(T), out var section) ? (T)section : null!;
        }
    }

    /// <summary>
    /// Adds the section or replaces the one of the same type.
    /// </summary>
    public void Update(IApplicationConfig section)
    {
        lock (_sections)
        {
            _sections[section.GetType()] = section;
        }
    }

    public Task SaveSettingsAsync() => SaveHandler?.SaveAsync(this) ?? Task.CompletedTask;
}
