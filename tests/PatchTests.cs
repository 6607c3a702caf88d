/*
 * Each test starts an HttpListener on a free loopback port that serves byte arrays from _served,
 * looked up by URL path. It also writes a launcher.config.json in the output folder that points
 * ManifestUrl at that listener. A test publishes a manifest with Serve, puts files under
 * patch-test, runs HeadlessRunner with a flag, and then checks the exit code, the lines in the log
 * and the files on disk. xUnit runs the tests of one class one at a time, which these shared paths
 * depend on.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LanraDor;
using Xunit;

/// <summary>
/// Runs HeadlessRunner as the program does: the client folder is the folder it runs from, here the
/// test output folder, and the patch server is an HttpListener on 127.0.0.1.
/// </summary>
public sealed class PatchTests : IDisposable
{
    /// <summary>
    /// Trimmed so that the "started in" text checked in the StartGame test matches the folder path
    /// without a trailing separator.
    /// </summary>
    private static readonly string Client = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    private readonly string _data = Path.Combine(Client, "patch-test");
    private readonly string _log = Path.Combine(Client, "launcher-test-result.log");
    private readonly HttpListener _server = new();
    private readonly Dictionary<string, byte[]> _served = new();
    private readonly string _url;

    public PatchTests()
    {
        // Binding to port 0 lets the system pick a free port. The port is read, then the probe is
        // released so the HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _server.Prefixes.Add(_url);
        _server.Start();
        // Discarded on purpose: the serving loop keeps running in the background until Dispose
        // closes the listener.
        _ = ServeAsync();
        Directory.CreateDirectory(_data);
        // Only ManifestUrl is set here; every other setting comes from LauncherConfig's defaults.
        File.WriteAllText(Path.Combine(Client, "launcher.config.json"), $"{{ \"ManifestUrl\": \"{_url}manifest.json\" }}");
    }

    public void Dispose()
    {
        _server.Close();
        Directory.Delete(_data, true);
        File.Delete(Path.Combine(Client, "launcher.config.json"));
        File.Delete(Path.Combine(Client, "main-started.log"));
    }

    [Fact]
    public async Task CheckOnlyLogsThePlanAndChangesNoFile()
    {
        // Both manifest entries differ from disk: missing.dat is absent and changed.dat holds
        // "old". So the plan has two files.
        Serve(GameFiles());
        File.WriteAllText(Path.Combine(_data, "changed.dat"), "old");

        Assert.Equal(0, await HeadlessRunner.RunAsync(["--check-only"]));

        var log = File.ReadAllLines(_log);
        Assert.Contains("FilesToUpdate=2", log);
        Assert.Contains("LauncherUpdateRequired=False", log);
        // A check alone must not download or rewrite anything.
        Assert.False(File.Exists(Path.Combine(_data, "missing.dat")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(_data, "changed.dat")));
    }

    [Fact]
    public async Task UpdateOnlyFetchesMissingAndChangedFilesByUrlOrBaseUrl()
    {
        // missing.dat is fetched from its own Url, /files/missing. changed.dat has no Url, so it
        // is fetched from BaseUrl plus its path, /patch/patch-test/changed.dat.
        Serve(GameFiles());
        File.WriteAllText(Path.Combine(_data, "changed.dat"), "old");

        Assert.Equal(0, await HeadlessRunner.RunAsync(["--update-only"]));

        Assert.Contains("UpdateApplied=1", File.ReadAllLines(_log));
        Assert.Equal("missing file", File.ReadAllText(Path.Combine(_data, "missing.dat")));
        Assert.Equal("changed file", File.ReadAllText(Path.Combine(_data, "changed.dat")));
        // A second check finds both files matching their hashes.
        Assert.Equal(0, await HeadlessRunner.RunAsync(["--check-only"]));
        Assert.Contains("FilesToUpdate=0", File.ReadAllLines(_log));
    }

    [Fact]
    public async Task DownloadThatDoesNotMatchItsHashFailsTheRunAndKeepsTheOldCopy()
    {
        Serve(GameFiles());
        // The manifest still carries the hash of "changed file", so the served "tampered" body
        // fails verification. The run exits with 1 and the old content stays.
        _served["/patch/patch-test/changed.dat"] = Encoding.UTF8.GetBytes("tampered");
        File.WriteAllText(Path.Combine(_data, "changed.dat"), "old");

        Assert.Equal(1, await HeadlessRunner.RunAsync(["--update-only"]));

        var log = File.ReadAllText(_log);
        Assert.Contains("InvalidDataException", log);
        Assert.Contains("patch-test/changed.dat", log);
        Assert.Equal("old", File.ReadAllText(Path.Combine(_data, "changed.dat")));
    }

    [Fact]
    public async Task NewerLauncherIsFetchedAndItsVersionRecorded()
    {
        var launcher = Encoding.UTF8.GetBytes("new launcher");
        _served["/launcher"] = launcher;
        // A manifest with no files, only a launcher entry whose version must be newer than the one
        // the config holds.
        Serve(new PatchManifest
        {
            Launcher = new LauncherUpdate { Version = "1.10.0", Path = "patch-test/DrataZa Launcher.exe", Url = _url + "launcher", Sha256 = Sha256(launcher) }
        });
        File.WriteAllText(Path.Combine(_data, "DrataZa Launcher.exe"), "old launcher");

        Assert.Equal(0, await HeadlessRunner.RunAsync(["--update-only"]));

        Assert.Contains("LauncherUpdateRequired=True", File.ReadAllLines(_log));
        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(_data, "DrataZa Launcher.exe")));
        // The previous launcher is kept beside the new one under the .old name.
        Assert.Equal("old launcher", File.ReadAllText(Path.Combine(_data, "DrataZa Launcher.exe.old")));
        Assert.Equal("1.10.0", LauncherConfig.Load(Client).LauncherVersion);
        Assert.Equal(0, await HeadlessRunner.RunAsync(["--check-only"]));
        Assert.Contains("LauncherUpdateRequired=False", File.ReadAllLines(_log));
    }

    [Fact]
    public async Task StartGameStartsTheConfiguredExecutableInTheClientFolder()
    {
        var started = Path.Combine(Client, "main-started.log");
        var service = new PatchService();

        service.StartGame(Client, LauncherConfig.Load(Client));

        // The game starts asynchronously, so this polls for its marker file for up to 50 × 100 ms
        // = 5 seconds.
        for (var i = 0; i < 50 && !File.Exists(started); i++) await Task.Delay(100);
        Assert.Contains($"started in {Client}", File.ReadAllText(started));
        var error = Assert.Throws<FileNotFoundException>(() => service.StartGame(Client, new LauncherConfig { GameExecutable = "Missing.exe" }));
        Assert.Contains("Missing.exe", error.Message);
    }

    /// <summary>
    /// Puts both bodies on the server and returns a manifest for them. The second hash is
    /// uppercased to exercise the case-insensitive comparison.
    /// </summary>
    private PatchManifest GameFiles()
    {
        var missing = Encoding.UTF8.GetBytes("missing file");
        var changed = Encoding.UTF8.GetBytes("changed file");
        _served["/files/missing"] = missing;
        _served["/patch/patch-test/changed.dat"] = changed;
        return new PatchManifest
        {
            BaseUrl = _url + "patch",
            Files =
            [
                new PatchFile { Path = "patch-test/missing.dat", Url = _url + "files/missing", Size = missing.Length, Sha256 = Sha256(missing) },
                new PatchFile { Path = "patch-test/changed.dat", Size = changed.Length, Sha256 = Sha256(changed).ToUpperInvariant() }
            ]
        };
    }

    /// <summary>
    /// Replaces whatever manifest.json a test served before.
    /// </summary>
    private void Serve(PatchManifest manifest) => _served["/manifest.json"] = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(manifest, Json.Options));

    private static string Sha256(byte[] content)
    {
        using var hash = SHA256.Create();
        return BitConverter.ToString(hash.ComputeHash(content)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Answers one request at a time until the listener closes. GetContextAsync throws on close,
    /// and that exception ends the loop quietly only when the listener has stopped.
    /// </summary>
    private async Task ServeAsync()
    {
        while (_server.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _server.GetContextAsync();
            }
            catch (Exception) when (!_server.IsListening)
            {
                return;
            }

            if (_served.TryGetValue(context.Request.Url.AbsolutePath, out var body))
            {
                await context.Response.OutputStream.WriteAsync(body, 0, body.Length);
            }
            else
            {
                // Any path not in _served gets a 404 with an empty body.
                context.Response.StatusCode = 404;
            }

            // Closing the response sends it to the client.
            context.Response.Close();
        }
    }
}
