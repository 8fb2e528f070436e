// Stand-in for the cloud tracking API (tracking.example/api/tracking.php) as CloudTrackingService
// speaks it: POST ?action=create|update_all|update_status|delete, a JSON body, X-Api-Key and
// X-Api-Signature = hex HMAC-SHA256 of the body with the secret key. It keeps each order's record.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudServer.StandIn;

public sealed partial class CloudServer
{
    private const string TrackingPath = "/api/tracking.php";

    private readonly string _apiKey;
    private readonly string _secretKey;
    private readonly ConcurrentDictionary<string, Dictionary<string, string>> _orders = new();

    public string TrackingApiUrl => BaseAddress.TrimEnd('/') + TrackingPath;

    /// <summary>The record kept under a tracking id (its fields as sent, and "status"), or null.</summary>
    public IReadOnlyDictionary<string, string>? TrackedOrder(string trackingId) =>
        _orders.TryGetValue(trackingId, out var order) ? new Dictionary<string, string>(order) : null;

    public int TrackedOrderCount => _orders.Count;

    private async Task HandleTrackingAsync(HttpListenerContext context)
    {
        using var buffer = new MemoryStream();
        await context.Request.InputStream.CopyToAsync(buffer);
        var body = buffer.ToArray();

        var signature = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(_secretKey), body)).ToLowerInvariant();
        if (context.Request.Headers["X-Api-Key"] != _apiKey
            || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(signature),
                Encoding.ASCII.GetBytes(context.Request.Headers["X-Api-Signature"] ?? string.Empty)))
        {
            await ReplyAsync(context, 401, new { success = false, error = "invalid_signature" });
            return;
        }

        Dictionary<string, string> fields;
        try
        {
            fields = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(body)!
                .ToDictionary(f => f.Key, f => f.Value.ValueKind == JsonValueKind.String ? f.Value.GetString()! : f.Value.GetRawText());
        }
        catch (JsonException)
        {
            await ReplyAsync(context, 400, new { success = false, error = "invalid_json" });
            return;
        }

        var action = context.Request.QueryString["action"];
        if (action == "create")
        {
            var trackingId = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            _orders[trackingId] = fields;
            await ReplyAsync(context, 200, new { success = true, tracking_id = trackingId });
            return;
        }

        if (action is not ("update_all" or "update_status" or "delete"))
        {
            await ReplyAsync(context, 400, new { success = false, error = "unknown_action" });
            return;
        }
        var id = fields.GetValueOrDefault("tracking_id") ?? string.Empty;
        if (!_orders.TryGetValue(id, out var order))
        {
            await ReplyAsync(context, 404, new { success = false, error = "not_found" });
            return;
        }
        if (action == "delete")
        {
            _orders.TryRemove(id, out _);
        }
        else
        {
            lock (order)
            {
                foreach (var (key, value) in fields) order[key] = value;
            }
        }
        await ReplyAsync(context, 200, new { success = true });
    }
}
