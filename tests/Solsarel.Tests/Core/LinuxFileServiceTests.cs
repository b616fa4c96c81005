/*
 * Runs the file service on this instance's temporary root and checks that relative paths are
 * resolved under RootPath for creating, writing, copying, moving, deleting, checking and listing
 * files, and that ShownName turns an absolute path back into one relative to the root.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Files;

namespace Solsarel.Tests.Core;

public sealed class LinuxFileServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("files").FullName;

    [Fact]
    public async Task CopiesMovesAndDeletesByPathsInsideTheRoot()
    {
        var files = new LinuxFileService(NullLogger<LinuxFileService>.Instance) { RootPath = _root };
        files.CreateDirectory("parts");
        await files.WriteAllTextAsync("parts/a.jd2bnd", "bend", Encoding.UTF8);

        files.CopyFile("parts/a.jd2bnd", "parts/b.jd2bnd", false);
        // The target has no folder part, so the file moves to the root itself.
        files.MoveFile("parts/a.jd2bnd", "c.jd2bnd", false);
        files.DeleteFile("parts/b.jd2bnd");

        Assert.Equal("bend", File.ReadAllText(Path.Combine(_root, "c.jd2bnd")));
        Assert.False(files.FileExists("parts/a.jd2bnd"));
        // After the move and the delete, the parts folder holds no file with this extension.
        Assert.Empty(files.EnumerateFiles("parts", ".jd2bnd"));
        Assert.Equal(Path.Combine("parts", "x.jd2bnd"), files.ShownName(Path.Combine(_root, "parts", "x.jd2bnd")));
    }

    public void Dispose() => Directory.Delete(_root, true);
}
