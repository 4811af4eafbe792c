/*
 * Tests the updater against a local HTTP server. Updater() publishes a feed whose url and size
 * describe a random 300,000-byte installer on the same server. The tests then check which app
 * versions are offered the update, that a missing feed throws, and that the installer download
 * reports progress and can be removed again.
 */
using System.Net.Http;
using System.Text;
using LightDownloader.Core.Update;

namespace LightDownloader.Core.Tests;

/// <summary>AppUpdater against a feed and an installer served from 127.0.0.1.</summary>
public class UpdaterTests
{
    private readonly TestServer _server = new();
    private readonly byte[] _installer = Support.RandomBytes(300_000);

    private AppUpdater Updater()
    {
        _server.Files["setup.exe"] = _installer;
        // The feed size is the installer's real length, so the size asserted at 27 matches the
        // served bytes.
        _server.Files["update.json"] = Encoding.UTF8.GetBytes(
            $$"""{"version":"v2.1.0","url":"{{_server.Url("setup.exe")}}","size":{{_installer.Length}},"notes":"Faster resume."}""");
        return new AppUpdater(new HttpClient(), _server.Url("update.json"));
    }

    [Fact]
    public async Task OnlyANewerFeedVersionIsOffered()
    {
        var updater = Updater();
        var info = await updater.CheckAsync(new Version(2, 0, 9, 0));
        Assert.Equal(("v2.1.0", "Faster resume.", _installer.Length), (info!.Version, info.Notes, info.Size));
        Assert.Null(await updater.CheckAsync(new Version(2, 1, 0, 0)));
        Assert.Null(await updater.CheckAsync(new Version(3, 0, 0, 0)));
    }

    [Fact]
    public async Task MissingFeedThrows()
    {
        var updater = new AppUpdater(new HttpClient(), _server.Url("nothing.json"));
        // No file is registered under this name, so the request fails, and CheckAsync must let the
        // HttpRequestException through.
        await Assert.ThrowsAsync<HttpRequestException>(() => updater.CheckAsync(new Version(1, 0)));
    }

    /// <summary>
    /// Each report overwrites the last one, so only the final (done, total) pair is checked, and it
    /// must equal the installer length twice.
    /// </summary>
    private sealed class LastProgress : IProgress<(long Done, long Total)>
    {
        public (long Done, long Total) Value;
        public void Report((long Done, long Total) value) => Value = value;
    }

    [Fact]
    public async Task InstallerDownloadsWithProgressAndIsCleanedUp()
    {
        var updater = Updater();
        var progress = new LastProgress();
        var path = await updater.DownloadAsync((await updater.CheckAsync(new Version(1, 0)))!, progress, default);
        Assert.Equal(_installer, File.ReadAllBytes(path));
        Assert.Equal((_installer.Length, _installer.Length), progress.Value);
        // CleanupDownloads is static and needs no updater; afterwards the folder that held the
        // installer must have no files left.
        AppUpdater.CleanupDownloads();
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }
}
