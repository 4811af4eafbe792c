/*
 * Lists the states a download passes through and the three kinds of job.
 */
namespace LightDownloader.Core.Models;

public enum DownloadStatus
{
    Queued,
    Connecting,
    Downloading,
    Paused,
    Completed,
    Error
}

public enum DownloadKind
{
    Http,
    Video,
    /// <summary>Convert a local file to another format with ffmpeg.</summary>
    Convert
}
