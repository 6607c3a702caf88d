/*
 * Each test works in a fresh folder named by a GUID under the temp path, and Dispose deletes it.
 * The tests save and reload GameSettings, LauncherState and LauncherConfig through their files and
 * check what comes back.
 */
using LanraDor;
using Xunit;

public sealed class SettingsTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public SettingsTests() => Directory.CreateDirectory(_folder);

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void GameSettingsAreSavedAndReadBack()
    {
        var ini = Path.Combine(_folder, "Settings.ini");
        File.WriteAllLines(ini, ["[Interface]", "WideScreen = 0", "WideScreenScale=0"]);
        // AccountId has surrounding spaces, and the test expects them trimmed on load.
        var settings = new GameSettings { Windowed = false, ResolutionIndex = 12, SoundEnabled = true, VolumeLevel = 7, WideScreen = true, AccountId = " hero " };

        settings.Save(_folder, "Main.exe");
        var loaded = GameSettings.Load(_folder);

        Assert.False(loaded.Windowed);
        Assert.Equal(8, loaded.ResolutionIndex);
        Assert.True(loaded.SoundEnabled);
        Assert.Equal(7, loaded.VolumeLevel);
        Assert.True(loaded.WideScreen);
        Assert.Equal("hero", loaded.AccountId);
        // The test expects the Interface keys rewritten as "Key = value" with spaces, and
        // WideScreenScale to follow WideScreen.
        Assert.Equal(["[Interface]", "WideScreen = 1", "WideScreenScale = 1"], File.ReadAllLines(ini));
    }

    [Fact]
    public void SettingsIniIsReadAndWrittenByExactKeyInItsSection()
    {
        var ini = Path.Combine(_folder, "Settings.ini");
        File.WriteAllLines(ini, ["[Interface]", "WideScreenScale = 1", "WideScreen = 0", "[Other]", "WideScreen = 1"]);

        // WideScreen must be read only from its exact key in [Interface], not from WideScreenScale
        // or from [Other].
        Assert.False(GameSettings.Load(_folder).WideScreen);

        File.WriteAllLines(ini, ["[Interface]", "WideScreen = 0", "[Other]", "X = 1"]);
        new GameSettings { WideScreen = true }.Save(_folder, "Main.exe");
        // Keys missing from [Interface] are added inside that section, and other sections are
        // kept.
        Assert.Equal(["[Interface]", "WideScreen = 1", "WideScreenScale = 1", "[Other]", "X = 1"], File.ReadAllLines(ini));

        File.WriteAllLines(ini, ["[Other]", "X = 1"]);
        new GameSettings { WideScreen = false }.Save(_folder, "Main.exe");
        // When [Interface] is absent, it is appended after the existing sections.
        Assert.Equal(["[Other]", "X = 1", "[Interface]", "WideScreen = 0", "WideScreenScale = 0"], File.ReadAllLines(ini));
    }

    [Fact]
    public void NoSettingsIniIsMadeWhereThereWasNone()
    {
        new GameSettings { SoundEnabled = false, VolumeLevel = 7 }.Save(_folder, "Main.exe");

        var loaded = GameSettings.Load(_folder);
        Assert.False(File.Exists(Path.Combine(_folder, "Settings.ini")));
        Assert.False(loaded.SoundEnabled);
        // Without a Settings.ini the volume does not come back, and Save must not create the file.
        Assert.Equal(0, loaded.VolumeLevel);
    }

    [Fact]
    public void VoteReminderShowsOnceADay()
    {
        // DateOnly keeps only the date, so 23:59 and 08:00 on the same day compare as the same
        // day.
        var today = DateOnly.FromDateTime(new DateTime(2026, 12, 13, 23, 59, 0));
        var state = LauncherState.Load(_folder);
        Assert.True(state.ShouldShowVoteReminder(today));

        state.MarkVoteReminderShown(today);

        var reloaded = LauncherState.Load(_folder);
        Assert.False(reloaded.ShouldShowVoteReminder(DateOnly.FromDateTime(new DateTime(2026, 12, 13, 8, 0, 0))));
        Assert.True(reloaded.ShouldShowVoteReminder(DateOnly.FromDateTime(new DateTime(2026, 12, 14))));
    }

    [Fact]
    public void LauncherConfigIsMadeWithDefaultsAndSavedChangesAreReadBack()
    {
        var client = Path.Combine(_folder, "client");
        var config = LauncherConfig.Load(client);
        // Loading from a folder that does not exist creates the config file with its defaults.
        Assert.True(File.Exists(Path.Combine(client, "launcher.config.json")));
        Assert.True(config.VoteReminderEnabled);

        config.VoteReminderEnabled = false;
        config.Save();

        var reloaded = LauncherConfig.Load(client);
        Assert.False(reloaded.VoteReminderEnabled);
        Assert.Equal("Main.exe", reloaded.GameExecutable);
    }
}
