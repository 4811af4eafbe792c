/*
 * Turns yt-dlp JSON into a title, a duration and a short list of download options. Parse reads
 * each "formats" entry, or the root itself when that array is absent, picks one audio-only format,
 * builds up to eight MP4 options keyed by height, adds a "best" fallback, then M4A and MP3
 * options. Sizes are -1 when unknown, which SizeText shows as empty.
 */
using System.Text.Json;

namespace LightDownloader.Core.Video;

/// Format options extracted from yt-dlp JSON — the pragmatic part: your own options
/// list (MP4 ladder/size, M4A, MP3) instead of yt-dlp's cluttered selector list.
public sealed record MediaOption(string Id, string Label, string Detail, long Size);

public sealed class MediaInfo
{
    public string Title { get; init; } = "";
    public double Duration { get; init; }
    public List<MediaOption> Options { get; init; } = new();

    private sealed record Fmt(string Ext, string VCodec, string ACodec, int Width, int Height, double Fps,
                              long Size)
    {
        /// <summary>
        /// An empty vcodec still counts as video when a height is present, while "none" always
        /// rules video out.
        /// </summary>
        public bool HasVideo => VCodec != "none" && (VCodec.Length > 0 || Height > 0);
        public bool HasAudio => ACodec != "none" && ACodec.Length > 0;
        /// <summary>
        /// True when there is no codec and no height; such entries still allow the "best" fallback.
        /// </summary>
        public bool Unknown => VCodec.Length == 0 && ACodec.Length == 0 && Height == 0;

        public static Fmt From(JsonElement f)
        {
            double size = Num(f, "filesize");
            // The approximate size is used only when the exact filesize is missing or not
            // positive.
            if (size <= 0) size = Num(f, "filesize_approx");
            return new(Str(f, "ext"), Str(f, "vcodec"), Str(f, "acodec"),
                (int)Num(f, "width"), (int)Num(f, "height"), Num(f, "fps"), (long)size);
        }
    }

    /// canConvertAudio — MP3 is offered only when audio conversion is possible.
    public static MediaInfo Parse(string json, bool canConvertAudio)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        var fmts = new List<Fmt>();
        if (root.TryGetProperty("formats", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var f in arr.EnumerateArray()) fmts.Add(Fmt.From(f));
        else
            fmts.Add(Fmt.From(root));

        double duration = Num(root, "duration");
        // Prefers the m4a extension before size, so a 3 MB m4a beats a 5 MB webm.
        var m4a = fmts.Where(f => f.HasAudio && !f.HasVideo).OrderByDescending(f => f.Ext == "m4a")
                      .ThenByDescending(f => f.Size).FirstOrDefault();

        var options = new List<MediaOption>();
        var byHeight = fmts.Where(f => f.HasVideo && f.Height > 0).GroupBy(f => f.Height)
                           .OrderByDescending(g => g.Key).Take(8);
        foreach (var g in byHeight)
        {
            // Within one height, an avc1 codec wins first, then the mp4 container, then the
            // largest size.
            var pick = g.OrderByDescending(f => f.VCodec.StartsWith("avc1", StringComparison.Ordinal))
                        .ThenByDescending(f => f.Ext == "mp4").ThenByDescending(f => f.Size).First();
            // Video-only picks add the audio size, so 40 MB plus a 3 MB m4a gives 43 MB; an
            // unknown video size gives -1.
            long total = pick.Size > 0 ? pick.Size + (pick.HasAudio ? 0 : Math.Max(0, m4a?.Size ?? 0)) : -1;
            double fps = g.Max(f => f.Fps);
            // The frame rate is appended only above 30, so 1080 at 59.94 fps becomes "MP4
            // 1080p60".
            string label = $"MP4 {g.Key}p" + (fps > 30 ? ((int)Math.Round(fps)).ToString() : "");
            string detail = pick.Width > 0 ? $"{pick.Width}×{g.Key}" : $"{g.Key}p";
            options.Add(new MediaOption(g.Key.ToString(), label, detail, total));
        }
        // Runs only when no format had a usable height.
        if (options.Count == 0 && fmts.Any(f => f.HasVideo || f.Unknown))
            options.Add(new MediaOption("best", "Best quality",
                fmts.FirstOrDefault(f => f.Ext.Length > 0)?.Ext.ToUpperInvariant() ?? "", -1));

        if (m4a is not null)
        {
            // A non-m4a audio source gets size -1.
            options.Add(new MediaOption("m4a", "M4A audio", "AAC", m4a.Ext == "m4a" ? m4a.Size : -1));
            if (canConvertAudio)
                options.Add(new MediaOption("mp3", "MP3 audio", "320 kbps",
                    duration > 0 ? (long)(duration * 320000 / 8) : -1));
        }

        return new MediaInfo
        {
            Title = root.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
            Duration = duration,
            Options = options,
        };
    }

    /// Size for display — '~' marks an estimate; -1 (unknown) → empty.
    public static string SizeText(long size) => size > 0 ? "~" + Util.Formatting.Bytes(size) : "";

    private static double Num(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
}
