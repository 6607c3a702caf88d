/*
 * Runs the launcher window. The constructor loads the launcher config, the saved launcher state
 * and the game settings from the executable's folder, then builds the controls and wires their
 * handlers. Check Updates and Update & Play go through RunWithUiLockAsync, which disables the
 * buttons, runs the patch service with the shutdown token and reports any failure. Progress events
 * from the patch service are moved onto the UI thread and drive the status labels, both progress
 * bars and the log. Control values are written back to the game settings before every game start,
 * and closing the form cancels any patch work still running.
 */
using System.Diagnostics;

namespace LanraDor;

public sealed class LauncherForm : Form
{
    private readonly LauncherConfig _config;
    private readonly LauncherState _state;
    private GameSettings _gameSettings;
    /// <summary>
    /// AppContext.BaseDirectory normally ends with a separator, and trimming it leaves a plain
    /// folder path. That path is logged, passed to every load, save and patch call, and opened by
    /// the folder button.
    /// </summary>
    private readonly string _clientDirectory = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    private readonly PatchService _patchService = new();
    /// <summary>
    /// Cancelled when the form starts closing. Its token goes to every plan build and apply, so
    /// patch work still running stops and surfaces as OperationCanceledException in
    /// RunWithUiLockAsync.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();

    private readonly Label _title = new();
    private readonly Label _subtitle = new();
    private readonly Label _status = new();
    private readonly Label _file = new();
    private readonly ProgressBar _fileProgress = new();
    private readonly ProgressBar _totalProgress = new();
    private readonly GroupBox _settingsGroup = new();
    private readonly CheckBox _windowedBox = new();
    private readonly CheckBox _wideScreenBox = new();
    private readonly CheckBox _soundBox = new();
    private readonly CheckBox _voteReminderBox = new();
    private readonly ComboBox _resolutionBox = new();
    private readonly TrackBar _volumeSlider = new();
    private readonly TextBox _accountBox = new();
    private readonly Button _saveSettingsButton = new();
    private readonly Button _voteButton = new();
    private readonly Button _updatePlayButton = new();
    private readonly Button _checkButton = new();
    private readonly Button _playButton = new();
    private readonly Button _folderButton = new();
    private readonly TextBox _log = new();

    public LauncherForm()
    {
        // All three loads run before BuildUi, so these fields are set before any control or
        // handler reads them; the settings are loaded again in the Load handler.
        _config = LauncherConfig.Load(_clientDirectory);
        _state = LauncherState.Load(_clientDirectory);
        _gameSettings = GameSettings.Load(_clientDirectory);
        BuildUi();
        WireEvents();
    }

    private void BuildUi()
    {
        Text = "DrataZa Launcher";
        // Uses the icon of the launcher's own executable, so the window and the file show the same
        // icon.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        Width = 840;
        Height = 650;
        MinimumSize = new Size(760, 580);
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(7, 10, 14);
        ForeColor = Color.FromArgb(244, 247, 251);
        Font = new Font("Segoe UI", 10F);

        _title.Text = "DrataZa";
        _title.Font = new Font("Segoe UI", 28F, FontStyle.Bold);
        _title.AutoSize = true;
        _title.Location = new Point(28, 22);

        _subtitle.Text = "Season 6 updater";
        _subtitle.ForeColor = Color.FromArgb(215, 168, 74);
        _subtitle.Font = new Font("Segoe UI", 11F, FontStyle.Bold);
        _subtitle.AutoSize = true;
        _subtitle.Location = new Point(32, 76);

        _status.Text = "Ready";
        _status.ForeColor = Color.FromArgb(120, 255, 232);
        _status.AutoSize = true;
        _status.Location = new Point(32, 126);

        _file.ForeColor = Color.FromArgb(174, 185, 197);
        _file.AutoEllipsis = true;
        _file.Location = new Point(32, 154);
        _file.Size = new Size(680, 26);

        _fileProgress.Location = new Point(32, 184);
        _fileProgress.Size = new Size(760, 18);
        _fileProgress.Style = ProgressBarStyle.Continuous;

        _totalProgress.Location = new Point(32, 212);
        _totalProgress.Size = new Size(760, 18);
        _totalProgress.Style = ProgressBarStyle.Continuous;

        // Fills the settings group, which is then added to the form together with the other
        // top-level controls.
        BuildSettingsUi();

        // A double ampersand shows one literal ampersand, because a single one would mark a
        // keyboard mnemonic.
        _updatePlayButton.Text = "Update && Play";
        _updatePlayButton.Size = new Size(170, 44);
        _updatePlayButton.Location = new Point(32, 440);
        StylePrimaryButton(_updatePlayButton);

        _checkButton.Text = "Check Updates";
        _checkButton.Size = new Size(150, 44);
        _checkButton.Location = new Point(214, 440);
        StyleSecondaryButton(_checkButton);

        _playButton.Text = "Play";
        _playButton.Size = new Size(118, 44);
        _playButton.Location = new Point(376, 440);
        StyleSecondaryButton(_playButton);

        _folderButton.Text = "Open Folder";
        _folderButton.Size = new Size(138, 44);
        _folderButton.Location = new Point(506, 440);
        StyleSecondaryButton(_folderButton);

        _log.Multiline = true;
        _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.BorderStyle = BorderStyle.FixedSingle;
        _log.BackColor = Color.FromArgb(17, 24, 32);
        _log.ForeColor = Color.FromArgb(216, 226, 235);
        _log.Location = new Point(32, 504);
        _log.Size = new Size(760, 86);
        // Anchored on all four sides, the log is the only control that grows vertically when the
        // window is resized; the settings group grows only horizontally.
        _log.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;

        Controls.AddRange([_title, _subtitle, _status, _file, _fileProgress, _totalProgress, _settingsGroup, _updatePlayButton, _checkButton, _playButton, _folderButton, _log]);
    }

