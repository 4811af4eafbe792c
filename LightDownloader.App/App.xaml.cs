/*
 * Runs the tray application: it lets only one copy run, builds the download manager and bridge
 * server from a folder under the user's AppData, and turns their events into tray balloons and
 * windows. Server and manager events are passed to Dispatcher.InvokeAsync, so the shared window
 * map and announced-ids set are only touched on the UI thread. A dispatcher timer runs background
 * update checks, and UpdateWindow is kept to one open copy. ExitApp tears things down in order
 * before Shutdown: tray, timer, progress windows, server, then manager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using LightDownloader.Core.Models;
using LightDownloader.Core.Queue;
using LightDownloader.Core.Server;
using LightDownloader.Core.Update;
using Forms = System.Windows.Forms;

namespace LightDownloader.App;

public partial class App : Application
{
    /// <summary>
    /// Assigned in OnStartup; a second instance shuts down before they are set.
    /// </summary>
    public DownloadManager Manager = null!;
    public BridgeServer Server = null!;
    public AppUpdater Updater = null!;
    /// <summary>
    /// Hides Application.Current with a typed cast so windows can reach Manager, Server and Updater
    /// directly.
    /// </summary>
    public static new App Current => (App)Application.Current;

    /// <summary>
    /// One progress window per download id; the window's Closed handler removes its entry, so
    /// ShowProgress can reuse an open one.
    /// </summary>
    private readonly Dictionary<Guid, ProgressWindow> _progress = new();
    /// <summary>
    /// Ids already given a completion balloon; HashSet.Add returning false for a repeat id is what
    /// suppresses a second balloon.
    /// </summary>
    private readonly HashSet<Guid> _announcedComplete = new();
    private Forms.NotifyIcon _tray = null!;
    private MainWindow _main = null!;
    private const string Instance = "LightDownloader";
    /// <summary>
    /// Non-null while an update window is open; cleared by that window's Closed handler.
    /// </summary>
    private UpdateWindow? _updateWindow;
    private System.Windows.Threading.DispatcherTimer? _updateTimer;
    /// <summary>
    /// Static so the owned mutex stays referenced, and held, for the life of the process.
    /// </summary>
    private static Mutex? _mutex;
    private static EventWaitHandle? _exitSignal;

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // One copy at a time: a later launch just quits. A named event lets another
        // process ask this one to exit.
        _mutex = new Mutex(true, "LightDownloader_SingleInstance_8F2A", out bool created);
        // created is false when another process already owns the name, so startup stops before any
        // field is set.
        if (!created)
        {
            Shutdown();
            return;
        }
        _exitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "LightDownloader_Exit_8F2A");
        // Timeout -1 waits forever and executeOnlyOnce true fires once; the callback runs on a
        // pool thread, so ExitApp is marshalled to the dispatcher.
        ThreadPool.RegisterWaitForSingleObject(_exitSignal, (_, _) => Dispatcher.InvokeAsync(ExitApp), null, -1, true);

        var dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), Instance);
        Manager = new DownloadManager(dir);
        Server = new BridgeServer(Manager) { AppVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0" };
        try { Server.Start(Manager.Settings.ServerPort); } catch { /* the app still works without the server */ }
        ApplyRunAtStartup(Manager.Settings.RunAtStartup);
        Manager.Tools.EnsureInBackground();
        // Seeding with items already completed keeps a restart from re-announcing old downloads.
        foreach (var done in Manager.Items)
            if (done.Status == DownloadStatus.Completed) _announcedComplete.Add(done.Id);

        _main = new MainWindow();
        SetupTray();

        Server.DownloadRequested += req => Dispatcher.InvokeAsync(() => ShowNewDownload(req));
        Server.DownloadCaptured += item => Dispatcher.InvokeAsync(() =>
        {
            _tray.ShowBalloonTip(3000, "Download started", item.FileName, Forms.ToolTipIcon.Info);
            if (Manager.Settings.ShowProgressWindow) ShowProgress(item);
        });
        // Non-completed changes are filtered on the raising thread; the set check runs on the UI
        // thread, so repeated completion events for one item give one balloon.
        Manager.ItemChanged += item =>
        {
            if (item.Status != DownloadStatus.Completed) return;
            Dispatcher.InvokeAsync(() =>
            {
                if (_announcedComplete.Add(item.Id))
                    _tray.ShowBalloonTip(3000, "Download complete", item.FileName, Forms.ToolTipIcon.Info);
            });
        };
        // Closing the window also fires its Closed handler, which drops the _progress entry.
        Manager.ItemRemoved += item => Dispatcher.InvokeAsync(() =>
        {
            if (_progress.TryGetValue(item.Id, out var w)) w.Close();
        });

        // --tray is the flag the Run registry entry passes, so launches with Windows stay hidden.
        if (!e.Args.Contains("--tray", StringComparer.OrdinalIgnoreCase) && !Manager.Settings.StartMinimized)
            _main.Show();

        // Update checks — first a few seconds in (off the critical path), then every 12
        // hours while the program stays open.
        Updater = new AppUpdater(Manager.Http);
        AppUpdater.CleanupDownloads();
        _updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
        // The first tick comes after 15 seconds; switching Interval to 12 hours before awaiting
        // makes every later tick use that.
        _updateTimer.Tick += async (_, _) =>
        {
            _updateTimer.Interval = TimeSpan.FromHours(12);
            await CheckForUpdatesAsync(manual: false);
        };
        _updateTimer.Start();
    }

    public static Version CurrentVersion => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);

    /// <summary>Check for a new release. A manual check reports "no updates" and errors;
    /// the startup check stays silent unless updates are enabled and not skipped.</summary>
    public async System.Threading.Tasks.Task CheckForUpdatesAsync(bool manual, Window? owner = null)
    {
        // Manual checks ignore the CheckForUpdates setting.
        if (!manual && !Manager.Settings.CheckForUpdates) return;
        // A repeat check while the window is open just brings it forward.
        if (_updateWindow != null) { _updateWindow.Activate(); return; }
        UpdateInfo? info;
        try { info = await Updater.CheckAsync(CurrentVersion); }
        catch (Exception ex)
        {
            if (manual) Message(owner, "Couldn't check for updates.\n\n" + ex.Message, MessageBoxImage.Warning);
            return;
        }
        if (info == null)
        {
            if (manual) Message(owner, "You have the latest version of Light Downloader (" + CurrentVersion.ToString(3) + ").", MessageBoxImage.Information);
            return;
        }
        // Only automatic checks honour a skipped version; the match ignores case, and a manual
        // check still offers it.
        if (!manual && string.Equals(info.Version, Manager.Settings.SkippedVersion, StringComparison.OrdinalIgnoreCase)) return;
        if (_updateWindow != null) return;   // a second check just resolved while we awaited
        var w = _updateWindow = new UpdateWindow(info, CurrentVersion);
        w.Closed += (_, _) => _updateWindow = null;
        if (owner != null && owner.IsVisible) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        w.Show();
        // Launched from a background check (no owner), the window would start behind the
        // user's other work — bring it up once instead of leaving it buried.
        w.Topmost = true;
        w.Activate();
        w.Topmost = false;
    }

    /// <summary>Don't nag about this release again.</summary>
    public void SkipVersion(string version)
    {
        // Settings change through Clone and UpdateSettings, the same path ShowOptions uses.
        var s = Manager.Settings.Clone();
        s.SkippedVersion = version;
        Manager.UpdateSettings(s);
    }

    private static void Message(Window? owner, string text, MessageBoxImage icon)
    {
        // The owner is used only when visible; otherwise the box is unparented.
        if (owner != null && owner.IsVisible) MessageBox.Show(owner, text, "Check for updates", MessageBoxButton.OK, icon);
        else MessageBox.Show(text, "Check for updates", MessageBoxButton.OK, icon);
    }

    /// <summary>Register (or remove) starting Light Downloader along with Windows.</summary>
    private static void ApplyRunAtStartup(bool enabled)
    {
        try
        {
            // CreateSubKey opens or creates the per-user Run key; any registry failure is
            // swallowed and leaves startup unchanged.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            // The quoted exe path survives spaces, and --tray makes the auto-start launch hidden;
            // DeleteValue with false does not throw when the value is absent.
            if (enabled && System.Environment.ProcessPath is { } exe) key.SetValue(Instance, "\"" + exe + "\" --tray");
            else key.DeleteValue(Instance, false);
        }
        catch { }
    }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    public void ShowOptions(Window? owner)
    {
        var w = new SettingsWindow(Manager.Settings, Server.SeenBrowsers);
        if (owner != null && owner.IsVisible) w.Owner = owner; else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // Settings and the Run entry change only when the dialog returns true.
        if (w.ShowDialog() != true) return;
        Manager.UpdateSettings(w.Result);
        ApplyRunAtStartup(w.Result.RunAtStartup);
    }

    public void ShowNewDownload(DownloadRequest? request, bool video = false, Window? owner = null)
    {
        var w = new NewDownloadWindow(request, video);
        if (owner != null && owner.IsVisible) { w.Owner = owner; w.WindowStartupLocation = WindowStartupLocation.CenterOwner; }
        w.Show();
        // Brought up while another app has focus, the window would open behind it.
        w.Topmost = true;
        w.Activate();
        w.Topmost = false;
    }

    public void ShowProgress(DownloadItem item)
    {
        // A second request for the same item restores and focuses its existing window instead of
        // opening another.
        if (_progress.TryGetValue(item.Id, out var existing))
        {
            if (existing.WindowState == WindowState.Minimized) existing.WindowState = WindowState.Normal;
            existing.Activate();
            return;
        }
        var w = new ProgressWindow(item);
        _progress[item.Id] = w;
        w.Closed += (_, _) => _progress.Remove(item.Id);
        w.Show();
    }

    private void SetupTray()
    {
        System.Drawing.Icon icon;
        try
        {
            // Falls back to the generic application icon if the embedded one cannot be loaded.
            var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/app.ico")).Stream;
            icon = new System.Drawing.Icon(stream, Forms.SystemInformation.SmallIconSize);
        }
        catch { icon = System.Drawing.SystemIcons.Application; }
        _tray = new Forms.NotifyIcon { Icon = icon, Visible = true, Text = "Light Downloader" };
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Open Light Downloader", null, (_, _) => ShowMain());
        menu.Items.Add("Add URL…", null, (_, _) => ShowNewDownload(null));
        // Dialogs opened from the tray are parented to the main window only when it is visible.
        menu.Items.Add("Options…", null, (_, _) => ShowOptions(_main.IsVisible ? _main : null));
        menu.Items.Add("Check for updates…", null, async (_, _) => await CheckForUpdatesAsync(manual: true, _main.IsVisible ? _main : null));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Exit", null, (_, _) => ExitApp());
        _tray.ContextMenuStrip = menu;
        _tray.DoubleClick += (_, _) => ShowMain();
    }

    public void ShowMain()
    {
        _main.Show();
        // Show alone leaves a minimized window minimized.
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    public void ExitApp()
    {
        try { _tray.Visible = false; } catch { }
        _updateTimer?.Stop();
        _main.AllowClose = true;
        // ToList snapshots the windows because each Close runs a handler that removes from
        // _progress mid-loop.
        foreach (var w in _progress.Values.ToList()) w.Close();
        // Each dispose has its own try so one failure still lets the rest and Shutdown run.
        try { Server.Dispose(); } catch { }
        try { Manager.Dispose(); } catch { }
        Shutdown();
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        // Also hides the tray icon on exits that bypass ExitApp.
        try { _tray.Visible = false; } catch { }
    }
}
