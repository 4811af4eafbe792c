/*
 * Holds one download job. Plain properties such as the URL, segments, request context and
 * validators go into JSON, while every `[JsonIgnore]` member is computed from `Status`, `Kind`,
 * `TotalSize`, `Segments` and `PercentOverride` for display. Property setters raise no change
 * events, so after changing state a caller must invoke `Notify`, which announces a fixed list of
 * property names at once. File jobs measure progress from the segments' byte counts. Video and
 * convert jobs can instead supply a percentage through `PercentOverride`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;
using LightDownloader.Core.Util;

namespace LightDownloader.Core.Models;

/*
 * Lists the states a download passes through and the three kinds of job.
 */
public enum DownloadStatus { Queued, Connecting, Downloading, Paused, Completed, Error, Cancelled }

public enum DownloadKind
{
    File,
    Video,
    /// <summary>Convert a local file to another format with ffmpeg.</summary>
    Convert
}

public sealed class DownloadItem : INotifyPropertyChanged
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Url { get; set; } = "";
    public string FileName { get; set; } = "download";
    public string SaveFolder { get; set; } = "";
    /// <summary>
    /// -1 marks an unknown size: `Progress` then stays 0 unless overridden, `EtaText` shows a dash,
    /// and file `SizeText` falls back to bytes downloaded so far.
    /// </summary>
    public long TotalSize { get; set; } = -1;
    public int Connections { get; set; } = 8;
    public DateTime AddedAt { get; set; } = DateTime.Now;
    public string? FinalUrl { get; set; }
    public bool SupportsRanges { get; set; }
    public DownloadKind Kind { get; set; }
    public string? VideoFormat { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime? LastTryAt { get; set; }

    /// <summary>Per-download speed cap in bytes/second. 0 = unlimited.</summary>
    public long SpeedLimitBytesPerSec { get; set; } = 0;

    // Request context captured from the browser, reused for retries/resume.
    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }
    public string? Cookies { get; set; }
    public Dictionary<string, string> Headers { get; set; } = new();
    /// <summary>
    /// `Downloaded` is the sum of these segments' counts, so an empty list reads as 0 bytes.
    /// </summary>
    public List<SegmentState> Segments { get; set; } = new();

    // Validators used to ensure a resume continues the same file.
    public string? ETag { get; set; }
    public string? LastModified { get; set; }

    private DownloadStatus _status = DownloadStatus.Queued;
    /// <summary>
    /// The setter raises no `PropertyChanged`; bound views see a new status only after `Notify`
    /// runs.
    /// </summary>
    public DownloadStatus Status { get => _status; set => _status = value; }
    public string? Error { get; set; }

    [JsonIgnore] public string FullPath => System.IO.Path.Combine(SaveFolder, FileName);
    /// <summary>
    /// Appends ".ldm" to the full path, e.g. "a.zip" in the save folder gives "a.zip.ldm" beside
    /// it.
    /// </summary>
    [JsonIgnore] public string ControlPath => FullPath + ".ldm";
    [JsonIgnore] public long Downloaded => Segments.Sum(s => s.Downloaded);
    [JsonIgnore] public double SpeedBytesPerSec { get; set; }

    /// <summary>When non-null the item's percentage is taken from this value (0-100)
    /// instead of Downloaded/TotalSize — used by video downloads, which track
    /// their own HLS/yt-dlp progress and may not know the total size yet.</summary>
    [JsonIgnore] public double? PercentOverride { get; set; }

    /// <summary>
    /// Checks run in order: `Completed` always gives 1.0, then an override is scaled and clamped
    /// (150 gives 1.0), else bytes over size, e.g. 250 of 1000 gives 0.25.
    /// </summary>
    [JsonIgnore] public double Progress => Status == DownloadStatus.Completed ? 1.0
        : PercentOverride is double p ? System.Math.Clamp(p / 100.0, 0, 1)
        : TotalSize <= 0 ? 0 : System.Math.Clamp(Downloaded / (double)TotalSize, 0, 1);
    [JsonIgnore] public double ProgressPercent => Progress * 100.0;
    [JsonIgnore] public string SizeText =>
        Kind == DownloadKind.File
            ? TotalSize > 0 ? $"{Formatting.Bytes(Downloaded)} / {Formatting.Bytes(TotalSize)}"
              : Downloaded > 0 ? Formatting.Bytes(Downloaded) : "—"
            : (TotalSize > 0 ? Formatting.Bytes(TotalSize) : "—");
    [JsonIgnore] public string SpeedText => Status == DownloadStatus.Downloading ? Formatting.Speed(SpeedBytesPerSec) : "—";
    /// <summary>
    /// Only file jobs that are downloading at more than 1 byte/s with a known size get an estimate,
    /// e.g. 1,000,000 total, 400,000 done at 200,000 B/s gives 3 seconds.
    /// </summary>
    [JsonIgnore] public string EtaText =>
        Kind != DownloadKind.File || Status != DownloadStatus.Downloading || SpeedBytesPerSec <= 1 || TotalSize <= 0
            ? "—"
            : Formatting.Duration(TimeSpan.FromSeconds((TotalSize - Downloaded) / SpeedBytesPerSec));
    [JsonIgnore] public string StatusText => Status == DownloadStatus.Error ? "Error: " + Error : Status.ToString();
    /// <summary>
    /// Video jobs are always "Video"; other kinds, including convert, are classified by file name
    /// extension.
    /// </summary>
    [JsonIgnore] public string Category => Kind == DownloadKind.Video ? "Video" : Categories.FromFileName(FileName);
    [JsonIgnore] public bool IsActive => Status is DownloadStatus.Downloading or DownloadStatus.Connecting;
    /// <summary>
    /// A URL that fails to parse as absolute yields an empty host.
    /// </summary>
    [JsonIgnore] public string Host => Kind == DownloadKind.Convert ? "Local file"
        : System.Uri.TryCreate(Url, System.UriKind.Absolute, out var u) ? u.Host : "";
    [JsonIgnore] public string SubLine => $"{Host} · {AddedAt:dd MMM yyyy, HH:mm}";
    /// <summary>
    /// Arms match top to bottom, so the percentage arm catches any status not matched above it,
    /// including `Paused` and `Cancelled`; a paused job at 50 of 200 bytes shows "25.00%" rather
    /// than "Stopped", which appears only when no progress is known.
    /// </summary>
    [JsonIgnore] public string StatusShort => Status switch
    {
        DownloadStatus.Completed => "Complete",
        DownloadStatus.Error => "Error",
        DownloadStatus.Queued => "Queued",
        DownloadStatus.Connecting => "Connecting…",
        DownloadStatus.Downloading when Kind == DownloadKind.Video && PercentOverride == null => "Getting info…",
        _ when (TotalSize > 0 || PercentOverride != null) && ProgressPercent > 0 => $"{ProgressPercent:0.00}%",
        DownloadStatus.Paused => "Stopped",
        _ => Status.ToString(),
    };
    [JsonIgnore] public string LastTryText => (LastTryAt ?? AddedAt).ToString("MMM dd HH:mm:ss");
    [JsonIgnore] public string EtaShort => EtaText == "—" ? "" : EtaText;
    [JsonIgnore] public string SpeedShort => IsActive && SpeedBytesPerSec > 0 ? Formatting.Speed(SpeedBytesPerSec) : "";
    [JsonIgnore] public string SizeShort => TotalSize > 0 ? Formatting.Bytes(TotalSize)
        : Kind == DownloadKind.File && Downloaded > 0 ? Formatting.Bytes(Downloaded) : "";
    /// <summary>
    /// Unlike `StatusShort`, a paused job shows a percentage whenever the size or an override is
    /// known, even at 0%, and a convert job reports "Converting" instead of "Downloading".
    /// </summary>
    [JsonIgnore] public string StatusLine =>
        Status switch
        {
            DownloadStatus.Downloading when Kind == DownloadKind.Video && PercentOverride == null => "Fetching video info…",
            DownloadStatus.Downloading when Kind == DownloadKind.Convert =>
                $"Converting · {ProgressPercent:0.#}%",
            DownloadStatus.Downloading => (TotalSize > 0 || PercentOverride != null)
                ? $"Downloading · {ProgressPercent:0.#}%"
                : $"Downloading · {Formatting.Bytes(Downloaded)}",
            DownloadStatus.Connecting => "Connecting…",
            DownloadStatus.Paused => (TotalSize > 0 || PercentOverride != null)
                ? $"Paused · {ProgressPercent:0.#}%" : "Paused",
            DownloadStatus.Queued => "Queued",
            DownloadStatus.Completed => "Completed",
            DownloadStatus.Error => "Error: " + Error,
            _ => Status.ToString(),
        };

    public override string ToString() => FileName;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Each name must match a property exactly; a new display property missing from this list will
    /// not refresh in bound views.
    /// </summary>
    private static readonly string[] NotifyProps =
        { "Status", "StatusText", "StatusLine", "Downloaded", "Progress", "ProgressPercent",
          "SizeText", "SpeedText", "EtaText", "TotalSize", "FileName", "Category", "IsActive",
          "Host", "SubLine", "SaveFolder", "SpeedLimitBytesPerSec",
          "StatusShort", "LastTryText", "SizeShort", "EtaShort", "SpeedShort" };
    public void Notify()
    {
        // Without subscribers the loop is skipped, so calling `Notify` on an unbound item costs
        // almost nothing.
        if (PropertyChanged is null) return;
        foreach (var p in NotifyProps)
            PropertyChanged(this, new PropertyChangedEventArgs(p));
    }
}
