namespace LightDownloader.Core.Util;

/// <summary>
/// Sorts files into the save-folder groups of the settings window by extension. A name that fits
/// none of them is "General", which has no entry of its own and goes to the download folder.
/// </summary>
public static class Categories
{
    public const string General = "General";

    private static readonly Dictionary<string, string[]> Extensions = new()
    {
        ["Compressed"] = new[] { "zip", "rar", "7z", "tar", "gz", "gzip", "bz2", "xz", "tgz", "zst", "arj", "lzh", "ace", "z", "sit", "sitx", "sea" },
        ["Documents"] = new[] { "pdf", "doc", "docx", "xls", "xlsx", "ppt", "pptx", "pps", "txt", "rtf", "odt", "ods", "epub" },
        ["Music"] = new[] { "mp3", "m4a", "aac", "wav", "wma", "flac", "ogg", "opus", "aif", "mpa", "ra" },
        ["Programs"] = new[] { "exe", "msi", "msu", "msix", "apk", "dmg", "deb", "rpm", "iso", "img", "bin" },
        ["Video"] = new[] { "mp4", "mkv", "avi", "mov", "wmv", "webm", "flv", "m4v", "3gp", "mpg", "mpeg", "mpe", "ogv", "rm", "rmvb", "asf", "qt", "ts" },
    };

    /// <summary>The categories after "General", in the order the settings window lists them.</summary>
    public static IReadOnlyList<string> All { get; } = Extensions.Keys.ToList();

    public static string FromFileName(string? fileName)
    {
        var ext = Path.GetExtension(fileName ?? "").TrimStart('.');
        foreach (var (category, list) in Extensions)
            if (list.Contains(ext, StringComparer.OrdinalIgnoreCase))
                return category;
        return General;
    }
}
