/*
 * Holds launcher settings stored as indented JSON in launcher.config.json in the client directory;
 * Load reads the file or, when it is missing, creates the directory and writes the defaults, then
 * remembers the path so Save can write back to it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LanraDor;

public sealed class LauncherConfig
{
    public string ManifestUrl { get; set; } = "http://game-server.example/patch/manifest.json";
    public string GameExecutable { get; set; } = "Main.exe";
    public string LauncherVersion { get; set; } = "1.0.0";
    public bool VoteReminderEnabled { get; set; } = true;
    public string VoteUrl { get; set; } = "http://game-server.example/vote";
    public string VoteMessage { get; set; } = "Do not forget to vote today.\r\n\r\nOpen the voting page now?";

    /// <summary>
    /// Excluded from JSON and set only by Load, so a config created with new has a blank path and
    /// Save does nothing.
    /// </summary>
    [JsonIgnore]
    public string ConfigPath { get; private set; } = "";

    public static LauncherConfig Load(string clientDirectory)
    {
        var path = Path.Combine(clientDirectory, "launcher.config.json");
        LauncherConfig config;
        if (File.Exists(path))
        {
            // A file holding the JSON literal null deserializes to null and falls back to defaults
            // without rewriting the file.
            config = JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(path), Json.Options) ?? new();
        }
        else
        {
            config = new LauncherConfig();
            Directory.CreateDirectory(clientDirectory);
            File.WriteAllText(path, JsonSerializer.Serialize(config, Json.Options));
        }
        config.ConfigPath = path;
        return config;
    }

    public void Save()
    {
        if (string.IsNullOrWhiteSpace(ConfigPath)) return;
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, Json.Options));
    }
}

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}
