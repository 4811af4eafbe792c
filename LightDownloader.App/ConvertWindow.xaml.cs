/*
 * Asks for a conversion target for the named source; OK maps the format list index to an
 * extension, with index 0 or any unlisted index giving ".mp4", and the caller reads
 * TargetExtension after a true DialogResult.
 */
using System.Windows;
using System.Windows.Controls;

namespace LightDownloader.App;

public partial class ConvertWindow : Window
{
    public string TargetExtension { get; private set; } = ".mp4";

    public ConvertWindow(string sourceName)
    {
        InitializeComponent();
        SourceText.Text = sourceName;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        TargetExtension = FormatBox.SelectedIndex switch
        {
            1 => ".mkv",
            2 => ".mp3",
            3 => ".m4a",
            4 => ".wav",
            _ => ".mp4",
        };
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
