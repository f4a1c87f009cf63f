/*
 * The launcher window. Open runs on Load: it fills the region list and enables Play. Play runs the
 * launcher update step, the client install and the game start on a pool thread. Output carries
 * status lines from any thread to the list on the UI thread. ExitCode is 0 once the game or a
 * replacement launcher has been started, and 1 after an error.
 */
namespace Mmorpg.Launcher.App;

/// <summary>
/// The launcher window: pick a region, press Play; the launcher updates itself, installs the
/// region's client and starts it.
/// </summary>
public sealed class LauncherForm : Form
{
    private readonly LauncherStartupOptions _options;
    private readonly ComboBox _regions = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ListBox _status = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly Button _play = new() { Dock = DockStyle.Bottom, Text = "Play", Height = 40, Enabled = false };
    private IReadOnlyList<LauncherConfig> _configs = [];

    public LauncherForm(LauncherStartupOptions options)
    {
        _options = options;
        Text = "Escaped Fae Launcher";
        ClientSize = new Size(480, 320);
        Controls.Add(_status);
        Controls.Add(_regions);
        Controls.Add(_play);
        _play.Click += (_, _) => Play();
        Load += (_, _) => Open();
    }

    public int ExitCode { get; private set; }

    private void Open()
    {
        Output(LauncherIdentity.StatusLine(LauncherIdentity.Running));
        try
        {
            var selected = LauncherConfig.Load(LauncherLayout.RunningConfig, _options.RegionId);
            _configs = LauncherConfig.LoadRegions(LauncherLayout.RunningConfig).Regions;
            foreach (var region in _configs) _regions.Items.Add(region.RegionName ?? region.ManifestUrl);
            // IndexOf uses the config type's equality, so the selection depends on the config from
            // Load equaling its entry from LoadRegions.
            _regions.SelectedIndex = _configs.ToList().IndexOf(selected);
            _play.Enabled = true;
        }
        catch (LauncherException error)
        {
            Output(error.Message);
            ExitCode = 1;
            return;
        }

        // With the Continue option, play starts without a click.
        if (_options.Continue) Play();
    }

    private void Play()
    {
        // The region is read on the UI thread, before the work moves to the pool.
        var region = _configs[_regions.SelectedIndex];
        _play.Enabled = false;
        _regions.Enabled = false;
        Task.Run(() =>
        {
            try
            {
                Run(region);
                ExitCode = 0;
                // Closing is posted to the UI thread, because the form must not be touched from
                // the pool thread.
                BeginInvoke(new Action(Close));
            }
            catch (LauncherException error)
            {
                Output(error.Message);
                ExitCode = 1;
                // Both controls are re-enabled so the user can try again.
                BeginInvoke(new Action(() => _play.Enabled = _regions.Enabled = true));
            }
        });
    }

    private void Run(LauncherConfig region)
    {
        var platform = LauncherPlatform.Running ??
            throw new LauncherException("There is no Escaped Fae release for this system.");
        var process = LauncherProcess.Running(
            _options.RelaunchArguments(region.RegionId), _options.GameArguments, _options.RelaunchedFrom);
        var update = LauncherConfig.LoadLauncherUpdate(region.Path);
        if (_options.SelfUpdate)
        {
            // A non-null result is a launcher process to start instead. This launcher then returns
            // without installing the client, and the form closes.
            var relaunch = LauncherSelfUpdater.Run(update, LauncherIdentity.Running, process, platform, Output);
            if (relaunch is not null)
            {
                relaunch.Start().Dispose();
                return;
            }
        }
        else if (LauncherSelfUpdater.Check(update, LauncherIdentity.Running, process, platform, Output).Behind)
        {
            // Without self-update, a launcher that is behind stops here rather than installing or
            // starting the client.
            throw new LauncherException("This launcher is out of date; start it without --no-self-update to update it.");
        }

        using var transport = new PinnedHttpsClient(region.CaPath);
        var release = ClientInstaller.Install(region, LauncherLayout.RunningRoot, platform, transport, Output);
        GameLauncher.Start(release, platform, _options.GameArguments).Dispose();
    }

    private void Output(string line)
    {
        // A call from the worker thread is re-posted to the UI thread, where the same method then
        // takes the branch below.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Output(line)));
            return;
        }

        _status.Items.Add(line);
        // Scrolls so the newest line stays visible.
        _status.TopIndex = _status.Items.Count - 1;
    }
}
