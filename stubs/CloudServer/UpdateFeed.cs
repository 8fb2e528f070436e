// Stand-in for the update server that UpdateService asks: GET updates/manifest.json gives the
// published version as plain JSON (version, title, notes, url, size), and GET updates/{file}
// gives the installer it names.
using System.Net;

namespace CloudServer.StandIn;

public sealed partial class CloudServer
{
    private const string UpdatesPath = "/updates/";
    private const string ManifestName = "manifest.json";

    private volatile Published? _published;

    public string ManifestUrl => BaseAddress.TrimEnd('/') + UpdatesPath + ManifestName;

    /// <summary>Offers <paramref name="installer"/> as version <paramref name="version"/> from now on.</summary>
    public void Publish(string version, string fileName, byte[] installer, string? notes = null, string? title = null) =>
        _published = new Published(version, fileName, installer, notes, title);

    private async Task HandleUpdatesAsync(HttpListenerContext context, string name)
    {
        var published = _published;
        if (published is null)
        {
            await ReplyAsync(context, 404, new { error = "nothing_published" });
        }
        else if (name == ManifestName)
        {
            await ReplyAsync(context, 200, new
            {
                version = published.Version,
                title = published.Title,
                notes = published.Notes,
                url = Uri.EscapeDataString(published.FileName),
                size = published.Installer.LongLength
            });
        }
        else if (Uri.UnescapeDataString(name) == published.FileName)
        {
            await ReplyAsync(context, 200, "application/octet-stream", published.Installer);
        }
        else
        {
            await ReplyAsync(context, 404, new { error = "not_found" });
        }
    }

    private sealed record Published(string Version, string FileName, byte[] Installer, string? Notes, string? Title);
}
