using System.Linq;

namespace LightDownloader.Core.Models;

/// <summary>Persisted application settings (stored as JSON).</summary>
public sealed class AppSettings
{
    public string DownloadFolder { get; set; } =
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads");
    public int DefaultConnections { get; set; } = 8;
    public int MaxConcurrentDownloads { get; set; } = 3;
    public int ServerPort { get; set; } = 7414;
    public bool RunAtStartup { get; set; } = true;
    public bool CheckForUpdates { get; set; } = true;
    public bool AskWhereToSave { get; set; } = true;
    public bool ShowProgressWindow { get; set; } = true;

    /// <summary>Global download speed cap in bytes/second. 0 = unlimited.</summary>
    public long SpeedLimitBytesPerSec { get; set; } = 0;
    public bool StartMinimized { get; set; } = false;
    /// <summary>A release version the user chose to skip in auto-update.</summary>
    public string? SkippedVersion { get; set; }
    /// <summary>Category → save folder overrides.</summary>
    public System.Collections.Generic.Dictionary<string, string> CategoryFolders { get; set; } = new();

    /// <summary>Capture downloads from browsers. Each browser has its own toggle.</summary>
    public bool BrowserCapture { get; set; } = true;
    public System.Collections.Generic.List<string> DisabledBrowsers { get; set; } = new();
    public bool CapturesBrowser(string? browser)
        => BrowserCapture && !DisabledBrowsers.Contains(browser ?? "", System.StringComparer.OrdinalIgnoreCase);
    public string CaptureFileTypes { get; set; } = DefaultFileTypes;
    /// <summary>Space-separated site substrings to exclude from capture.</summary>
    public string SkipSites { get; set; } = "";
    /// <summary>Show the in-page Save button on pages with video.</summary>
    public bool VideoButton { get; set; } = true;
    /// <summary>Start downloads on a schedule.</summary>
    public bool SchedulerEnabled { get; set; }
    public string? StartTime { get; set; }
    /// <summary>End the run at this time.</summary>
    public string? StopTime { get; set; }

    public const string DefaultFileTypes =
        "3GP 7Z AAC ACE AIF APK ARJ ASF AVI BIN BZ2 EXE GZ GZIP IMG ISO LZH M4A M4V MKV MOV MP3 MP4 MPA MPE MPEG MPG MSI MSU OGG OGV PDF PLJ PPS PPT QT R0* R1* RA RAR RM RMVB SEA SIT SITX TAR TIF TIFF WAV WMA WMV Z ZIP WEBM FLAC XZ TGZ ZST DMG DEB RPM MSIX";

    /// <summary>Splits a whitespace/comma/semicolon separated list.</summary>
    public static string[] SplitList(string? text) =>
        (text ?? "").Split(new[] { ' ', ',', ';', '\r', '\n', '\t' }, System.StringSplitOptions.RemoveEmptyEntries);

    public AppSettings Clone()
    {
        var c = (AppSettings)MemberwiseClone();
        c.CategoryFolders = new System.Collections.Generic.Dictionary<string, string>(CategoryFolders);
        c.DisabledBrowsers = new System.Collections.Generic.List<string>(DisabledBrowsers);
        return c;
    }

    public static readonly System.Collections.Generic.IReadOnlyList<(string Key, string Label)> Browsers = new[]
    {
        ("chrome", "Google Chrome"), ("firefox", "Mozilla Firefox"), ("edge", "Microsoft Edge"),
        ("opera", "Opera"), ("brave", "Brave"),
    };
}
