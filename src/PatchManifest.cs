/*
 * Defines the data types of patching: the manifest with its optional launcher update and file
 * list, the plan listing what needs work, and the progress reports raised while a plan is applied.
 */
namespace LanraDor;

public sealed class PatchManifest
{
    public string Version { get; set; } = "";
    public string BaseUrl { get; set; } = "";
    public LauncherUpdate? Launcher { get; set; }
    public List<PatchFile> Files { get; set; } = [];
}

public sealed class LauncherUpdate
{
    public string Version { get; set; } = "";
    public string Path { get; set; } = "DrataZa Launcher.exe";
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class PatchFile
{
    public string Path { get; set; } = "";
    public string? Url { get; set; }
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class PatchPlan
{
    /// <summary>
    /// Only the manifest is set here; LauncherUpdateRequired and MissingOrChangedFiles are filled
    /// afterwards.
    /// </summary>
    public PatchPlan(PatchManifest manifest)
    {
        Manifest = manifest;
    }

    public PatchManifest Manifest { get; }
    /// <summary>
    /// The form reads this flag to log whether a launcher update exists and to decide whether to
    /// start the game after applying.
    /// </summary>
    public bool LauncherUpdateRequired { get; set; }
    public List<PatchFile> MissingOrChangedFiles { get; } = [];
}

public sealed class PatchProgress
{
    /// <summary>
    /// Init-only properties make each report fixed once built, so a report queued with BeginInvoke
    /// can't change before the form applies it.
    /// </summary>
    public string Message { get; init; } = "";
    public string CurrentFile { get; init; } = "";
    public int TotalFiles { get; init; }
    public int CompletedFiles { get; init; }
    /// <summary>
    /// The form rounds and clamps both percentages into 0 to 100 before showing them.
    /// </summary>
    public double CurrentFilePercent { get; init; }
    public double TotalPercent { get; init; }
}