    private void BuildSettingsUi()
    {
        _settingsGroup.Text = "Game settings";
        _settingsGroup.ForeColor = Color.FromArgb(244, 247, 251);
        _settingsGroup.Location = new Point(32, 248);
        _settingsGroup.Size = new Size(760, 168);
        _settingsGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

        _windowedBox.Text = "Windowed";
        _windowedBox.AutoSize = true;
        _windowedBox.Location = new Point(22, 34);

        _wideScreenBox.Text = "Wide screen";
        _wideScreenBox.AutoSize = true;
        _wideScreenBox.Location = new Point(136, 34);

        var resolutionLabel = MakeSettingsLabel("Resolution", 22, 74);
        // DropDownList forbids typed text, so SelectedItem is either an item of the bound list or
        // null.
        _resolutionBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _resolutionBox.Location = new Point(110, 70);
        _resolutionBox.Size = new Size(152, 28);
        // Binds a new list built from the options; LoadSettingsIntoUi later picks the entry whose
        // Index matches the saved ResolutionIndex.
        _resolutionBox.DataSource = GameSettings.ResolutionOptions.ToList();

        _soundBox.Text = "Music / sound";
        _soundBox.AutoSize = true;
        _soundBox.Location = new Point(310, 34);

        var volumeLabel = MakeSettingsLabel("Volume", 310, 74);
        _volumeSlider.Location = new Point(372, 66);
        _volumeSlider.Size = new Size(164, 42);
        _volumeSlider.Minimum = 0;
        // Range 0 to 10. Stored values are clamped into this range on load, because assigning a
        // TrackBar value outside Minimum to Maximum throws.
        _volumeSlider.Maximum = 10;
        _volumeSlider.TickFrequency = 1;

        var accountLabel = MakeSettingsLabel("Username", 22, 120);
        _accountBox.Location = new Point(110, 116);
        _accountBox.Size = new Size(152, 28);
        // MaxLength limits only what the user types; a longer AccountId loaded from settings is
        // still shown in full.
        _accountBox.MaxLength = 10;

        _voteReminderBox.Text = "Vote reminder";
        _voteReminderBox.AutoSize = true;
        _voteReminderBox.Location = new Point(310, 120);

        _saveSettingsButton.Text = "Save Settings";
        _saveSettingsButton.Size = new Size(132, 38);
        _saveSettingsButton.Location = new Point(590, 30);
        StyleSecondaryButton(_saveSettingsButton);

        _voteButton.Text = "Vote";
        _voteButton.Size = new Size(132, 38);
        _voteButton.Location = new Point(590, 82);
        StyleSecondaryButton(_voteButton);

        _settingsGroup.Controls.AddRange([
            _windowedBox, _wideScreenBox, resolutionLabel, _resolutionBox,
            _soundBox, volumeLabel, _volumeSlider,
            accountLabel, _accountBox, _voteReminderBox,
            _saveSettingsButton, _voteButton
        ]);
    }

    private static Label MakeSettingsLabel(string text, int x, int y)
    {
        return new Label
        {
            Text = text,
            ForeColor = Color.FromArgb(174, 185, 197),
            Location = new Point(x, y),
            Size = new Size(90, 24)
        };
    }

