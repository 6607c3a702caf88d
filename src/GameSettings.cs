/*
 * Loads and saves the game client's display, sound and account settings, kept mostly under one
 * current-user registry key and partly in the client's Settings.ini. Load reads each setting from
 * one of two paired registry names, falling back to the second name and then to a built-in
 * default. Save writes both names of every pair with the same value, so either name reads back
 * alike. The INI helpers touch only integer flags in one section, and writing never creates the
 * INI file.
 */
using Microsoft.Win32;

namespace LanraDor;

public sealed class GameSettings
{
    /// <summary>
    /// Both Load and Save open this key with CreateSubKey, which creates it when it is missing.
    /// </summary>
    private const string RegistryPath = @"Software\Webzen\Mu\Config";
    public bool Windowed { get; set; } = true;
    /// <summary>
    /// Index into ResolutionOptions; Load takes the stored value as is, and only Save clamps it to
    /// 0..8.
    /// </summary>
    public int ResolutionIndex { get; set; } = 1;
    public bool SoundEnabled { get; set; } = true;
    public int VolumeLevel { get; set; } = 5;
    public bool WideScreen { get; set; } = true;
    public string AccountId { get; set; } = "";

    /// <summary>
    /// Nine entries whose Index equals their position, which is why Save clamps ResolutionIndex to
    /// 0..8.
    /// </summary>
    public static IReadOnlyList<ResolutionOption> ResolutionOptions { get; } = new[] {
        new ResolutionOption(0, "640 x 480"),
        new ResolutionOption(1, "800 x 600"),
        new ResolutionOption(2, "1024 x 768"),
        new ResolutionOption(3, "1280 x 1024"),
        new ResolutionOption(4, "1366 x 768"),
        new ResolutionOption(5, "1440 x 900"),
        new ResolutionOption(6, "1600 x 900"),
        new ResolutionOption(7, "1680 x 1050"),
        new ResolutionOption(8, "1920 x 1080")
    };

