using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using LightDownloader.Core.Models;
using LightDownloader.Core.Queue;

namespace LightDownloader.App;

/// <summary>
/// The download list and its toolbar. Closing hides it to the tray; the program keeps running.
/// </summary>
public partial class MainWindow : Window
{
    private static DownloadManager Manager => App.Current.Manager;

    /// <summary>Set by App.ExitApp so that closing really closes.</summary>
    public bool AllowClose { get; set; }

    public MainWindow()
    {
        InitializeComponent();
        // The bridge and the running downloads change the list from other threads.
        BindingOperations.EnableCollectionSynchronization(Manager.Items, Manager.Items);
        DownloadList.ItemsSource = Manager.Items;
    }

    private DownloadItem? Selected => DownloadList.SelectedItem as DownloadItem;

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!AllowClose)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void OnAddUrl(object sender, RoutedEventArgs e) => App.Current.ShowNewDownload(null, false, this);

    private void OnAddVideo(object sender, RoutedEventArgs e) => App.Current.ShowNewDownload(null, true, this);

    private void OnResume(object sender, RoutedEventArgs e)
    {
        if (Selected is { } item) Manager.Start(item);
    }

    private void OnStop(object sender, RoutedEventArgs e)
    {
        if (Selected is { } item) Manager.Pause(item);
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } item) return;
        var choice = DialogWindow.Show(this, "Delete download", $"Remove \"{item.FileName}\" from the list?",
            MessageBoxImage.Question, new[] { "Delete", "Delete with file", "Cancel" }, defaultButton: 0, cancelButton: 2);
        if (choice is 0 or 1) Manager.Remove(item, deleteFile: choice == 1);
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        if (Selected is { } item) Shell.Reveal(item.FullPath, Manager.Settings.DownloadFolder);
    }

    /// <summary>Converts a local file with ffmpeg; the result is saved beside it.</summary>
    private void OnConvert(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Choose a file to convert" };
        if (dlg.ShowDialog(this) != true) return;
        var w = new ConvertWindow(Path.GetFileName(dlg.FileName)) { Owner = this };
        if (w.ShowDialog() != true) return;
        // The same format gets a name of its own, so the result never stands on the source.
        var name = Path.GetFileNameWithoutExtension(dlg.FileName);
        if (string.Equals(Path.GetExtension(dlg.FileName), w.TargetExtension, StringComparison.OrdinalIgnoreCase))
            name += " (converted)";
        Manager.Add(new DownloadRequest
        {
            Url = dlg.FileName,
            Kind = "convert",
            FileName = name + w.TargetExtension,
            SaveFolder = Path.GetDirectoryName(dlg.FileName),
        }, start: true);
    }

    private void OnScheduler(object sender, RoutedEventArgs e)
    {
        var w = new SchedulerWindow(Manager.Settings) { Owner = this };
        if (w.ShowDialog() == true) Manager.UpdateSettings(w.Result);
    }

    private void OnOptions(object sender, RoutedEventArgs e) => App.Current.ShowOptions(this);

    private async void OnCheckForUpdates(object sender, RoutedEventArgs e) =>
        await App.Current.CheckForUpdatesAsync(true, this);

    private void OnWebsite(object sender, RoutedEventArgs e) => Shell.Open(Shell.WebsiteUrl);

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Selected is not { } item) return;
        if (item.Status == DownloadStatus.Completed) Shell.Open(item.FullPath);
        else if (item.IsActive) App.Current.ShowProgress(item);
    }
}
