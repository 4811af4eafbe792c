/*
 * Reads the release feed, a small JSON object (version, url, size, notes), and downloads the
 * installer it names into an update folder under the temp folder. The installer runs after the
 * app has exited, so it can't delete itself; CleanupDownloads clears it on the next start.
 */
using System.Net.Http;
using System.Text.Json;

namespace LightDownloader.Core.Update;

/// <summary>Checks the program's site for a newer release and fetches its installer.</summary>
public sealed class AppUpdater
{
    public const string DefaultFeedUrl = "https://www.example/light-downloader/update.json";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static string DownloadFolder => Path.Combine(Path.GetTempPath(), "LightDownloader-update");

    private readonly HttpClient _http;
    private readonly string _feedUrl;

    public AppUpdater(HttpClient http, string feedUrl = DefaultFeedUrl)
    {
        _http = http;
        _feedUrl = feedUrl;
    }

    /// <summary>
    /// The feed's release when it is newer than <paramref name="current"/>, else null. Network and
    /// format errors are thrown, so a manual check can say it couldn't check.
    /// </summary>
    public async Task<UpdateInfo?> CheckAsync(Version current)
    {
        var json = await _http.GetStringAsync(_feedUrl).ConfigureAwait(false);
        var info = JsonSerializer.Deserialize<UpdateInfo>(json, Json);
        if (info == null || !System.Version.TryParse(info.Version.TrimStart('v', 'V'), out var latest))
            throw new InvalidDataException("The update feed has no valid version.");
        return Full(latest) > Full(current) ? info : null;
    }

    /// <summary>
    /// Fills missing parts with 0: Version treats "1.2" as older than "1.2.0.0", and the assembly
    /// version always has four parts.
    /// </summary>
    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>
    /// Downloads the installer and returns its path. Total is Content-Length, else the feed's size;
    /// a failed or cancelled download deletes what it wrote.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInfo info, IProgress<(long Done, long Total)> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(DownloadFolder);
        var name = Path.GetFileName(new Uri(info.Url).AbsolutePath);
        var path = Path.Combine(DownloadFolder, string.IsNullOrWhiteSpace(name) ? "LightDownloader-setup.exe" : name);
        try
        {
            using var resp = await _http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            long total = resp.Content.Headers.ContentLength ?? info.Size;
            await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using var dst = File.Create(path);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await src.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                done += read;
                progress.Report((done, total));
            }
        }
        catch
        {
            try { File.Delete(path); } catch { }
            throw;
        }
        return path;
    }

    /// <summary>Deletes installers left from an update that already ran.</summary>
    public static void CleanupDownloads()
    {
        try
        {
            foreach (var file in Directory.EnumerateFiles(DownloadFolder))
                try { File.Delete(file); } catch { }
        }
        catch { }
    }
}