    public static GameSettings Load(string clientDirectory)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
        // Volume is read first because it supplies the default for both sound flags: with
        // VolumeLevel 0 and neither MusicOnOff nor SoundOnOff present, SoundEnabled comes out
        // false.
        var volume = GetDword(key, "VolumeLevel", 5);
        // WindowMode wins when present; otherwise FullScreenMode is inverted, so a missing or 0
        // FullScreenMode gives windowed. Resolution likewise falls back to DisplayDeviceModeIndex
        // and then 1, and sound is on if either flag is nonzero.
        return new GameSettings
        {
            Windowed = GetDword(key, "WindowMode", GetDword(key, "FullScreenMode", 0) == 0 ? 1 : 0) != 0,
            ResolutionIndex = GetDword(key, "Resolution", GetDword(key, "DisplayDeviceModeIndex", 1)),
            SoundEnabled = GetDword(key, "MusicOnOff", volume > 0 ? 1 : 0) != 0 || GetDword(key, "SoundOnOff", volume > 0 ? 1 : 0) != 0,
            VolumeLevel = Math.Clamp(volume, 0, 10),
            WideScreen = ReadIniBool(Path.Combine(clientDirectory, "Settings.ini"), "Interface", "WideScreen", true),
            AccountId = key?.GetValue("ID") as string ?? ""
        };
    }

    public void Save(string clientDirectory, string gameExecutable)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
        // Clamped to the nine ResolutionOptions, so an index of 12 is stored as 8.
        var resolution = Math.Clamp(ResolutionIndex, 0, 8);
        // Each setting goes to both names of its pair so Load's fallback chain reads the same
        // value whichever name it finds first.
        key.SetValue("WindowMode", Windowed ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("FullScreenMode", Windowed ? 0 : 1, RegistryValueKind.DWord);
        key.SetValue("Resolution", resolution, RegistryValueKind.DWord);
        key.SetValue("DisplayDeviceModeIndex", resolution, RegistryValueKind.DWord);
        key.SetValue("ColorDepth", 1, RegistryValueKind.DWord);
        key.SetValue("DisplayColorBit", 1, RegistryValueKind.DWord);
        // Disabled sound stores volume 0, so the chosen level is lost: after Save with
        // SoundEnabled false, the next Load gives VolumeLevel 0.
        key.SetValue("VolumeLevel", SoundEnabled ? Math.Clamp(VolumeLevel, 0, 10) : 0, RegistryValueKind.DWord);
        key.SetValue("MusicOnOff", SoundEnabled ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("SoundOnOff", SoundEnabled ? 1 : 0, RegistryValueKind.DWord);
        key.SetValue("ID", AccountId.Trim(), RegistryValueKind.String);
        key.SetValue("Exe", Path.Combine(clientDirectory, gameExecutable), RegistryValueKind.String);
        // Both INI keys get the same flag; neither is written when Settings.ini does not exist.
        SaveIniBool(Path.Combine(clientDirectory, "Settings.ini"), "Interface", "WideScreen", WideScreen);
        SaveIniBool(Path.Combine(clientDirectory, "Settings.ini"), "Interface", "WideScreenScale", WideScreen);
    }

    /// <summary>
    /// Accepts DWORD values, which arrive as int, and strings holding an integer; a null key, a
    /// missing name or any other value kind, such as a QWORD arriving as long, yields defaultValue.
    /// </summary>
    private static int GetDword(RegistryKey? key, string name, int defaultValue)
        => key?.GetValue(name) switch
        {
            int value => value,
            string value when int.TryParse(value, out var parsed) => parsed,
            _ => defaultValue
        };

    /// <summary>
    /// Returns the first key in the named section whose value parses as an integer, nonzero meaning
    /// true. The prefix test is refined by an exact compare before '=', so "WideScreenScale = 0"
    /// does not answer for WideScreen; a value like "true" is skipped and the scan continues.
    /// </summary>
    private static bool ReadIniBool(string path, string section, string key, bool defaultValue)
    {
        if (!File.Exists(path)) return defaultValue;
        var inSection = false;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
            {
                // Every header resets inSection, so keys after the next section header are
                // ignored.
                inSection = line.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inSection || !line.StartsWith(key, StringComparison.OrdinalIgnoreCase)) continue;
            var parts = line.Split('=', 2);
            if (parts.Length == 2 && parts[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase) && int.TryParse(parts[1].Trim(), out var value)) return value != 0;
        }
        return defaultValue;
    }

    /// <summary>
    /// Rewrites the first matching key line, inserts the key before the next header when the
    /// section lacks it, or appends at the end; a missing file is left alone.
    /// </summary>
    private static void SaveIniBool(string path, string section, string key, bool enabled)
    {
        if (!File.Exists(path)) return;
        var lines = File.ReadAllLines(path).ToList();
        var inSection = false;
        var written = false;
        var value = enabled ? 1 : 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("[", StringComparison.Ordinal) && trimmed.EndsWith("]", StringComparison.Ordinal))
            {
                if (inSection && !written)
                {
                    // The section ended without the key, so it is inserted as the section's last
                    // line, just before the next header.
                    lines.Insert(i, $"{key} = {value}");
                    written = true;
                    break;
                }
                inSection = trimmed.Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inSection || !trimmed.StartsWith(key, StringComparison.OrdinalIgnoreCase)) continue;
            if (!trimmed.Split('=', 2)[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) continue;
            // Keeps the original key text and indentation up to '=' and replaces only the value,
            // e.g. "  WideScreen=0" becomes "  WideScreen = 1".
            lines[i] = lines[i].Split('=', 2)[0].TrimEnd() + " = " + value;
            written = true;
            break;
        }
        if (!written)
        {
            // Getting here with inSection still true means the section was last in the file, so
            // the key is appended under it; otherwise the section is missing and a new header is
            // added first.
            if (!inSection) lines.Add("[" + section + "]");
            lines.Add($"{key} = {value}");
        }
        File.WriteAllLines(path, lines);
    }
}

public sealed record ResolutionOption(int Index, string Label)
{
    /// <summary>
    /// Returns only the label, so an option displays as "800 x 600" rather than the record's
    /// default member text.
    /// </summary>
    public override string ToString() => Label;
}
