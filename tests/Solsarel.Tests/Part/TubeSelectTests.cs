/*
 * Runs Part > Browse on the fixture. NewFileCommand asks for a name, which PartDialogs answers
 * with "Bracket", and creates the part. After a bend is added, the first grid row is loaded. The
 * result is a new Tube object read from programs/Bracket.jd2bnd that carries the bend. RecentFiles
 * records every push, so the test can check that both creating and loading add the path.
 */
using Avalonia.Headless.XUnit;
using Solsarel.Core.Files;
using Solsarel.Gui.Avalonia.Files;
using Solsarel.Gui.Avalonia.SingleWindowApplication;
using Solsarel.M50.Desktop.Tech;
using Solsarel.Tests.Library;

namespace Solsarel.Tests.Part;

public class TubeSelectTests
{
    /// <summary>
    /// Keeps pushes in order, duplicates included, so the test can count them. The most recent file
    /// is the last one pushed.
    /// </summary>
    sealed class RecentFiles : IRecentFileManager
    {
        public List<string> Pushed { get; } = [];
        public int MaximumFiles { get; set; } = 10;
        public Task PushRecentFile(string filePath) { Pushed.Add(filePath); return Task.CompletedTask; }
        public string? GetMostRecentFile() => Pushed.LastOrDefault();
        public string[] GetRecentFiles() => [.. Pushed];
        public void RemoveRecentFile(string filePath) => Pushed.Remove(filePath);
    }

    [AvaloniaFact]
    public async Task Part_created_in_Browse_is_saved_with_its_changes_and_loads_back_from_its_file()
    {
        using var part = await PartFixture.StartAsync();
        // A subfolder of its own, so the browse grid lists only the file this test creates.
        var programs = Directory.CreateDirectory(Path.Combine(part.Directory, "programs")).FullName;
        var recent = new RecentFiles();
        var browse = new TubeSelectVm(part.TubeController, part.FileService, part.TubeFiles, new PartDialogs("Bracket"),
            new Factory<SingleVirtualKeyboardEntryDialogVm>(() => new()),
            new Factory<DirectoryDialogVm>(() => new(part.FileService)), recent) { LocalProgramsRootDirectoryPath = programs };
        await browse.OnActivatedAsync();

        await browse.NewFileCommand.ExecuteAsync(null);
        var created = part.TubeController.ActiveState.Tube!;
        Assert.Equal("Bracket", created.Name);
        part.TubeController.AddNewBendToActiveTube(new TubeBend { BendNumber = 1, BendAngleDegrees = 45 });

        // Row 0 is the only file in the programs folder: the part just created.
        browse.FileFilter.FilesGridSource.RowSelection!.Select(0);
        await browse.LoadFileCommand.ExecuteAsync(null);

        var loaded = part.TubeController.ActiveState.Tube!;
        // A different object proves the part was read back from disk rather than reused from
        // memory.
        Assert.NotSame(created, loaded);
        Assert.Equal(Path.Combine(programs, "Bracket.jd2bnd"), loaded.FileInfo!.FullName);
        Assert.Equal([45.0], loaded.Bends.Select(b => b.BendAngleDegrees));
        // Made and loaded: both go on the recent list the start reads.
        Assert.Equal([loaded.FileInfo.FullName, loaded.FileInfo.FullName], recent.Pushed);
    }
}
