/*
 * Edits a copy of the settings, so nothing changes unless Save is pressed. Save copies the
 * controls into the copy and publishes it as Result; otherwise Result stays the object passed in.
 * Save folders live in one dictionary keyed by category, with a "General" entry for the default
 * folder. One folder box is shared by all categories, so its text is committed whenever the shown
 * category changes and again on Save.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using LightDownloader.Core.Models;
using LightDownloader.Core.Util;

namespace LightDownloader.App;

public partial class SettingsWindow : Window
{
	private readonly AppSettings _working;
	private readonly Dictionary<string, CheckBox> _browserBoxes = new();
	private readonly Dictionary<string, string> _folders;
	private string _shownCategory = General;
	private const string General = "General";

	public AppSettings Result { get; private set; }

	public SettingsWindow(AppSettings s, IReadOnlyDictionary<string, DateTime> seenBrowsers)
	{
		InitializeComponent();
		Result = s;
		// Result keeps the original until OnSave replaces it with this clone, so cancelling leaves
		// the caller's settings untouched.
		_working = s.Clone();

		StartupBox.IsChecked = s.RunAtStartup;
		MinimizedBox.IsChecked = s.StartMinimized;
		UpdatesBox.IsChecked = s.CheckForUpdates;
		CaptureBox.IsChecked = s.BrowserCapture;
		VideoButtonBox.IsChecked = s.VideoButton;

		foreach (var (exe, name) in AppSettings.Browsers)
		{
			var cb = new CheckBox
			{
				Content = seenBrowsers.ContainsKey(exe) ? name + "  (extension connected)" : name,
				IsChecked = !s.DisabledBrowsers.Contains(exe, StringComparer.OrdinalIgnoreCase),
				Margin = new Thickness(0, 2, 0, 2),
			};
			_browserBoxes[exe] = cb;
			BrowsersPanel.Children.Add(cb);
		}
		// Sets the browser list's enabled state to match the capture box at open, since setting
		// IsChecked to false raises no event.
		OnCaptureToggled(this, new RoutedEventArgs());
		TypesBox.Text = s.CaptureFileTypes;
		SitesBox.Text = s.SkipSites;

		ConnBox.Text = s.DefaultConnections.ToString();
		ConcBox.Text = s.MaxConcurrentDownloads.ToString();
		SpeedLimitBox.IsChecked = s.SpeedLimitBytesPerSec > 0;
		// The box shows the limit in KiB, so 2097152 bytes/s appears as 2048; with no limit it
		// offers 1024 as a starting value.
		SpeedBox.Text = s.SpeedLimitBytesPerSec > 0 ? (s.SpeedLimitBytesPerSec / 1024).ToString() : "1024";
		SpeedBox.IsEnabled = SpeedLimitBox.IsChecked == true;
		PortBox.Text = s.ServerPort.ToString();

		_folders = new Dictionary<string, string>(s.CategoryFolders) { [General] = s.DownloadFolder };
		SaveCategoryBox.ItemsSource = (new[] { General }).Concat(Categories.All).ToList();
		// This raises OnSaveCategoryChanged, which fills the folder box with the default folder;
		// IsLoaded is still false, so nothing is committed.
		SaveCategoryBox.SelectedIndex = 0;
		AskBox.IsChecked = s.AskWhereToSave;
		ProgressBox.IsChecked = s.ShowProgressWindow;
	}

	private void OnCaptureToggled(object sender, RoutedEventArgs e)
	{
		if (BrowsersPanel != null)
			BrowsersPanel.IsEnabled = CaptureBox.IsChecked == true;
	}

	private void OnSpeedLimitToggled(object sender, RoutedEventArgs e)
	{
		if (SpeedBox != null)
			SpeedBox.IsEnabled = SpeedLimitBox.IsChecked == true;
	}

	private void OnDefaultTypes(object sender, RoutedEventArgs e) =>
		TypesBox.Text = AppSettings.DefaultFileTypes;

	// Open a store page in one specific browser so its "Add to Chrome/Firefox" button works.
	private void OnChromeExtension(object sender, RoutedEventArgs e) =>
		Shell.OpenIn("chrome.exe", Shell.ChromeExtensionUrl);

	private void OnFirefoxExtension(object sender, RoutedEventArgs e) =>
		Shell.OpenIn("firefox.exe", Shell.FirefoxAddonUrl);

	// Keep the folder shown in the box in the dictionary for its group, or drop the group
	// when the box matches the default (or is empty).
	private void CommitFolder()
	{
		var shown = SaveFolderBox.Text.Trim();
		if (_shownCategory == General)
		{
			if (shown.Length > 0)
				_folders[General] = shown;
			return;
		}
		// A category whose folder is empty or matches the default ignoring case loses its entry
		// and falls back to the default; with default "C:\Dl", a shown "c:\dl" removes the entry.
		if (shown.Length == 0 || string.Equals(shown, _folders[General], StringComparison.OrdinalIgnoreCase))
			_folders.Remove(_shownCategory);
		else
			_folders[_shownCategory] = shown;
	}

	private void OnSaveCategoryChanged(object sender, SelectionChangedEventArgs e)
	{
		if (SaveCategoryBox.SelectedItem is not string cat)
			return;
		if (IsLoaded)                   // skipped while the constructor builds the list
			CommitFolder();
		_shownCategory = cat;
		SaveFolderLabel.Text = cat == General
							   ? "Default download folder:"
							   : $"Save \"{cat}\" files to:";
		SaveFolderBox.Text = _folders.TryGetValue(cat, out var f) ? f : _folders[General];
		UseDefaultButton.IsEnabled = cat != General;
	}

	private void OnUseDefaultFolder(object sender, RoutedEventArgs e)
	{
		_folders.Remove(_shownCategory);
		SaveFolderBox.Text = _folders[General];
	}

	private void OnBrowseFolder(object sender, RoutedEventArgs e)
	{
		var dlg = new Microsoft.Win32.OpenFolderDialog { Title = SaveFolderLabel.Text.TrimEnd(':') };
		try
		{
			if (Directory.Exists(SaveFolderBox.Text))
				dlg.InitialDirectory = SaveFolderBox.Text;
		}
		catch { }
		if (dlg.ShowDialog(this) == true)
			SaveFolderBox.Text = dlg.FolderName;
	}

	private void OnSave(object sender, RoutedEventArgs e)
	{
		// Must run before the dictionary is copied out, or an edit to the currently shown folder
		// would be lost.
		CommitFolder();
		_working.RunAtStartup = StartupBox.IsChecked == true;
		_working.StartMinimized = MinimizedBox.IsChecked == true;
		_working.CheckForUpdates = UpdatesBox.IsChecked == true;
		_working.BrowserCapture = CaptureBox.IsChecked == true;
		_working.VideoButton = VideoButtonBox.IsChecked == true;
		// Only unchecked boxes are stored, so the saved list holds just entries from
		// AppSettings.Browsers.
		_working.DisabledBrowsers = _browserBoxes.Where(kv => kv.Value.IsChecked != true).Select(kv => kv.Key).ToList();
		_working.CaptureFileTypes = string.Join(" ",
			AppSettings.SplitList(TypesBox.Text).Select(t => t.TrimStart('.').ToUpperInvariant()));
		_working.SkipSites = string.Join(" ", AppSettings.SplitList(SitesBox.Text));

		_working.DefaultConnections = ParseInt(ConnBox.Text, 8, 1, 32);
		_working.MaxConcurrentDownloads = ParseInt(ConcBox.Text, 3, 1, 20);
		// The KiB value is multiplied by 1024; its cap of long.MaxValue / 1024 keeps that product
		// from overflowing. Unreadable text gives 1024 KiB, and no limit is stored as 0.
		_working.SpeedLimitBytesPerSec = SpeedLimitBox.IsChecked == true ? ParseLong(SpeedBox.Text, 1024, 1, long.MaxValue / 1024) * 1024 : 0;
		_working.ServerPort = ParseInt(PortBox.Text, 7414, 1, 65535);
		_working.DownloadFolder = _folders[General];
		_working.CategoryFolders = _folders.Where(kv => kv.Key != General)
			.ToDictionary(kv => kv.Key, kv => kv.Value);
		_working.AskWhereToSave = AskBox.IsChecked == true;
		_working.ShowProgressWindow = ProgressBox.IsChecked == true;

		Result = _working;
		DialogResult = true;
	}

	/// <summary>
	/// Unparsable text yields the default, while a number is clamped; for connections, "50" becomes
	/// 32 and "abc" becomes 8.
	/// </summary>
	private static int ParseInt(string s, int def, int min, int max) =>
		int.TryParse(s.Trim(), out var v) ? Math.Clamp(v, min, max) : def;

	private static long ParseLong(string s, long def, long min, long max) =>
		long.TryParse(s.Trim(), out var v) ? Math.Clamp(v, min, max) : def;
}
