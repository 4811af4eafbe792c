using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace LightDownloader.App;

internal static class Shell
{
	// The two official web-store listings of the companion extensions.
	public const string ChromeExtensionUrl =
		"https://chromewebstore.google.com/detail/light-downloader-integrat/oaghadmejhjmmkagkdimogebdncmmpci";
	public const string FirefoxAddonUrl =
		"https://addons.mozilla.org/en-US/firefox/addon/light-downloader-integration/";
	public const string WebsiteUrl = "https://www.example/light-downloader/";

	/// <summary>Open a URL in the user's default browser.</summary>
	public static void Open(string path)
	{
		try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
		catch { }
	}

	/// <summary>
	/// Open a URL in one specific browser rather than the system default — a store
	/// page's "Add to Chrome/Firefox" button only works in its own browser.
	/// Falls back to the default browser when that one isn't installed.
	/// </summary>
	public static void OpenIn(string browserExe, string url)
	{
		var exe = BrowserPath(browserExe);
		if (exe == null)
		{
			Open(url);
			return;
		}
		try { Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, ArgumentList = { url } }); }
		catch { Open(url); }
	}

	/// <summary>The install path of a browser from the App Paths registry keys.</summary>
	public static string? BrowserPath(string browserExe)
	{
		foreach (var root in new[] { Registry.CurrentUser, Registry.LocalMachine })
		{
			using var key = root.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\App Paths\{browserExe}");
			if (key?.GetValue(null) is string p && File.Exists(p.Trim('"')))
				return p.Trim('"');
		}
		return null;
	}

	/// <summary>
	/// Reveal a file in Explorer with it selected, or — when that file is gone —
	/// open the folder it was in, or failing that the given fallback folder.
	/// </summary>
	public static void Reveal(string? path, string fallbackFolder)
	{
		try
		{
			if (!string.IsNullOrEmpty(path) && File.Exists(path))
			{
				Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
				return;
			}

			var folder = !string.IsNullOrEmpty(path) && Directory.Exists(Path.GetDirectoryName(path))
				? Path.GetDirectoryName(path)!
				: fallbackFolder;
			Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
		}
		catch { }
	}
}
