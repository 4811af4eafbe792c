/*
 * Drives yt-dlp for video items and for format lists. Both run yt-dlp with the request's referrer,
 * user agent and cookies. A download names its output after the item's file name plus yt-dlp's own
 * extension, turns "[download]  45.3%" lines into item.PercentOverride, and learns the final file
 * from --print after_move:filepath. As with FfmpegConverter, the last error lines are kept so a
 * failed run can say why.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LightDownloader.Core.Models;
using LightDownloader.Core.Tools;
using LightDownloader.Core.Util;
using LightDownloader.Core.Video;

namespace LightDownloader.Core.Engine;

/// <summary>Downloads video and audio through yt-dlp, in the format the user picked.</summary>
public sealed class VideoFetcher
{
    private static readonly Regex PercentRx = new(@"^\[download\]\s+(\d+(?:\.\d+)?)%", RegexOptions.Compiled);

    private readonly ToolProvisioner _tools;

    public VideoFetcher(ToolProvisioner tools) => _tools = tools;

    /// <summary>Runs "yt-dlp -J" and turns its JSON into the options list.</summary>
    public async Task<MediaInfo> GetInfoAsync(DownloadRequest request, CancellationToken ct = default)
    {
        var args = new List<string> { "-J", "--no-playlist" };
        AddContext(args, request.Referrer, request.UserAgent, request.Cookies);
        args.Add(request.Url);
        var json = await RunAsync(args, null, ct).ConfigureAwait(false);
        return MediaInfo.Parse(json, canConvertAudio: _tools.HasFfmpeg);
    }

    public async Task DownloadAsync(DownloadItem item, CancellationToken ct)
    {
        var format = item.VideoFormat?.Trim().ToLowerInvariant() ?? "";
        if (format == "mp3" && !_tools.HasFfmpeg)
            throw new InvalidOperationException("ffmpeg is still downloading in the background. Try again shortly.");

        Directory.CreateDirectory(item.SaveFolder);
        // Only a media extension is taken off: a title such as "Dr. Who" is a name, not "Dr" plus
        // an extension. yt-dlp reads '%' as the start of a template field.
        var stem = (Categories.FromFileName(item.FileName) is "Video" or "Music"
            ? Path.GetFileNameWithoutExtension(item.FileName) : item.FileName).Replace("%", "%%");
        var args = new List<string>
        {
            "--newline", "--progress", "--no-playlist", "--encoding", "utf-8",
            "--print", "after_move:filepath",
            "-o", Path.Combine(item.SaveFolder, stem + ".%(ext)s"),
        };
        args.AddRange(format switch
        {
            // A direct media link has no separate audio stream, so "b" is the fallback to extract from.
            "mp3" => new[] { "-f", "ba/b", "-x", "--audio-format", "mp3", "--audio-quality", "320K" },
            "m4a" => new[] { "-f", "ba[ext=m4a]/ba" },
            _ when format.Length > 0 && format.All(char.IsDigit) =>
                new[] { "-f", $"bv*[height<={format}]+ba/b[height<={format}]/b", "--merge-output-format", "mp4" },
            _ => new[] { "-f", "bv*+ba/b", "--merge-output-format", "mp4" },
        });
        if (_tools.HasFfmpeg)
            args.AddRange(new[] { "--ffmpeg-location", _tools.FfmpegPath });
        if (_tools.FindJsRuntime() is { } js)
            args.AddRange(new[] { "--js-runtimes", $"{js.Runtime}:{js.Path}" });
        AddContext(args, item.Referrer, item.UserAgent, item.Cookies);
        args.Add(item.Url);

        var output = await RunAsync(args, line =>
        {
            var m = PercentRx.Match(line);
            if (m.Success)
                item.PercentOverride = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        }, ct).ConfigureAwait(false);

        // The printed path is the last line that names an existing file.
        var path = output.Split('\n').Select(l => l.Trim()).LastOrDefault(File.Exists);
        if (path != null)
        {
            item.FileName = Path.GetFileName(path);
            item.TotalSize = new FileInfo(path).Length;
        }
        item.PercentOverride = 100;
    }

    private static void AddContext(List<string> args, string? referrer, string? userAgent, string? cookies)
    {
        if (!string.IsNullOrEmpty(referrer)) args.AddRange(new[] { "--referer", referrer });
        if (!string.IsNullOrEmpty(userAgent)) args.AddRange(new[] { "--user-agent", userAgent });
        if (!string.IsNullOrEmpty(cookies)) args.AddRange(new[] { "--add-header", "Cookie:" + cookies });
    }

    /// <summary>
    /// Runs yt-dlp and returns its standard output. Every line of both streams goes to onLine, since
    /// --print makes yt-dlp quiet and its progress then goes to standard error.
    /// </summary>
    private async Task<string> RunAsync(List<string> args, Action<string>? onLine, CancellationToken ct)
    {
        if (!_tools.HasYtDlp)
            throw new InvalidOperationException("yt-dlp is still downloading in the background. Try again shortly.");

        var psi = new ProcessStartInfo
        {
            FileName = _tools.YtDlpPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);

        using var proc = new Process { StartInfo = psi };
        var output = new StringBuilder();
        var errTail = new Queue<string>();
        proc.OutputDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            lock (output) output.AppendLine(e.Data);
            onLine?.Invoke(e.Data);
        };
        proc.ErrorDataReceived += (_, e) =>
        {
            if (e.Data == null) return;
            onLine?.Invoke(e.Data);
            if (PercentRx.IsMatch(e.Data)) return;
            lock (errTail)
            {
                errTail.Enqueue(e.Data);
                while (errTail.Count > 10) errTail.Dequeue();
            }
        };

        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        try
        {
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            throw;
        }

        if (proc.ExitCode != 0)
        {
            lock (errTail)
                throw new Exception(errTail.Count > 0 ? string.Join(" | ", errTail) : $"yt-dlp exited with code {proc.ExitCode}");
        }
        lock (output) return output.ToString();
    }
}
