/*
 * Tests version checking, version ignoring and download checksum verification against a local HTTP
 * server. The constructor starts an HttpListener on a free loopback port. A background loop serves
 * the bytes registered in _served under a request's absolute path and answers 404 for anything
 * else. Each test fills _served before calling the manager, which comes from a helper pointed at
 * that server's "/dist/" root. Dispose closes the listener, which ends the serving loop, and then
 * deletes the temporary directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Solsarel.Core.Configuration;
using Solsarel.Core.Files;
using Solsarel.Core.Updates;
using Solsarel.Core.Updates.Maintenance;

namespace Solsarel.Tests.Updates;

public sealed class UpdateManagerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("updates").FullName;
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly HttpListener _listener = new();
    private readonly string _url;

    private sealed class Version100 : IApplicationVersion
    {
        public string ApplicationVersion => "1.0.0";
    }

    public UpdateManagerTests()
    {
        // Binding to port 0 lets the OS pick a free port, which is read and then released for
        // HttpListener to use.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = $"http://127.0.0.1:{port}";
        // HttpListener prefixes must end with a slash.
        _listener.Prefixes.Add(_url + "/");
        _listener.Start();
        // The discarded task keeps serving until the listener stops listening.
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Matching uses only the absolute path, e.g. "/dist/dist.json", so query strings are
            // ignored.
            if (_served.TryGetValue(context.Request.Url!.AbsolutePath, out var body))
            {
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            // Closing the response sends it and frees the connection for the next request.
            context.Response.Close();
        }
    }

    /// <summary>
    /// Version100 reports 1.0.0 as the running version, and downloads land under the test's
    /// temporary directory.
    /// </summary>
    private UpdateManager Manager(ApplicationSettings settings) => new(
        settings, new Version100(), new HttpClient(), new LinuxFileService(NullLogger<LinuxFileService>.Instance),
        null!, null!, [], null!, NullLogger<UpdateManager>.Instance, null!, null!)
    {
        UpdateServerUrl = _url,
        UpdateServerRootPath = "/dist/",
        ApplicationId = "m50_hmi",
        DistributionFileName = "dist.json",
        DownloadDirectory = Path.Combine(_dir, "downloads")
    };

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON and interpolates {{...}}, so
    /// Entry("m50_hmi", "1.3.0") gives fileName "m50_1.3.0.deb", sha256 "00" and size 1.
    /// </summary>
    private static string Entry(string app, string version, string sha = "00", long size = 1) =>
        $$"""{"applicationId":"{{app}}","version":"{{version}}","fileName":"m50_{{version}}.deb","description":"","sha256":"{{sha}}","size":{{size}}}""";

    [Fact]
    public async Task Check_finds_the_newest_version_and_skips_an_ignored_one()
    {
        // The entries are unordered, and other_app's 9.0.0 would be picked if entries were not
        // filtered by applicationId.
        _served["/dist/dist.json"] = Encoding.UTF8.GetBytes(
            "[" + string.Join(",", Entry("m50_hmi", "1.1.0"), Entry("m50_hmi", "1.3.0"), Entry("m50_hmi", "0.9.0"),
                Entry("other_app", "9.0.0")) + "]");
        var manager = Manager(new ApplicationSettings());

        Assert.Equal("1.3.0", (await manager.CheckForUpdates())?.Version);

        await manager.IgnoreVersion("1.3.0");
        // With 1.3.0 ignored, the next newest entry for m50_hmi is 1.1.0.
        Assert.Equal("1.1.0", (await manager.CheckForUpdates())?.Version);
    }

    [Fact]
    public async Task A_download_whose_checksum_does_not_match_is_refused()
    {
        var package = Encoding.UTF8.GetBytes("not really a debian package");
        _served["/dist/m50_2.0.0.deb"] = package;
        var manager = Manager(new ApplicationSettings([new UpdateConfig()]));
        var good = new UpdateDescription
        {
            ApplicationId = "m50_hmi", Version = "2.0.0", FileName = "m50_2.0.0.deb", Description = "",
            SHA256 = Convert.ToHexString(SHA256.HashData(package)), Size = package.Length
        };

        var path = await manager.DownloadUpdate(good);

        Assert.NotNull(path);
        Assert.True(manager.VerifyUpdate(path, good));
        // The with expression copies the record and changes only the hash, so the same file now
        // fails verification.
        Assert.False(manager.VerifyUpdate(path, good with { SHA256 = Convert.ToHexString(SHA256.HashData([1, 2, 3])) }));
    }

    public void Dispose()
    {
        _listener.Close();
        Directory.Delete(_dir, true);
    }
}
