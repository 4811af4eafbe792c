using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using LightDownloader.Core.Convert;
using LightDownloader.Core.Engine;
using LightDownloader.Core.Http;
using LightDownloader.Core.Models;
using LightDownloader.Core.Server;
using LightDownloader.Core.Tools;
using LightDownloader.Core.Video;

namespace LightDownloader.Core.Tests;

/// <summary>The first commit's parts on their own: engine, limiter, probe, parser, bridge, tools, converter.</summary>
public class PartsTests
{
    private static async Task<DownloadItem> RunEngine(TestServer server, string path)
    {
        var item = new DownloadItem { Url = server.Url(path), SaveFolder = Support.NewDir() };
        await new DownloadEngine(new HttpClient(), new RateLimiter(0)).RunAsync(item, CancellationToken.None);
        return item;
    }

    [Fact]
    public async Task ServerIgnoringRangeGivesWholeFileInOneStream()
    {
        using var server = new TestServer { Ranges = false };
        var body = server.Files["big.bin"] = Support.RandomBytes(700_000);
        var item = await RunEngine(server, "big.bin");
        Assert.False(item.SupportsRanges);
        Assert.Single(item.Segments);
        Assert.Equal(body, File.ReadAllBytes(item.FullPath));
    }

    [Fact]
    public async Task ChunkedBodySetsTotalSizeAtTheEnd()
    {
        using var server = new TestServer { Ranges = false, Chunked = true };
        var body = server.Files["stream.bin"] = Support.RandomBytes(300_000);
        var item = await RunEngine(server, "stream.bin");
        Assert.Equal(body.Length, item.TotalSize);
        Assert.Equal(body, File.ReadAllBytes(item.FullPath));
    }

    [Fact]
    public async Task RateLimiterSlowsToItsRateAndZeroIsUnlimited()
    {
        var sw = Stopwatch.StartNew();
        var free = new RateLimiter(0);
        for (int i = 0; i < 20; i++) await free.ThrottleAsync(65536, default);
        Assert.True(sw.ElapsedMilliseconds < 200);

        var limited = new RateLimiter(200_000);
        sw.Restart();
        for (int i = 0; i < 5; i++) await limited.ThrottleAsync(60_000, default);
        Assert.InRange(sw.Elapsed.TotalSeconds, 1.3, 3.0);

        // A rate below one read's size still lets the read through once enough time has passed.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        sw.Restart();
        await new RateLimiter(50_000).ThrottleAsync(65536, cts.Token);
        Assert.InRange(sw.Elapsed.TotalSeconds, 1.0, 3.0);
    }

    [Fact]
    public async Task ProbeNamesFromContentDispositionElseFromUrl()
    {
        using var server = new TestServer { Disposition = "attachment; filename=\"report 1.pdf\"" };
        server.Files["get/file"] = server.Files["dir/archive.zip"] = Support.RandomBytes(10);
        var http = new HttpClient();
        var named = await HttpProbe.ProbeAsync(http, new DownloadItem { Url = server.Url("get/file") }, default);
        Assert.Equal("report 1.pdf", named.FileName);
        Assert.True(named.SupportsRanges);
        Assert.Equal(10, named.TotalSize);
        server.Disposition = null;
        var fromUrl = await HttpProbe.ProbeAsync(http, new DownloadItem { Url = server.Url("dir/archive.zip") }, default);
        Assert.Equal("archive.zip", fromUrl.FileName);
    }

    [Fact]
    public void MediaInfoBuildsHeightAudioAndBestOptions()
    {
        const string json = """
        {"title":"Talk","duration":10,"formats":[
          {"ext":"mp4","vcodec":"avc1.64","acodec":"none","width":1920,"height":1080,"fps":30,"filesize":1000},
          {"ext":"webm","vcodec":"vp9","acodec":"none","width":1920,"height":1080,"fps":30,"filesize":900},
          {"ext":"mp4","vcodec":"avc1.4d","acodec":"mp4a","width":1280,"height":720,"fps":60,"filesize":500},
          {"ext":"m4a","vcodec":"none","acodec":"mp4a.40.2","filesize":200}]}
        """;
        var info = MediaInfo.Parse(json, canConvertAudio: true);
        Assert.Equal("Talk", info.Title);
        Assert.Equal(new[] { "1080", "720", "m4a", "mp3" }, info.Options.Select(o => o.Id));
        Assert.Equal(("MP4 1080p", "1920×1080", 1200L), (info.Options[0].Label, info.Options[0].Detail, info.Options[0].Size));
        Assert.Equal(("MP4 720p60", 500L), (info.Options[1].Label, info.Options[1].Size));
        Assert.Equal(10 * 320000 / 8, info.Options[3].Size);
        Assert.DoesNotContain(MediaInfo.Parse(json, canConvertAudio: false).Options, o => o.Id == "mp3");

        var bare = MediaInfo.Parse("""{"title":"clip","formats":[{"ext":"mp4","vcodec":null}]}""", true);
        Assert.Equal(("best", "MP4"), (bare.Options.Single().Id, bare.Options.Single().Detail));
    }

