/*
 * Runs a patch check or update without a window when started with --check-only or --update-only,
 * writing the outcome to launcher-test-result.log in the client directory. It loads the launcher
 * config, builds a patch plan, applies it only in update mode, and logs progress messages as they
 * arrive. The exit code is 0 on success and 1 after any exception, whose full text then replaces
 * the log.
 */
namespace LanraDor;

public static class HeadlessRunner
{
    public static bool ShouldRun(string[] args)
        => args.Any(arg => arg.Equals("--check-only", StringComparison.OrdinalIgnoreCase) ||
                           arg.Equals("--update-only", StringComparison.OrdinalIgnoreCase));

    public static async Task<int> RunAsync(string[] args)
    {
        var clientDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var logPath = Path.Combine(clientDirectory, "launcher-test-result.log");
        try
        {
            // Update mode wins when both flags are given.
            var update = args.Any(arg => arg.Equals("--update-only", StringComparison.OrdinalIgnoreCase));
            var config = LauncherConfig.Load(clientDirectory);
            var service = new PatchService();
            var lines = new List<string>
            {
                $"ClientDirectory={clientDirectory}",
                $"ManifestUrl={config.ManifestUrl}",
                $"Mode={(update ? "update" : "check")}"
            };
            service.ProgressChanged += p => lines.Add($"{DateTime.Now:HH:mm:ss} {p.Message} {p.CurrentFile} {p.TotalPercent:0.0}%");
            var plan = await service.BuildPlanAsync(clientDirectory, config, CancellationToken.None);
            lines.Add($"FilesToUpdate={plan.MissingOrChangedFiles.Count}");
            lines.Add($"LauncherUpdateRequired={plan.LauncherUpdateRequired}");
            if (update)
            {
                await service.ApplyPlanAsync(clientDirectory, plan, CancellationToken.None);
                lines.Add("UpdateApplied=1");
            }
            await File.WriteAllLinesAsync(logPath, lines);
            return 0;
        }
        catch (Exception ex)
        {
            await File.WriteAllTextAsync(logPath, ex.ToString());
            return 1;
        }
    }
}
