/*
 * Checks IUpdateService against a local update server. The constructor points the manifest URL
 * environment variable at the server before it resolves the service, and Dispose clears the
 * variable and then stops the provider and the server. Each test publishes a release with Publish
 * and then calls CheckAsync, and sometimes DownloadAsync as well.
 */
using Dralarix.Core.Updates;
using Dralarix.Services.Updates;
using Microsoft.Extensions.DependencyInjection;
using UpdateServer = CloudServer.StandIn.CloudServer;

namespace Dralarix.Tests.Cloud;

/// <summary>Updates through AddDralarixServices, with DRALARIX_UPDATE_URL pointing at the update server stand-in.</summary>
public class UpdateTests : IDisposable
{
    private readonly UpdateServer _server = new("key", "secret");
    private readonly ServiceProvider _services = TestHost.Build();
    private readonly IUpdateService _updates;

    public UpdateTests()
    {
        // The variable belongs to the whole process, so Dispose sets it back to null; otherwise it
        // would carry over into other tests.
        Environment.SetEnvironmentVariable(UpdateService.ManifestUrlEnvironmentVariable, _server.ManifestUrl);
        _updates = _services.GetRequiredService<IUpdateService>();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(UpdateService.ManifestUrlEnvironmentVariable, null);
        _services.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// This is one minor version above the local one: a local 1.4.x gives 1.5.0.
    /// </summary>
    private Version Newer => new(_updates.LocalVersion.Major, _updates.LocalVersion.Minor + 1, 0);

    [Fact]
    public async Task A_newer_version_on_the_server_is_offered()
    {
        _server.Publish($"{Newer}", "DralarixSetup.exe", new byte[1536], "إصلاحات", "Dralarix V2");

        var update = await _updates.CheckAsync();

        // 1536 bytes is 1536 / 1024 = 1.5 KB, and NewVersionText is "v" followed by major.minor.0.
        Assert.Equal((Newer, $"v{Newer.Major}.{Newer.Minor}.0", "Dralarix V2", "إصلاحات", 1536L, "1.5 KB"),
            (update!.NewVersion, update.NewVersionText, update.ProductTitle, update.ReleaseNotes, update.FileSize, update.FileSizeFormatted));
    }

    [Fact]
    public async Task The_same_version_is_no_update()
    {
        var local = _updates.LocalVersion;
        // A Version built from two parts has a Build of -1, so Math.Max turns it into 0. For
        // example, 1.4 is published as "1.4.0", equal to the local version.
        _server.Publish($"{local.Major}.{local.Minor}.{Math.Max(local.Build, 0)}", "DralarixSetup.exe", [1]);

        Assert.Null(await _updates.CheckAsync());
    }

    [Fact]
    public async Task The_download_reports_progress_and_gives_the_servers_file()
    {
        var installer = new byte[300_000];
        Random.Shared.NextBytes(installer);
        _server.Publish($"{Newer}", "DralarixSetup 2.exe", installer);
        var reports = new List<UpdateDownloadProgress>();

        string path = await _updates.DownloadAsync((await _updates.CheckAsync())!, new Recorder(reports.Add));

        Assert.Equal(installer, await File.ReadAllBytesAsync(path));
        Assert.Equal("DralarixSetup 2.exe", Path.GetFileName(path));
        // More than one report shows that progress arrives in steps; the last report carries the
        // full 300,000 bytes and 100 percent.
        Assert.True(reports.Count > 1);
        Assert.Equal((300_000L, 300_000L, 100.0), (reports[^1].BytesReceived, reports[^1].TotalBytes, reports[^1].Percent));
        File.Delete(path);
    }

    [Fact]
    public async Task No_manifest_or_no_server_means_no_update_and_a_missing_file_fails_the_download()
    {
        // Nothing has been published yet, so the check returns null and does not throw.
        Assert.Null(await _updates.CheckAsync());

        _server.Publish($"{Newer}", "DralarixSetup.exe", [1]);
        var update = (await _updates.CheckAsync())!;
        // Adding ".missing" gives a URL with no file behind it, so the download fails with
        // HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            _updates.DownloadAsync(update with { DownloadUrl = update.DownloadUrl + ".missing" }, null));

        // Once the server is gone, the check again returns null and does not throw.
        _server.Dispose();
        Assert.Null(await _updates.CheckAsync());
    }

    /// <summary>Reports on the caller's thread, so every report is in before DownloadAsync returns.</summary>
    private sealed class Recorder(Action<UpdateDownloadProgress> report) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => report(value);
    }
}
