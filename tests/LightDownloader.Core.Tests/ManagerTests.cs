using System.Diagnostics;
using System.Text.Json;
using LightDownloader.Core.Models;
using LightDownloader.Core.Server;

namespace LightDownloader.Core.Tests;

/// <summary>DownloadManager as the program joins it, against a server on 127.0.0.1 that honours Range.</summary>
public class ManagerTests
{
    private readonly TestServer _server = new();
    private readonly string _dir = Support.NewDir();

    private DownloadItem AddFile(Core.Queue.DownloadManager mgr, string name, int size, bool start = true)
    {
        _server.Files[name] = Support.RandomBytes(size);
        return mgr.Add(new DownloadRequest { Url = _server.Url(name) }, start);
    }

    [Fact]
    public async Task FileArrivesWholeInSeveralSegments()
    {
        using var mgr = Support.Manager(_dir);
        var item = AddFile(mgr, "data.bin", 1_000_000);
        await Support.WaitFor(() => item.Status == DownloadStatus.Completed);
        Assert.Equal("data.bin", item.FileName);
        Assert.True(item.Segments.Count > 1);
        Assert.Equal(_server.Files["data.bin"], File.ReadAllBytes(Path.Combine(_dir, "dl", "data.bin")));
    }

    [Fact]
    public async Task SecondItemWaitsQueuedWhileOnlyOneMayRun()
    {
        using var mgr = Support.Manager(_dir, s => { s.MaxConcurrentDownloads = 1; s.SpeedLimitBytesPerSec = 400_000; });
        var first = AddFile(mgr, "one.bin", 600_000);
        var second = AddFile(mgr, "two.bin", 100_000);
        await Task.Delay(500);
        Assert.True(first.IsActive);
        Assert.Equal(DownloadStatus.Queued, second.Status);
        await Support.WaitFor(() => second.Status == DownloadStatus.Completed);
        Assert.True(second.LastTryAt >= first.CompletedAt);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)] // A server that ignores Range sends the whole file again.
    [InlineData(true, false)] // So does one that stops honouring it, to a one-connection download.
    public async Task PausedDownloadResumesAfterRestart(bool ranges, bool rangesOnResume)
    {
        _server.Ranges = ranges;
        DownloadItem item;
        using (var mgr = Support.Manager(_dir, s => { s.SpeedLimitBytesPerSec = 300_000; s.DefaultConnections = rangesOnResume ? 8 : 1; }))
        {
            item = AddFile(mgr, "resume.bin", 1_500_000);
            await Support.WaitFor(() => item.Downloaded > 200_000);
            mgr.Pause(item);
            await Support.WaitFor(() => item.Status == DownloadStatus.Paused);
        }
        using var again = Support.Manager(_dir, s => s.SpeedLimitBytesPerSec = 0);
        var loaded = Assert.Single(again.Items);
        Assert.Equal(DownloadStatus.Paused, loaded.Status);
        Assert.InRange(loaded.Downloaded, 200_000, 1_499_999);
        _server.Ranges = rangesOnResume;
        again.Start(loaded);
        await Support.WaitFor(() => loaded.Status == DownloadStatus.Completed);
        Assert.Equal(_server.Files["resume.bin"], File.ReadAllBytes(loaded.FullPath));
    }

    [Fact]
    public async Task UnreachableUrlEndsInError()
    {
        using var mgr = Support.Manager(_dir);
        var item = mgr.Add(new DownloadRequest { Url = $"http://127.0.0.1:{TestServer.FreePort()}/gone.zip" }, true);
        await Support.WaitFor(() => item.Status == DownloadStatus.Error);
        Assert.Contains("Couldn't reach the server", item.Error);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task GlobalOrPerItemLimitSlowsADownload(bool perItem)
    {
        using var mgr = Support.Manager(_dir);
        var sw = Stopwatch.StartNew();
        var item = AddFile(mgr, "slow.bin", 500_000, start: false);
        if (perItem) mgr.SetSpeedLimit(item, 250_000);
        else
        {
            var s = mgr.Settings.Clone();
            s.SpeedLimitBytesPerSec = 250_000;
            mgr.UpdateSettings(s);
        }
        mgr.Start(item);
        await Support.WaitFor(() => item.Status == DownloadStatus.Completed);
        Assert.True(sw.Elapsed.TotalSeconds >= 1.5, $"took {sw.Elapsed}");
    }

    [Fact]
    public async Task SchedulerStartsAPausedItemAtStartTime()
    {
        // The start fires during the minute it names, so leave time for it to be seen.
        if (DateTime.Now.Second > 50) await Task.Delay(TimeSpan.FromSeconds(61 - DateTime.Now.Second));
        using var mgr = Support.Manager(_dir);
        var item = AddFile(mgr, "later.bin", 50_000, start: false);
        await Task.Delay(1200);
        Assert.Equal(DownloadStatus.Paused, item.Status);
        var s = mgr.Settings.Clone();
        s.SchedulerEnabled = true;
        s.StartTime = DateTime.Now.ToString("HH:mm");
        mgr.UpdateSettings(s);
        await Support.WaitFor(() => item.Status == DownloadStatus.Completed, 5);
    }

    [Fact]
    public async Task ConvertRequestTurnsALocalClipIntoAnMp3BesideIt()
    {
        Support.LinkTools(_dir);
        var clip = Support.MakeClip(_dir);
        using var mgr = Support.Manager(_dir);
        var item = mgr.Add(new DownloadRequest { Url = clip, Kind = "convert", FileName = "clip.mp3", SaveFolder = _dir }, true);
        await Support.WaitFor(() => item.Status is DownloadStatus.Completed or DownloadStatus.Error);
        Assert.Equal(DownloadStatus.Completed, item.Status);
        Assert.True(new FileInfo(Path.Combine(_dir, "clip.mp3")).Length > 0);
    }

    [Fact]
    public async Task BridgeAddDownloadsIntoTheCategoryFolderAndConfigReflectsSettings()
    {
        var zips = Path.Combine(_dir, "zips");
        using var mgr = Support.Manager(_dir, s =>
        {
            s.CategoryFolders["Compressed"] = zips;
            s.DisabledBrowsers.Add("firefox");
            s.SkipSites = "bank.example";
        });
        using var bridge = new BridgeServer(mgr);
        bridge.Start(TestServer.FreePort());
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{bridge.Port}/") };

        var config = JsonDocument.Parse(await http.GetStringAsync("config?browser=firefox")).RootElement;
        Assert.False(config.GetProperty("capture").GetBoolean());
        Assert.Equal("bank.example", config.GetProperty("skip")[0].GetString());
        Assert.Contains("firefox", bridge.SeenBrowsers.Keys);

        _server.Files["pack.zip"] = Support.RandomBytes(200_000);
        var resp = await http.PostAsync("add", Support.Json(new { url = _server.Url("pack.zip"), fileName = "pack.zip" }));
        Assert.True(JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement.GetProperty("ok").GetBoolean());
        var item = Assert.Single(mgr.Items);
        await Support.WaitFor(() => item.Status == DownloadStatus.Completed);
        Assert.Equal(_server.Files["pack.zip"], File.ReadAllBytes(Path.Combine(zips, "pack.zip")));
    }
}
