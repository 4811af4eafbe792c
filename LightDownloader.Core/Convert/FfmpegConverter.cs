/*
 * Runs ffmpeg on the local source path held in item.Url and writes to item.FullPath, adding
 * encoder arguments chosen from the output's extension. Standard error is read line by line on an
 * event thread. The first Duration line sets the total, and each later time= line turns into
 * item.PercentOverride. The last ten error lines are kept so a non-zero exit can report them, and
 * cancelling kills ffmpeg and deletes the partial output.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using LightDownloader.Core.Models;
using LightDownloader.Core.Tools;

namespace LightDownloader.Core.Convert;

/// <summary>
/// Converts a local media file to the target container/codec with ffmpeg:
/// "-y -i input -format-specific-args output". Progress comes from
/// ffmpeg's "time=" lines, using the "Duration:" line for the total.
/// </summary>
public sealed class FfmpegConverter
{
    private static readonly Regex DurationRx = new(@"Duration:\s*(\d+):(\d+):(\d+\.\d+)", RegexOptions.Compiled);
    private static readonly Regex TimeRx = new(@"time=\s*(\d+):(\d+):(\d+\.\d+)", RegexOptions.Compiled);

    private readonly ToolProvisioner _tools;

    public FfmpegConverter(ToolProvisioner tools) => _tools = tools;

    public async Task RunAsync(DownloadItem item, CancellationToken ct)
    {
        if (!_tools.HasFfmpeg)
            throw new InvalidOperationException("ffmpeg is still downloading in the background. Try again shortly.");

        var input = item.Url;
        var output = item.FullPath;

        if (!File.Exists(input)) throw new FileNotFoundException("Source file not found.", input);
        Directory.CreateDirectory(item.SaveFolder);

        var psi = new ProcessStartInfo
        {
            FileName = _tools.FfmpegPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // -y lets ffmpeg overwrite an existing output without prompting, since a prompt would wait
        // for input.
        psi.ArgumentList.Add("-y");
        psi.ArgumentList.Add("-i");
        psi.ArgumentList.Add(input);
        // ArgumentList passes paths with spaces without quoting, and the output options sit
        // between the input and the output path, where ffmpeg expects them.
        foreach (var a in ArgsForTarget(Path.GetExtension(output))) psi.ArgumentList.Add(a);
        psi.ArgumentList.Add(output);

        using var proc = new Process { StartInfo = psi, EnableRaisingEvents = true };
        double totalSec = 0;
        var errTail = new Queue<string>();

        proc.ErrorDataReceived += (_, e) =>
        {
            var line = e.Data;
            if (line == null) return;
            errTail.Enqueue(line);
            while (errTail.Count > 10) errTail.Dequeue();

            // The total is set once, and time= lines give no percent until then. For example,
            // Duration 00:02:00.00 is 120 s, so time=00:00:30.00 gives 25.
            if (totalSec <= 0)
            {
                var d = DurationRx.Match(line);
                if (d.Success) totalSec = ToSeconds(d.Groups[1].Value, d.Groups[2].Value, d.Groups[3].Value);
            }
            var t = TimeRx.Match(line);
            if (t.Success && totalSec > 0)
            {
                var cur = ToSeconds(t.Groups[1].Value, t.Groups[2].Value, t.Groups[3].Value);
                item.PercentOverride = Math.Clamp(cur / totalSec * 100.0, 0, 100);
            }
        };

        proc.Start();
        proc.BeginErrorReadLine();
        _ = proc.StandardOutput.ReadToEndAsync(ct); // drain stdout so it can't block

        try
        {
            await proc.WaitForExitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Kill and delete are each wrapped on their own, so a failure in either still rethrows
            // the cancellation. The wait lets ffmpeg release the output before it is deleted.
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); proc.WaitForExit(); } catch { }
            try { if (File.Exists(output)) File.Delete(output); } catch { }
            throw;
        }

        if (proc.ExitCode != 0)
        {
            var msg = errTail.Count > 0 ? string.Join(" | ", errTail) : $"ffmpeg exited with code {proc.ExitCode}";
            throw new Exception(msg);
        }

        item.PercentOverride = 100;
        if (File.Exists(output)) item.TotalSize = new FileInfo(output).Length;
    }

    /// <summary>
    /// Unknown extensions add no arguments, which leaves ffmpeg's defaults for that output; .mkv
    /// copies the streams without re-encoding.
    /// </summary>
    private static IEnumerable<string> ArgsForTarget(string ext) =>
        ext.ToLowerInvariant() switch
        {
            ".mp3" => new[] { "-vn", "-b:a", "192k" },
            ".m4a" or ".aac" => new[] { "-vn", "-c:a", "aac", "-b:a", "192k" },
            ".wav" => new[] { "-vn" },
            ".mp4" => new[] { "-c:v", "libx264", "-preset", "veryfast", "-c:a", "aac" },
            ".mkv" => new[] { "-c", "copy" },
            _ => Array.Empty<string>(),
        };

    /// <summary>
    /// The seconds part has a decimal point, so it is parsed with the invariant culture instead of
    /// the local number format.
    /// </summary>
    private static double ToSeconds(string h, string m, string s) =>
        int.Parse(h) * 3600 + int.Parse(m) * 60 + double.Parse(s, CultureInfo.InvariantCulture);
}
