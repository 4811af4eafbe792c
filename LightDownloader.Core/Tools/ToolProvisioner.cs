using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LightDownloader.Core.Tools;

/// <summary>
/// Keeps yt-dlp, FFmpeg and Deno in the app's tools folder and fetches whichever of them is
/// missing in the background.
/// </summary>
public sealed class ToolProvisioner
{
    private const string YtDlpUrl =
        "https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe";

    private const string FfmpegZipUrl =
        "https://github.com/BtbN/FFmpeg-Builds/releases/download/latest/ffmpeg-master-latest-win64-gpl.zip";

    private static readonly string DenoZipUrl = "https://github.com/denoland/deno/releases/latest/download/deno-" +
        (RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "aarch64" : "x86_64") + "-pc-windows-msvc.zip";

    private readonly HttpClient _http;
    private int _running;

    public string ToolsDir { get; }

    /// <summary>Fired on a worker thread once all three tools are in place.</summary>
    public event Action ToolsChanged;

    public ToolProvisioner(HttpClient http, string dataDir)
    {
        _http = http;
        ToolsDir = Path.Combine(dataDir, "tools");
        Directory.CreateDirectory(ToolsDir);
    }

    public string YtDlpPath => Path.Combine(ToolsDir, "yt-dlp.exe");
    public string FfmpegPath => Path.Combine(ToolsDir, "ffmpeg.exe");
    public string DenoPath => Path.Combine(ToolsDir, "deno.exe");
    public bool HasYtDlp => File.Exists(YtDlpPath);
    public bool HasFfmpeg => File.Exists(FfmpegPath);
    public bool HasDeno => File.Exists(DenoPath);
    public bool Ready => HasYtDlp && HasFfmpeg && HasDeno;
    public bool IsBusy => Volatile.Read(ref _running) == 1;

    /// <summary>A JavaScript runtime for yt-dlp: the bundled deno, otherwise an installed node.</summary>
    public (string Runtime, string Path)? FindJsRuntime()
    {
        if (HasDeno)
            return ("deno", DenoPath);
        var node = FindOnPath("node.exe") ?? ExistingFile(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "nodejs", "node.exe"));
        return node == null ? null : ("node", node);
    }

    private static string FindOnPath(string exe)
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.None))
        {
            try
            {
                if (dir.Length > 0 && ExistingFile(Path.Combine(dir.Trim().Trim('"'), exe)) is { } found)
                    return found;
            }
            catch { }
        }
        return null;
    }

    private static string ExistingFile(string path) => File.Exists(path) ? path : null;

    public void EnsureInBackground()
    {
        if (Interlocked.Exchange(ref _running, 1) != 0)
            return;

        Task.Run(async () =>
        {
            try
            { await EnsureAsync().ConfigureAwait(false); }
            finally { Interlocked.Exchange(ref _running, 0); }
        });
    }

    /// <summary>Downloads yt-dlp, FFmpeg and Deno if they are missing, trying again until it works.</summary>
    public async Task EnsureAsync(CancellationToken ct = default)
    {
        // Every failed try below must be followed by a pause — without one a machine that can
        // never reach these downloads would loop against them non-stop.
        for (int attempt = 0; attempt < 30 && !Ready; attempt++)
        {
            try
            {
                // Nothing to try while offline; wait and check again.
                if (!NetworkInterface.GetIsNetworkAvailable())
                {
                    await Task.Delay(TimeSpan.FromSeconds(30), ct).ConfigureAwait(false);
                    continue;
                }

                if (!HasYtDlp)
                    await DownloadYtDlpAsync(ct).ConfigureAwait(false);
                if (!HasFfmpeg)
                    await DownloadFfmpegAsync(ct).ConfigureAwait(false);
                if (!HasDeno)
                    await DownloadDenoAsync(ct).ConfigureAwait(false);
                if (Ready)
                { ToolsChanged?.Invoke(); return; }
            }
            catch (OperationCanceledException)
            { throw; }
            catch
            {
                // No internet, GitHub being slow, a virus scanner grabbing the file: just leave the
                // smart download off and try again later.
            }

            await Task.Delay(TimeSpan.FromSeconds(Math.Min(300, 30 * (attempt + 1))), ct).ConfigureAwait(false);
        }

        if (Ready)
            ToolsChanged?.Invoke();
    }

    private async Task DownloadYtDlpAsync(CancellationToken ct)
    {
        var tmp = YtDlpPath + ".tmp";
        await using (var src = await _http.GetStreamAsync(YtDlpUrl, ct).ConfigureAwait(false))
        await using (var dst = File.Create(tmp))
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);

        File.Move(tmp, YtDlpPath, overwrite: true);
    }

    private async Task DownloadFfmpegAsync(CancellationToken ct)
    {
        var zipPath = Path.Combine(ToolsDir, "ffmpeg-download.zip");
        await using (var src = await _http.GetStreamAsync(FfmpegZipUrl, ct).ConfigureAwait(false))
        await using (var dst = File.Create(zipPath))
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);

        // Both are extracted to .tmp files first and ffmpeg.exe, which HasFfmpeg checks, is moved
        // in last, so an extraction that fails halfway leaves no tool that looks ready.
        using (var zip = ZipFile.OpenRead(zipPath))
        {
            foreach (var entry in zip.Entries)
            {
                var name = Path.GetFileName(entry.FullName);
                if (name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase)
                    || name.Equals("ffprobe.exe", StringComparison.OrdinalIgnoreCase))
                    entry.ExtractToFile(Path.Combine(ToolsDir, name + ".tmp"), overwrite: true);
            }
        }
        File.Move(Path.Combine(ToolsDir, "ffprobe.exe.tmp"), Path.Combine(ToolsDir, "ffprobe.exe"), overwrite: true);
        File.Move(FfmpegPath + ".tmp", FfmpegPath, overwrite: true);

        try { File.Delete(zipPath); } catch { }
    }

    /// <summary>
    /// Fetches a JavaScript runtime along with the other tools, so yt-dlp does not depend on
    /// whatever the machine happens to have installed.
    /// </summary>
    private async Task DownloadDenoAsync(CancellationToken ct)
    {
        // Deno publishes a checksum next to the archive; the archive is checked against it
        // before deno.exe is written, so a damaged download is never left behind as deno.exe.
        var sums = await _http.GetStringAsync(DenoZipUrl + ".sha256sum", ct).ConfigureAwait(false);
        var expected = System.Text.RegularExpressions.Regex.Match(sums, @"\b[0-9a-fA-F]{64}\b").Value;
        if (expected.Length == 0)
            throw new InvalidDataException("No SHA-256 published for deno.");

        var zipPath = Path.Combine(ToolsDir, "deno-download.zip");
        try
        {
            await using (var src = await _http.GetStreamAsync(DenoZipUrl, ct).ConfigureAwait(false))
            await using (var dst = File.Create(zipPath))
                await src.CopyToAsync(dst, ct).ConfigureAwait(false);

            string actual;
            await using (var check = File.OpenRead(zipPath))
                actual = System.Convert.ToHexString(await SHA256.HashDataAsync(check, ct).ConfigureAwait(false));

            if (!actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The deno download is damaged.");

            var tmp = DenoPath + ".tmp";
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                var entry = System.Linq.Enumerable.FirstOrDefault(zip.Entries,
                    e => Path.GetFileName(e.FullName).Equals("deno.exe", StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidDataException("deno.exe is missing from the download.");
                entry.ExtractToFile(tmp, overwrite: true);
            }
            File.Move(tmp, DenoPath, overwrite: true);
        }
        finally
        {
            try { File.Delete(zipPath); } catch { }
        }
    }
}
