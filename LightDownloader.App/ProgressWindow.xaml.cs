using System.Windows;
using System.Windows.Threading;
using LightDownloader.Core.Models;
using LightDownloader.Core.Queue;

namespace LightDownloader.App;

/// <summary>
/// Follows one download. The texts bind to the item, which raises PropertyChanged through Notify;
/// the segment bar and the buttons are refreshed on a timer, since segments don't notify.
/// </summary>
public partial class ProgressWindow : Window
{
    private static DownloadManager Manager => App.Current.Manager;
    private readonly DownloadItem _item;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public ProgressWindow(DownloadItem item)
    {
        InitializeComponent();
        _item = item;
        DataContext = item;
        LimitBox.IsChecked = item.SpeedLimitBytesPerSec > 0;
        LimitText.Text = item.SpeedLimitBytesPerSec > 0 ? (item.SpeedLimitBytesPerSec / 1024).ToString() : "512";
        _timer.Tick += (_, _) => Refresh();
        _timer.Start();
        Refresh();
    }

    private void Refresh()
    {
        SegmentView.Update(_item.Segments, _item.TotalSize);
        var done = _item.Status == DownloadStatus.Completed;
        OpenButton.Visibility = FolderButton.Visibility = done ? Visibility.Visible : Visibility.Collapsed;
        PauseButton.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
        PauseButton.Content = Running ? "Pause" : "Resume";
    }

    private bool Running => _item.IsActive || _item.Status == DownloadStatus.Queued;

    /// <summary>Applies the check box and the KB/s box to this download alone.</summary>
    private void OnLimitChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;   // the constructor sets the check box
        long kb = long.TryParse(LimitText.Text.Trim(), out var v) && v > 0 ? v : 0;
        Manager.SetSpeedLimit(_item, LimitBox.IsChecked == true ? kb * 1024 : 0);
    }

    private void OnPauseResume(object sender, RoutedEventArgs e)
    {
        if (Running) Manager.Pause(_item);
        else Manager.Start(_item);
        Refresh();
    }

    private void OnOpen(object sender, RoutedEventArgs e) => Shell.Open(_item.FullPath);

    private void OnOpenFolder(object sender, RoutedEventArgs e) => Shell.Reveal(_item.FullPath, Manager.Settings.DownloadFolder);

    private void OnClose(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        _timer.Stop();
        base.OnClosed(e);
    }
}