    private void WireEvents()
    {
        // Runs once the window is created, so the vote reminder dialog can use the form as its
        // owner.
        Load += (_, _) =>
        {
            Log($"Client folder: {_clientDirectory}");
            Log($"Manifest: {_config.ManifestUrl}");
            LoadSettingsIntoUi();
            ShowVoteReminderIfNeeded();
        };

        FormClosing += (_, _) => _shutdown.Cancel();
        // The service may raise this off the UI thread. BeginInvoke then queues the update for the
        // UI thread without blocking the caller, and calls already on the UI thread apply
        // directly.
        _patchService.ProgressChanged += progress =>
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ApplyProgress(progress)));
                return;
            }

            ApplyProgress(progress);
        };

        // These async handlers rely on RunWithUiLockAsync catching the action's exceptions, so
        // nothing escapes onto the message loop. Play calls StartGame directly, outside the busy
        // lock.
        _checkButton.Click += async (_, _) => await RunWithUiLockAsync(CheckOnlyAsync);
        _updatePlayButton.Click += async (_, _) => await RunWithUiLockAsync(UpdateAndPlayAsync);
        _playButton.Click += (_, _) => StartGame();
        _saveSettingsButton.Click += (_, _) => SaveSettingsFromUi(showMessage: true);
        _voteButton.Click += (_, _) => OpenVotePage();
        // Keeps the slider usable only while sound is on. LoadSettingsIntoUi also sets this state
        // itself, because the event fires only when Checked actually changes.
        _soundBox.CheckedChanged += (_, _) => _volumeSlider.Enabled = _soundBox.Checked;
        // With UseShellExecute the shell opens the folder with its default handler instead of
        // running the path as a program.
        _folderButton.Click += (_, _) => Process.Start(new ProcessStartInfo
        {
            FileName = _clientDirectory,
            UseShellExecute = true
        });
    }

    private void LoadSettingsIntoUi()
    {
        // Rereads the settings from disk, replacing the instance loaded in the constructor.
        _gameSettings = GameSettings.Load(_clientDirectory);
        _windowedBox.Checked = _gameSettings.Windowed;
        _wideScreenBox.Checked = _gameSettings.WideScreen;
        _soundBox.Checked = _gameSettings.SoundEnabled;
        // A stored level of 15 becomes 10, and -2 becomes 0.
        _volumeSlider.Value = Math.Clamp(_gameSettings.VolumeLevel, _volumeSlider.Minimum, _volumeSlider.Maximum);
        _volumeSlider.Enabled = _soundBox.Checked;
        _accountBox.Text = _gameSettings.AccountId;
        _voteReminderBox.Checked = _config.VoteReminderEnabled;
        // A ResolutionIndex that matches no option falls back to the first option.
        var selected = GameSettings.ResolutionOptions.FirstOrDefault(item => item.Index == _gameSettings.ResolutionIndex) ?? GameSettings.ResolutionOptions[0];
        _resolutionBox.SelectedItem = selected;
    }

    private void SaveSettingsFromUi(bool showMessage)
    {
        // The cast gives null when nothing is selected; the previous ResolutionIndex is then kept.
        var resolution = _resolutionBox.SelectedItem as ResolutionOption;
        _gameSettings.Windowed = _windowedBox.Checked;
        _gameSettings.WideScreen = _wideScreenBox.Checked;
        _gameSettings.SoundEnabled = _soundBox.Checked;
        _gameSettings.VolumeLevel = _volumeSlider.Value;
        _gameSettings.ResolutionIndex = resolution?.Index ?? _gameSettings.ResolutionIndex;
        _gameSettings.AccountId = _accountBox.Text.Trim();
        // The game settings are saved first, then the config. Both saves run on every call,
        // including the silent ones made before the game starts.
        _gameSettings.Save(_clientDirectory, _config.GameExecutable);
        _config.VoteReminderEnabled = _voteReminderBox.Checked;
        _config.Save();

        Log("Saved game settings.");
        _status.Text = "Settings saved";

        if (showMessage)
        {
            MessageBox.Show(this, "Settings saved. They apply the next time Main.exe starts.", "DrataZa Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    private void ShowVoteReminderIfNeeded()
    {
        // Both the config switch and the per-day check must pass, and the day is the local
        // calendar date.
        if (!_config.VoteReminderEnabled || !_state.ShouldShowVoteReminder(DateOnly.FromDateTime(DateTime.Now)))
        {
            return;
        }

        // The reminder is recorded before the dialog appears, so it counts as shown for today
        // whatever the user answers.
        _state.MarkVoteReminderShown(DateOnly.FromDateTime(DateTime.Now));
        var choice = MessageBox.Show(this, _config.VoteMessage, "DrataZa", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (choice == DialogResult.Yes)
        {
            OpenVotePage();
        }
    }

    private void OpenVotePage()
    {
        // A blank vote URL makes the button and the reminder's Yes answer do nothing.
        if (string.IsNullOrWhiteSpace(_config.VoteUrl))
        {
            return;
        }

        // The shell opens the URL with its default handler.
        Process.Start(new ProcessStartInfo
        {
            FileName = _config.VoteUrl,
            UseShellExecute = true
        });
    }

    /// <summary>
    /// Builds the plan and only logs its results; nothing is applied.
    /// </summary>
    private async Task CheckOnlyAsync()
    {
        var plan = await _patchService.BuildPlanAsync(_clientDirectory, _config, _shutdown.Token);
        Log(plan.LauncherUpdateRequired ? "Launcher update is available." : "Launcher is current.");
        Log(plan.MissingOrChangedFiles.Count == 0 ? "Game client is current." : $"{plan.MissingOrChangedFiles.Count} game file(s) need an update.");
    }

    private async Task UpdateAndPlayAsync()
    {
        // Saves the settings first, so any edits are written before the patch run.
        SaveSettingsFromUi(showMessage: false);
        var plan = await _patchService.BuildPlanAsync(_clientDirectory, _config, _shutdown.Token);
        await _patchService.ApplyPlanAsync(_clientDirectory, plan, _shutdown.Token);
        // When the plan reports a launcher update, the game is not started after applying.
        if (!plan.LauncherUpdateRequired)
        {
            StartGame();
        }
    }

    private void StartGame()
    {
        try
        {
            // Saving first means the game reads the current control values.
            SaveSettingsFromUi(showMessage: false);
            _patchService.StartGame(_clientDirectory, _config);
            Log("Started Main.exe.");
            _status.Text = "Game started";
        }
        catch (Exception ex)
        {
            // The error is shown and logged here instead of being thrown. A failed launch after an
            // update therefore never reaches RunWithUiLockAsync's handler and is not reported
            // twice.
            MessageBox.Show(this, ex.Message, "DrataZa Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Log(ex.Message);
        }
    }

    /// <summary>
    /// Disables the buttons while one action runs, so a second operation can't start in the
    /// meantime. The finally block re-enables them after success, cancellation or failure.
    /// </summary>
    private async Task RunWithUiLockAsync(Func<Task> action)
    {
        SetBusy(true);
        try
        {
            await action();
        }
        catch (OperationCanceledException)
        {
            // Cancellation, such as from the shutdown token on closing, is only logged and shows
            // no error dialog.
            Log("Operation canceled.");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "DrataZa Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Log(ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Always runs on the UI thread, because the ProgressChanged handler marshals calls made from
    /// other threads.
    /// </summary>
    private void ApplyProgress(PatchProgress progress)
    {
        _status.Text = progress.Message;
        _file.Text = progress.CurrentFile;
        // Both percentages are clamped because the bars use the default 0 to 100 range.
        _fileProgress.Value = ClampProgress(progress.CurrentFilePercent);
        _totalProgress.Value = ClampProgress(progress.TotalPercent);
        if (!string.IsNullOrWhiteSpace(progress.Message))
        {
            // Trim drops the trailing space left when CurrentFile is empty, and reports with no
            // message are not logged.
            Log($"{progress.Message} {progress.CurrentFile}".Trim());
        }
    }

    private void SetBusy(bool busy)
    {
        // Only the six buttons are toggled; the settings inputs stay editable while an operation
        // runs.
        _updatePlayButton.Enabled = !busy;
        _checkButton.Enabled = !busy;
        _playButton.Enabled = !busy;
        _folderButton.Enabled = !busy;
        _saveSettingsButton.Enabled = !busy;
        _voteButton.Enabled = !busy;
        UseWaitCursor = busy;
    }

    private void Log(string message)
    {
        // Each line gets a 24-hour local timestamp.
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
    }

    private static int ClampProgress(double value)
    {
        // Rounds, then limits the value to 0 to 100, since assigning a ProgressBar value outside
        // that range throws. Math.Round rounds halves to even, so 99.5 becomes 100, 2.5 becomes 2,
        // 130 becomes 100 and -4 becomes 0.
        return Math.Max(0, Math.Min(100, (int)Math.Round(value)));
    }

    private static void StylePrimaryButton(Button button)
    {
        // The primary style is flat with no border and a filled background, setting it apart from
        // the bordered secondary buttons.
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        button.BackColor = Color.FromArgb(33, 199, 183);
        button.ForeColor = Color.FromArgb(2, 16, 15);
        button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
    }

    private static void StyleSecondaryButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderColor = Color.FromArgb(42, 55, 68);
        button.FlatAppearance.BorderSize = 1;
        button.BackColor = Color.FromArgb(17, 24, 32);
        button.ForeColor = Color.FromArgb(244, 247, 251);
        button.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
    }
}
