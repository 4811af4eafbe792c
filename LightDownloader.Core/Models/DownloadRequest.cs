using System.Collections.Generic;

namespace LightDownloader.Core.Models;

/// <summary>JSON payload sent from the browser extension to start a download.</summary>
public sealed class DownloadRequest
{
    public string Url { get; set; } = "";
    public string? FileName { get; set; }
    public long FileSize { get; set; } = -1;
    public string? Referrer { get; set; }
    public string? UserAgent { get; set; }
    public string? Cookies { get; set; }
    public Dictionary<string, string>? Headers { get; set; }
    /// <summary>"file" (default), "video" — video URLs are routed to yt-dlp — or "convert",
    /// where Url is a local file for ffmpeg.</summary>
    public string? Kind { get; set; }
    /// <summary>Video/audio only: "video", "mp3", or "m4a".</summary>
    public string? Format { get; set; }
    public string? Title { get; set; }
    public string? Browser { get; set; }
    /// <summary>Explicit save folder (e.g. from the in-download Move action);
    /// overrides the category folder and the prompt.</summary>
    public string? SaveFolder { get; set; }
}
