/*
 * Tests video items end to end. The constructor prepares tools in a fresh directory, makes a clip
 * there, serves it from the local server and builds the manager. The tests read the clip's format
 * list, download it as best video or as mp3, check the error from a missing URL, and request the
 * same format list over the HTTP bridge.
 */
using System.Text.Json;
using LightDownloader.Core.Models;
using LightDownloader.Core.Queue;
using LightDownloader.Core.Server;

namespace LightDownloader.Core.Tests;

/// <summary>Video items and format lists through DownloadManager, with Debian's yt-dlp and ffmpeg.</summary>
public class VideoTests : IDisposable
{
    private readonly TestServer _server = new();
    private readonly string _dir = Support.NewDir();
    private readonly DownloadManager _mgr;
    private readonly byte[] _clip;

    public VideoTests()
    {
        Support.LinkTools(_dir);
        // The served bytes are kept so the best-format download can be compared byte for byte.
        _clip = _server.Files["clip.mp4"] = File.ReadAllBytes(Support.MakeClip(_dir));
        _mgr = Support.Manager(_dir);
    }

    public void Dispose() => _mgr.Dispose();

    private async Task<DownloadItem> Fetch(string path, string format)
    {
        // The dotted title "Clip v1.2 final" checks that the file name keeps "v1.2" and only gains
        // the format's extension.
        var item = _mgr.Add(new DownloadRequest { Url = _server.Url(path), Kind = "video", Format = format, Title = "Clip v1.2 final" }, true);
        // Error is also a final state, so the test for a missing URL returns instead of waiting
        // until the timeout.
        await Support.WaitFor(() => item.Status is DownloadStatus.Completed or DownloadStatus.Error, 60);
        return item;
    }

    [Fact]
    public async Task FormatListOfAServedClip()
    {
        var info = await _mgr.GetMediaInfoAsync(new DownloadRequest { Url = _server.Url("clip.mp4") });
        // For a plain served file, the title is the file name without its extension, and "best" is
        // the only option.
        Assert.Equal("clip", info.Title);
        Assert.Equal("best", info.Options.Single().Id);
    }

    [Fact]
    public async Task BestVideoDownloadEqualsTheServedClip()
    {
        var item = await Fetch("clip.mp4", "best");
        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal("Clip v1.2 final.mp4", item.FileName);
        Assert.Equal(100, item.PercentOverride);
        Assert.Equal(_clip, File.ReadAllBytes(Path.Combine(_dir, "dl", "Clip v1.2 final.mp4")));
    }

    [Fact]
    public async Task Mp3DownloadLeavesAnMp3()
    {
        var item = await Fetch("clip.mp4", "mp3");
        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.Equal("Clip v1.2 final.mp3", item.FileName);
        // After conversion, TotalSize must match the mp3 on disk, not the size of the served clip.
        Assert.Equal(new FileInfo(item.FullPath).Length, item.TotalSize);
    }

    [Fact]
    public async Task UnreadableUrlEndsInErrorWithYtDlpsWords()
    {
        var item = await Fetch("missing.mp4", "best");
        Assert.Equal(DownloadStatus.Error, item.Status);
        // The item's error text carries yt-dlp's own output, which contains "ERROR".
        Assert.Contains("ERROR", item.Error);
    }

    [Fact]
    public async Task BridgeListsMediaFormats()
    {
        // The bridge listens on a free port and answers with ok, title and options, the same data
        // GetMediaInfoAsync returns.
        using var bridge = new BridgeServer(_mgr);
        bridge.Start(TestServer.FreePort());
        var resp = await new HttpClient().PostAsync($"http://127.0.0.1:{bridge.Port}/media/formats", Support.Json(new { url = _server.Url("clip.mp4") }));
        var root = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement;
        Assert.True(root.GetProperty("ok").GetBoolean());
        Assert.Equal("clip", root.GetProperty("title").GetString());
        Assert.Equal("best", root.GetProperty("options")[0].GetProperty("id").GetString());
    }
}
