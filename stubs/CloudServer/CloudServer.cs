// Stand-in for the outside servers behind CloudTrackingService (the tracking API) and
// UpdateService (the update server). It serves both on 127.0.0.1 at a free port:
// TrackingApiUrl for the AppSettings.TrackingApiUrl setting, ManifestUrl for DRALARIX_UPDATE_URL.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace CloudServer.StandIn;

public sealed partial class CloudServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Task _loop;

    /// <param name="apiKey">the tracking key the shop is given (X-Api-Key)</param>
    /// <param name="secretKey">the key the requests are signed with</param>
    public CloudServer(string apiKey, string secretKey)
    {
        _apiKey = apiKey;
        _secretKey = secretKey;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseAddress = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseAddress);
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    public string BaseAddress { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            if (path == TrackingPath && context.Request.HttpMethod == "POST")
            {
                await HandleTrackingAsync(context);
            }
            else if (path.StartsWith(UpdatesPath, StringComparison.Ordinal) && context.Request.HttpMethod == "GET")
            {
                await HandleUpdatesAsync(context, path[UpdatesPath.Length..]);
            }
            else
            {
                await ReplyAsync(context, 404, new { success = false, error = "not_found" });
            }
        }
        catch (Exception ex)
        {
            await ReplyAsync(context, 500, new { success = false, error = ex.Message });
        }
    }

    private static async Task ReplyAsync(HttpListenerContext context, int status, object body)
    {
        await ReplyAsync(context, status, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(body));
    }

    private static async Task ReplyAsync(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = body.Length;
        await context.Response.OutputStream.WriteAsync(body);
        context.Response.Close();
    }

    public void Dispose()
    {
        _listener.Close();
        try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }
}
