/*
 * Keeps launcher state between runs in launcher.state.json in the client folder; the state holds
 * the date the vote reminder was last shown, so the reminder appears at most once per day.
 */
using System.Text.Json.Serialization;

namespace LanraDor;

public sealed class LauncherState
{
    /// <summary>
    /// Not serialized; Load sets it after reading, so it always names the file that Load read from
    /// or that will be written.
    /// </summary>
    [JsonIgnore]
    public string StatePath { get; private set; } = "";
    public string LastVoteReminderDate { get; set; } = "";

    public static LauncherState Load(string clientDirectory)
    {
        var path = Path.Combine(clientDirectory, "launcher.state.json");
        var state = File.Exists(path)
            ? System.Text.Json.JsonSerializer.Deserialize<LauncherState>(File.ReadAllText(path), Json.Options) ?? new LauncherState()
            : new LauncherState();
        state.StatePath = path;
        return state;
    }

    /// <summary>
    /// Compares against today's date in yyyy-MM-dd form; the empty default matches no date, so the
    /// first check returns true.
    /// </summary>
    public bool ShouldShowVoteReminder(DateOnly today) => !LastVoteReminderDate.Equals(today.ToString("yyyy-MM-dd"), StringComparison.Ordinal);

    public void MarkVoteReminderShown(DateOnly today)
    {
        LastVoteReminderDate = today.ToString("yyyy-MM-dd");
        // Writes the whole state to disk at once, so the date survives a crash or close.
        File.WriteAllText(StatePath, System.Text.Json.JsonSerializer.Serialize(this, Json.Options));
    }
}
