using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Solsarel.Core.DependencyInjection;
using Solsarel.Core.Files;
using Solsarel.Core.Serialize;

namespace Solsarel.Core.Configuration;

/// <summary>
/// Reads and writes the settings file: one JSON object holding each section under its
/// JsonBaseType name, for example { "UpdateConfig": { ... }, "SerialConfig": { ... } }. Each save
/// keeps the previous file as a ".bak" copy, which Load falls back to when the file is damaged.
/// </summary>
public class ApplicationSettingsFileHandler
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly ITypeFinder _typeFinder;
    private Dictionary<string, Type>? _sectionTypes;

    public ApplicationSettingsFileHandler(ITypeFinder typeFinder)
    {
        _typeFinder = typeFinder;
    }

    public string ApplicationSettingsFilePath { get; set; } = "appSettings.json";

    /// <summary>
    /// Set by Load when the file was damaged: says what was done about it. Null after a clean
    /// load.
    /// </summary>
    public string? Recovery { get; private set; }

    private string BackupPath => ApplicationSettingsFilePath + ".bak";

    /// <summary>
    /// Returns null when there is no file, or when it is damaged and no readable backup exists;
    /// the caller then starts from defaults. Sections that cannot be read are left out, so the
    /// caller fills them with defaults too.
    /// </summary>
    public ApplicationSettings? Load()
    {
        Recovery = null;
        var path = ApplicationSettingsFilePath;
        if (!File.Exists(path))
            return null;

        var settings = Read(path, out var damagedSections, out var error);
        if (settings != null && damagedSections.Count == 0)
            return settings;

        // The damaged file is kept beside the new one so nothing is lost.
        var damagedCopy = path + ".damaged";
        File.Copy(path, damagedCopy, true);

        if (settings == null)
        {
            List<string> backupDamaged = [];
            var backup = File.Exists(BackupPath) ? Read(BackupPath, out backupDamaged, out _) : null;
            if (backup != null && backupDamaged.Count == 0)
            {
                Recovery = $"{Path.GetFileName(path)} could not be read ({error}); the previous copy was used. " +
                           $"The damaged file was kept as {damagedCopy}.";
                return backup;
            }

            Recovery = $"{Path.GetFileName(path)} could not be read ({error}); default settings are used. " +
                       $"The damaged file was kept as {damagedCopy}.";
            return null;
        }

        Recovery = $"Settings sections {string.Join(", ", damagedSections)} in {Path.GetFileName(path)} could not be read; " +
                   $"their defaults are used. The damaged file was kept as {damagedCopy}.";
        return settings;
    }

    public void Save(ApplicationSettings settings)
    {
        SafeFile.WriteAllText(ApplicationSettingsFilePath, Serialize(settings), Encoding.UTF8, BackupPathIfExists());
    }

    public virtual Task SaveAsync(ApplicationSettings item, string? path = null)
    {
        path ??= ApplicationSettingsFilePath;
        return SafeFile.WriteAllTextAsync(path, Serialize(item), Encoding.UTF8,
            path == ApplicationSettingsFilePath ? BackupPathIfExists() : null);
    }

    private string? BackupPathIfExists() => File.Exists(ApplicationSettingsFilePath) ? BackupPath : null;

    private string Serialize(ApplicationSettings settings)
    {
        var root = new JsonObject();
        foreach (var section in settings.Sections)
        {
            root[SectionName(section.GetType())] = JsonSerializer.SerializeToNode(section, section.GetType(), JsonOptions);
        }

        return root.ToJsonString(JsonOptions);
    }

    private ApplicationSettings? Read(string path, out List<string> damagedSections, out string? error)
    {
        damagedSections = [];
        error = null;
        JsonObject? root;
        try
        {
            root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch (JsonException ex)
        {
            error = ex.Message;
            return null;
        }

        if (root == null)
        {
            error = "it holds no JSON object";
            return null;
        }

        var settings = new ApplicationSettings();
        var types = SectionTypes();
        foreach (var (name, node) in root)
        {
            // Sections of types this program does not have are dropped.
            if (!types.TryGetValue(name, out var type))
                continue;
            try
            {
                if (node?.Deserialize(type, JsonOptions) is IApplicationConfig section)
                    settings.Update(section);
                else
                    damagedSections.Add(name);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
            {
                damagedSections.Add(name);
            }
        }

        return settings;
    }

    private Dictionary<string, Type> SectionTypes()
    {
        return _sectionTypes ??= _typeFinder.Find<IApplicationConfig>()
            .ToDictionary(SectionName, t => t);
    }

    /// <summary>
    /// The JsonBaseType discriminator, or the class name for a section without the attribute.
    /// </summary>
    private static string SectionName(Type type)
    {
        var attribute = type.GetCustomAttributes<JsonBaseTypeAttribute>()
            .FirstOrDefault(a => a.BaseType == typeof(IApplicationConfig));
        return attribute?.Discriminator ?? type.Name;
    }
}
