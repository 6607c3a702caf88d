/*
 * Reads a JSON patch manifest over HTTP and hashes each listed file under the client folder. Files
 * whose size or SHA-256 differ go into a PatchPlan, which also records whether the manifest names
 * a newer launcher version. ApplyPlanAsync works only from a plan made by BuildPlanAsync: it
 * downloads each entry to a ".download" file beside its target, checks the hash, then swaps it in,
 * and does the launcher last. Every request goes through one shared HttpClient, and all progress
 * goes out through Report.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LanraDor;

/// <summary>
/// Compares the patch manifest with the client folder, downloads what differs and starts the game.
/// Work continues off the calling thread, so ProgressChanged may be raised from a pool thread.
/// </summary>
public sealed class PatchService
{
    /// <summary>
    /// Static, so every PatchService instance reuses the same client and its connections instead of
    /// opening new ones per request.
    /// </summary>
    private static readonly HttpClient Http = new();

    public event Action<PatchProgress>? ProgressChanged;

    public async Task<PatchPlan> BuildPlanAsync(string clientDirectory, LauncherConfig config, CancellationToken token)
    {
        Report("Reading manifest", config.ManifestUrl, 0, 0, 0, 0);
        using var response = await Http.GetAsync(config.ManifestUrl, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        // Deserialize returns null when the body is the JSON literal null, and that case becomes
        // an exception here.
        var manifest = JsonSerializer.Deserialize<PatchManifest>(json, Json.Options) ?? throw new InvalidDataException($"The manifest at {config.ManifestUrl} is empty.");
        var plan = new PatchPlan(manifest)
        {
            LauncherUpdateRequired = manifest.Launcher is { } launcher && Version.Parse(launcher.Version) > Version.Parse(config.LauncherVersion)
        };

        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            // Overall percent is files checked so far over the total. With 4 files, i = 1 gives
            // 25. An empty file list skips the loop, so there is no division by zero.
            Report("", file.Path, i, manifest.Files.Count, 0, 100.0 * i / manifest.Files.Count);
            // The manifest size is passed here, so a file of the wrong length fails at once
            // without being hashed.
            if (!await MatchesAsync(Path.Combine(clientDirectory, file.Path), file.Size, file.Sha256, token).ConfigureAwait(false))
            {
                plan.MissingOrChangedFiles.Add(file);
            }
        }

        Report("Check complete", "", manifest.Files.Count, manifest.Files.Count, 100, 100);
        return plan;
    }

    public async Task ApplyPlanAsync(string clientDirectory, PatchPlan plan, CancellationToken token)
    {
        var files = plan.MissingOrChangedFiles;
        // The launcher counts as one extra step. With 2 files and a launcher, total is 3, and the
        // launcher downloads as index 2, covering roughly 66.7 to 100 percent.
        var total = files.Count + (plan.LauncherUpdateRequired ? 1 : 0);
        for (var i = 0; i < files.Count; i++)
        {
            var file = files[i];
            var target = Path.Combine(clientDirectory, file.Path);
            var temp = await DownloadAsync(file.Url, plan.Manifest.BaseUrl, file.Path, file.Sha256, target, i, total, token).ConfigureAwait(false);
            // File.Move will not overwrite, so the old file is deleted first (File.Delete does
            // nothing when the file is absent). Files are replaced one at a time, so a failed
            // download leaves earlier files updated and later ones untouched.
            File.Delete(target);
            File.Move(temp, target);
        }

        if (plan.LauncherUpdateRequired)
        {
            // This cannot be null here, because LauncherUpdateRequired is only true when Launcher
            // is set.
            var launcher = plan.Manifest.Launcher!;
            var target = Path.Combine(clientDirectory, launcher.Path);
            var temp = await DownloadAsync(launcher.Url, plan.Manifest.BaseUrl, launcher.Path, launcher.Sha256, target, files.Count, total, token).ConfigureAwait(false);
            // A running exe cannot be overwritten on Windows, but it can be renamed.
            var previous = target + ".old";
            // Clears any .old left by an earlier update, since the rename below cannot overwrite
            // it.
            File.Delete(previous);
            // On a first install there is no launcher to move aside.
            if (File.Exists(target))
            {
                File.Move(target, previous);
            }

            File.Move(temp, target);
            // Records the new version in the saved config so the next BuildPlanAsync no longer
            // asks for a launcher update.
            var config = LauncherConfig.Load(clientDirectory);
            config.LauncherVersion = launcher.Version;
            config.Save();
        }

        Report("Update complete", "", total, total, 100, 100);
    }

    public void StartGame(string clientDirectory, LauncherConfig config)
    {
        var path = Path.Combine(clientDirectory, config.GameExecutable);
        if (!File.Exists(path))
        {
            // Thrown before any process is started, naming both the executable and the folder.
            throw new FileNotFoundException($"{config.GameExecutable} was not found in {clientDirectory}.", path);
        }

        // WorkingDirectory makes relative paths inside the game resolve against the client folder.
        // With UseShellExecute false, the file is started directly as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = path,
            WorkingDirectory = clientDirectory,
            UseShellExecute = false
        });
    }

    /// <summary>
    /// Downloads to a temporary file beside the target and returns its path once its SHA-256
    /// matches; on a mismatch the temporary file is removed and the target is left as it was.
    /// </summary>
    private async Task<string> DownloadAsync(string? url, string baseUrl, string path, string sha256, string target, int index, int total, CancellationToken token)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            url = baseUrl.TrimEnd('/') + "/" + path.Replace('\\', '/').TrimStart('/');
        }

        Report("Downloading", path, index, total, 0, 100.0 * index / total);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var temp = target + ".download";
        // ResponseHeadersRead returns once the headers arrive, so the body is streamed and
        // per-file progress can be reported while it downloads.
        using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            // Without a Content-Length header this is 0, and per-file percent then stays at 0
            // throughout.
            var length = response.Content.Headers.ContentLength ?? 0;
            using var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            // File.Create truncates any .download left behind by an earlier failed run.
            using var output = File.Create(temp);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer, 0, read, token).ConfigureAwait(false);
                received += read;
                var percent = length > 0 ? 100.0 * received / length : 0;
                // The overall figure adds the file's share to the finished steps. With index 1,
                // total 4 and the file at 50 percent, it is (100 + 50) / 4 = 37.5.
                Report("", path, index, total, percent, (100.0 * index + percent) / total);
            }
        }

        // The using block above has already closed the output stream, so the file is complete and
        // unlocked before it is hashed. Size is not checked here, only the hash.
        if (!await MatchesAsync(temp, null, sha256, token).ConfigureAwait(false))
        {
            File.Delete(temp);
            throw new InvalidDataException($"{path} does not match its SHA-256 from the manifest.");
        }

        return temp;
    }

    /// <summary>
    /// True when the file exists, has the given size (when one is given) and its SHA-256, as hex in
    /// either case, is the expected one.
    /// </summary>
    private static async Task<bool> MatchesAsync(string path, long? size, string sha256, CancellationToken token)
    {
        var info = new FileInfo(path);
        // The existence and size checks come first, so a missing or wrong-length file is never
        // read.
        if (!info.Exists || (size is { } expected && info.Length != expected))
        {
            return false;
        }

        using var hash = SHA256.Create();
        using var stream = info.OpenRead();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
        {
            hash.TransformBlock(buffer, 0, read, null, 0);
        }

        // Finishing with an empty final block completes the digest; hash.Hash is only valid after
        // this call.
        hash.TransformFinalBlock(buffer, 0, 0);
        // BitConverter gives uppercase pairs such as "AB-CD"; with the dashes removed and case
        // ignored, the manifest may list the hash in either case.
        return BitConverter.ToString(hash.Hash).Replace("-", "").Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// With no subscribers, nothing happens. Calls with an empty message are the per-file ticks
    /// between the named stages.
    /// </summary>
    private void Report(string message, string file, int completed, int total, double filePercent, double totalPercent)
        => ProgressChanged?.Invoke(new PatchProgress
        {
            Message = message,
            CurrentFile = file,
            CompletedFiles = completed,
            TotalFiles = total,
            CurrentFilePercent = filePercent,
            TotalPercent = totalPercent
        });
}
