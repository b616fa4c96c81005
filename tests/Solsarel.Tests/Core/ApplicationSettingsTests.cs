/*
 * Saves typed settings sections to a JSON file and loads them back, and checks recovery when the
 * file is damaged. Each section class carries a JsonBaseType name that becomes its key in the
 * file. Handler builds a file handler on this instance's temporary directory, and Dispose deletes
 * that directory.
 */
using Solsarel.Core.Configuration;
using Solsarel.Core.DependencyInjection;
using Solsarel.Core.Serialize;

namespace Solsarel.Tests.Core;

public sealed class ApplicationSettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("settings").FullName;

    /// <summary>
    /// This name is the key the section is written under, as the file check in the first test
    /// shows.
    /// </summary>
    [JsonBaseType(typeof(IApplicationConfig), "TestPortSection")]
    public class PortSection : IApplicationConfig
    {
        public string PortName { get; set; } = string.Empty;
        public int GetOrder() => 1;
    }

    [JsonBaseType(typeof(IApplicationConfig), "TestUserSection")]
    public class UserSection : IApplicationConfig
    {
        public int Brightness { get; set; }
        public int GetOrder() => 2;
    }

    /// <summary>
    /// Each call returns a new handler on the same file path, so a load reads only what earlier
    /// saves left on disk.
    /// </summary>
    private ApplicationSettingsFileHandler Handler() => new(new ScopedTypeFinder())
    {
        ApplicationSettingsFilePath = Path.Combine(_dir, "appSettings.json")
    };

    [Fact]
    public async Task TwoSectionsAreWrittenUnderTheirNamesAndReadBack()
    {
        var settings = new ApplicationSettings { SaveHandler = Handler() };
        settings.Update(new PortSection { PortName = "/dev/ttyUSB0" });
        settings.Update(new UserSection { Brightness = 80 });
        await settings.SaveSettingsAsync();

        var loaded = Handler().Load();

        Assert.Contains("\"TestUserSection\"", File.ReadAllText(Path.Combine(_dir, "appSettings.json")));
        Assert.Equal("/dev/ttyUSB0", loaded!.Get<PortSection>().PortName);
        Assert.Equal(80, loaded.Get<UserSection>().Brightness);
    }

    [Fact]
    public void DamagedFileIsRecoveredFromThePreviousCopyWithANote()
    {
        var handler = Handler();
        // Two saves leave a previous copy that holds Brightness 40, which is the value the load
        // falls back to.
        handler.Save(new ApplicationSettings([new UserSection { Brightness = 40 }]));
        handler.Save(new ApplicationSettings([new UserSection { Brightness = 60 }]));
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(handler.ApplicationSettingsFilePath, "{ \"TestUserSection\": {");

        var loaded = handler.Load();

        Assert.NotNull(handler.Recovery);
        Assert.Equal(40, loaded!.Get<UserSection>().Brightness);
        // The unreadable file is kept beside the settings file under the suffix ".damaged".
        Assert.True(File.Exists(handler.ApplicationSettingsFilePath + ".damaged"));
    }

    public void Dispose() => Directory.Delete(_dir, true);
}
