using System.IO;
using System.Windows;
using System.Windows.Controls;
using LightDownloader.Core.Models;
using LightDownloader.Core.Queue;
using LightDownloader.Core.Util;
using LightDownloader.Core.Video;

namespace LightDownloader.App;

/// <summary>
/// Asks for a download's address, name and folder — blank from "Add URL", or filled from a link the
/// browser bridge captured. For a video it lists yt-dlp's formats to choose from.
/// </summary>
public partial class NewDownloadWindow : Window
{
    /// <summary>One line of the format list.</summary>
    public sealed record FormatRow(string Id, string Label, string Detail, string SizeText);

    private static DownloadManager Manager => App.Current.Manager;
    private readonly DownloadRequest _request;
    private readonly bool _video;

    public NewDownloadWindow(DownloadRequest? request, bool video)
    {
        InitializeComponent();
        _request = request ?? new DownloadRequest();
        _video = video || string.Equals(_request.Kind, "video", StringComparison.OrdinalIgnoreCase);
        if (_video)
        {
            Title = "New video download";
            VideoPanel.Visibility = Visibility.Visible;
        }

        UrlBox.Text = _request.Url;
        NameBox.Text = _request.FileName ?? _request.Title ?? "";
        FolderBox.Text = !string.IsNullOrWhiteSpace(_request.SaveFolder) ? _request.SaveFolder
            : Manager.FolderFor(_video ? "Video" : Categories.FromFileName(NameBox.Text));
        OnNameChanged(this, null!);
    }

    private void OnNameChanged(object sender, TextChangedEventArgs e)
    {
        FileIconImage.Source = ShellIcons.ForFile(_video && !Path.HasExtension(NameBox.Text) ? "video.mp4" : NameBox.Text, large: true);
        TypeText.Text = ShellIcons.TypeName(NameBox.Text);
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Save to" };
        try
        {
            if (Directory.Exists(FolderBox.Text))
                dlg.InitialDirectory = FolderBox.Text;
        }
        catch { }
        if (dlg.ShowDialog(this) == true)
            FolderBox.Text = dlg.FolderName;
    }

    private async void OnGetFormats(object sender, RoutedEventArgs e)
    {
        FormatsButton.IsEnabled = false;
        FormatError.Visibility = Visibility.Collapsed;
        try
        {
            var info = await Manager.GetMediaInfoAsync(BuildRequest());
            FormatList.ItemsSource = info.Options
                .Select(o => new FormatRow(o.Id, o.Label, o.Detail, MediaInfo.SizeText(o.Size))).ToList();
            FormatList.SelectedIndex = 0;
            if (!string.IsNullOrWhiteSpace(info.Title)) NameBox.Text = info.Title;
        }
        catch (Exception ex)
        {
            FormatError.Text = ex.Message;
            FormatError.Visibility = Visibility.Visible;
        }
        finally
        {
            FormatsButton.IsEnabled = true;
        }
    }

    /// <summary>What the window shows, with the context the browser captured.</summary>
    private DownloadRequest BuildRequest() => new()
    {
        Url = UrlBox.Text.Trim(),
        FileName = string.IsNullOrWhiteSpace(NameBox.Text) ? null : NameBox.Text.Trim(),
        FileSize = _request.FileSize,
        Referrer = _request.Referrer,
        UserAgent = _request.UserAgent,
        Cookies = _request.Cookies,
        Headers = _request.Headers,
        Browser = _request.Browser,
        Title = _request.Title,
        Kind = _video ? "video" : _request.Kind,
        Format = (FormatList.SelectedItem as FormatRow)?.Id ?? _request.Format,
        SaveFolder = string.IsNullOrWhiteSpace(FolderBox.Text) ? null : FolderBox.Text.Trim(),
    };

    private void Add(bool start)
    {
        var request = BuildRequest();
        if (request.Url.Length == 0)
        {
            DialogWindow.Show(this, Title, "Enter the address to download.", MessageBoxImage.Warning, new[] { "OK" });
            return;
        }
        var item = Manager.Add(request, start);
        if (start && Manager.Settings.ShowProgressWindow) App.Current.ShowProgress(item);
        Close();
    }

    private void OnStart(object sender, RoutedEventArgs e) => Add(start: true);

    private void OnLater(object sender, RoutedEventArgs e) => Add(start: false);

    private void OnCancel(object sender, RoutedEventArgs e) => Close();
}