    [Fact]
    public async Task BridgeRefusesPagesAndBadRequests()
    {
        var dir = Support.NewDir();
        using var mgr = Support.Manager(dir);
        using var bridge = new BridgeServer(mgr);
        bridge.Start(TestServer.FreePort());
        var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{bridge.Port}/") };

        async Task<HttpStatusCode> Send(HttpMethod method, string path, string? origin = null, string? body = null)
        {
            var req = new HttpRequestMessage(method, path);
            if (origin != null) req.Headers.TryAddWithoutValidation("Origin", origin);
            if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            return (await http.SendAsync(req)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.OK, await Send(HttpMethod.Get, "ping", "chrome-extension://abc"));
        Assert.Equal(HttpStatusCode.Forbidden, await Send(HttpMethod.Get, "ping", "https://page.example"));
        Assert.Equal(HttpStatusCode.BadRequest, await Send(HttpMethod.Post, "add", body: "{}"));
        Assert.Equal(HttpStatusCode.NotFound, await Send(HttpMethod.Get, "nothing"));
        Assert.Equal(HttpStatusCode.NoContent, await Send(HttpMethod.Options, "add", "https://page.example"));
        Assert.Empty(mgr.Items);
    }

    /// <summary>Serves the three tool downloads from memory, the way their sites would.</summary>
    private sealed class ToolSites(bool goodChecksum) : HttpMessageHandler
    {
        public static byte[] Zip(params string[] entries)
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                foreach (var e in entries)
                    using (var w = new StreamWriter(zip.CreateEntry(e).Open())) w.Write("binary " + e);
            return ms.ToArray();
        }

        private readonly byte[] _ffmpeg = Zip("ffmpeg-build/bin/ffmpeg.exe", "ffmpeg-build/bin/ffprobe.exe", "ffmpeg-build/README.txt");
        private readonly byte[] _deno = Zip("deno.exe");
        public int DenoZips, FfmpegZips;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var url = request.RequestUri!.ToString();
            byte[] body = url.EndsWith("yt-dlp.exe") ? Encoding.ASCII.GetBytes("yt-dlp")
                : url.EndsWith(".sha256sum") ? Encoding.ASCII.GetBytes(
                    (goodChecksum ? System.Convert.ToHexString(SHA256.HashData(_deno)) : new string('0', 64)) + "  deno.zip")
                : url.Contains("ffmpeg") ? _ffmpeg
                : url.Contains("deno") ? _deno : throw new InvalidOperationException(url);
            if (body == _deno) Interlocked.Increment(ref DenoZips);
            if (body == _ffmpeg) Interlocked.Increment(ref FfmpegZips);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ToolsLandAndADamagedDenoIsNotKept(bool goodChecksum)
    {
        var sites = new ToolSites(goodChecksum);
        var tools = new ToolProvisioner(new HttpClient(sites), Support.NewDir());
        using var cts = new CancellationTokenSource();
        var ensure = tools.EnsureAsync(cts.Token);
        if (!goodChecksum)
        {
            // A damaged archive is retried later; stop the wait that follows the first try.
            await Support.WaitFor(() => sites.DenoZips > 0);
            await Task.Delay(300);
            cts.Cancel();
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ensure);
        }
        else await ensure;

        Assert.True(tools.HasYtDlp && tools.HasFfmpeg && File.Exists(Path.Combine(tools.ToolsDir, "ffprobe.exe")));
        Assert.Equal(goodChecksum, tools.HasDeno);
        Assert.False(File.Exists(Path.Combine(tools.ToolsDir, "README.txt")));
    }

    [Fact]
    public async Task FfmpegIsNotKeptWhenItsExtractionFails()
    {
        var sites = new ToolSites(goodChecksum: true);
        var tools = new ToolProvisioner(new HttpClient(sites), Support.NewDir());
        // A folder in ffprobe.exe's place makes the extraction fail halfway, as a locked file would.
        Directory.CreateDirectory(Path.Combine(tools.ToolsDir, "ffprobe.exe"));
        using var cts = new CancellationTokenSource();
        var ensure = tools.EnsureAsync(cts.Token);
        await Support.WaitFor(() => sites.FfmpegZips > 0);
        await Task.Delay(300);
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ensure);
        Assert.False(tools.HasFfmpeg);
    }

    [Fact]
    public async Task FfmpegConvertsWithProgressAndReportsABrokenSource()
    {
        var dir = Support.NewDir();
        Support.LinkTools(dir);
        var converter = new FfmpegConverter(new ToolProvisioner(new HttpClient(), dir));
        var item = new DownloadItem { Url = Support.MakeClip(dir), SaveFolder = Path.Combine(dir, "out"), FileName = "clip.mp3" };
        await converter.RunAsync(item, default);
        Assert.Equal(100, item.PercentOverride);
        Assert.Equal(new FileInfo(item.FullPath).Length, item.TotalSize);

        var broken = Path.Combine(dir, "broken.mp4");
        File.WriteAllText(broken, "not a video");
        var ex = await Assert.ThrowsAnyAsync<Exception>(() =>
            converter.RunAsync(new DownloadItem { Url = broken, SaveFolder = dir, FileName = "x.mp3" }, default));
        Assert.Contains("Invalid data", ex.Message);
    }
}
