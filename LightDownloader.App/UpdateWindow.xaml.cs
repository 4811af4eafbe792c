/*
 * Drives the update dialog: the constructor fills the labels from the update info, and OnUpdate
 * downloads the installer with live progress, launches it and exits the app. A failure keeps the
 * window open with an error and a retry button. The cancellation source exists only while a
 * download runs, so Later cancels the download when one is running and closes the window
 * otherwise. Closing the window also cancels the download, and the _closing flag stops the cancel
 * handler from calling Close a second time.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LightDownloader.Core.Models;
using LightDownloader.Core.Update;
using LightDownloader.Core.Util;

namespace LightDownloader.App;

/// <summary>
/// Shown when a newer build is available.  Downloads the installer, starts it
/// and then shuts the app down.
/// </summary>
public partial class UpdateWindow : Window
{
    private readonly UpdateInfo _info;
    private System.Threading.CancellationTokenSource? _cts;
    /// <summary>
    /// Set in OnClosing, so a cancellation caused by closing the window does not try to close it
    /// again.
    /// </summary>
    private bool _closing;

    public UpdateWindow(UpdateInfo info, Version current)
    {
        InitializeComponent();
        _info = info;

        // Shows three parts, for example 1.4.2 from 1.4.2.0.
        CurrentText.Text = current.ToString(3);
        NewText.Text = info.Version;
        SizeText.Text = info.Size > 0 ? Formatting.Bytes(info.Size) : "—";
        NotesBox.Text = string.IsNullOrWhiteSpace(info.Notes) ? "Improvements and fixes." : info.Notes.Trim();

        // Installing closes the app and may touch files a download is still writing to.
        ActiveNote.Visibility = App.Current.Manager.Items.Any(i => i.IsActive) ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnUpdate(object sender, RoutedEventArgs e)
    {
        UpdateButton.IsEnabled = SkipButton.IsEnabled = false;
        LaterButton.Content = "Cancel";
        Progress.Visibility = StatusText.Visibility = Visibility.Visible;
        Progress.Value = 0;
        StatusText.ClearValue(Control.ForegroundProperty);   // back to the normal subtle colour
        StatusText.Text = "Downloading the update…";

        _cts = new System.Threading.CancellationTokenSource();
        try
        {
            // The Progress object is created on the UI thread, so its callback runs there and can
            // update controls directly.
            var progress = new Progress<(long Done, long Total)>(p =>
            {
                // For example, 5 MB done of 20 MB gives 25. When the total is unknown, the bar
                // stays at 0 and the text leaves the total out.
                Progress.Value = p.Total > 0 ? p.Done * 100.0 / p.Total : 0;
                StatusText.Text = p.Total > 0
                    ? $"Downloading the update… {Formatting.Bytes(p.Done)} of {Formatting.Bytes(p.Total)}"
                    : $"Downloading the update… {Formatting.Bytes(p.Done)}";
            });

            var installer = await App.Current.Updater.DownloadAsync(_info, progress, _cts.Token);

            StatusText.Text = "Installing the update…";
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer,
                "/SILENT /SUPPRESSMSGBOXES /NORESTART /UPDATE=1") { UseShellExecute = true });
            App.Current.ExitApp();
        }
        catch (OperationCanceledException)
        {
            if (!_closing) Close();      // cancelled by the user → close quietly
        }
        catch (Exception ex)
        {
            Progress.Visibility = Visibility.Collapsed;
            StatusText.Foreground = (Brush)FindResource("ErrorTextBrush");
            StatusText.Text = "The update couldn't be installed: " + ex.Message;
            UpdateButton.Content = "Try again";
            UpdateButton.IsEnabled = SkipButton.IsEnabled = true;
            LaterButton.Content = "Close";
        }
        finally
        {
            // Clearing the source after every outcome makes Later close the window again instead
            // of cancelling a download that has already finished.
            _cts?.Dispose();
            _cts = null;
        }
    }

    private void OnLater(object sender, RoutedEventArgs e)
    {
        if (_cts is not null) _cts.Cancel();
        else Close();
    }

    private void OnSkip(object sender, RoutedEventArgs e)
    {
        // Records the version as skipped before closing the window.
        App.Current.SkipVersion(_info.Version);
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        _closing = true;
        _cts?.Cancel();
        base.OnClosing(e);
    }
}
