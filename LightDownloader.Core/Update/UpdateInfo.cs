namespace LightDownloader.Core.Update;

/// <summary>One release as the update feed describes it.</summary>
public sealed class UpdateInfo
{
    /// <summary>As shown to the user and as stored in SkippedVersion, e.g. "1.4.0".</summary>
    public string Version { get; set; } = "";
    /// <summary>The installer's address.</summary>
    public string Url { get; set; } = "";
    /// <summary>Installer size in bytes; 0 when unknown.</summary>
    public long Size { get; set; }
    public string? Notes { get; set; }
}
