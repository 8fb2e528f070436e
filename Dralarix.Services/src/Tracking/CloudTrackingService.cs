using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dralarix.Core.Enums;
using Dralarix.Core.Entities;
using Dralarix.Core.Interfaces;

namespace Dralarix.Services.Tracking;

/// <summary>
/// Pushes device orders to the remote tracking service. Customers there track
/// their device with a short code, which is only known after a successful sync.
/// Every request is HMAC-signed with a shared secret. The API key doubles as the
/// fallback secret.
///
/// POST {apiUrl}?action=create         → { success, tracking_id }
/// POST {apiUrl}?action=update_all     → { success }
/// POST {apiUrl}?action=update_status  → { success }
/// POST {apiUrl}?action=delete         → { success }
///
/// Only unsynced orders from roughly the last month are pushed automatically, one
/// batch per pass. If the remote no longer accepts an update for a tracking code,
/// the order is created again.
/// </summary>
public class CloudTrackingService : ICloudTrackingService
{
    public const string DefaultApiUrl = "https://tracking.example/api/tracking.php";
    public const string TrackingPageBaseUrl = "https://tracking.example/track/";

    /// <summary>Orders are pushed to the cloud only during this window after creation.</summary>
    private static readonly TimeSpan CreateWindow = TimeSpan.FromDays(30);
    private const int BatchSize = 50;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private readonly HttpClient _http;
    private readonly ISettingsService _settings;
    private readonly Func<IUnitOfWork> _unitOfWorkFactory;
    private readonly SemaphoreSlim _syncLock = new(1, 1);

    public CloudTrackingService(HttpClient http, ISettingsService settings, Func<IUnitOfWork> unitOfWorkFactory)
    {
        _http = http;
        _settings = settings;
        _unitOfWorkFactory = unitOfWorkFactory;
    }

    public string GetTrackingUrl(string trackingId) => TrackingPageBaseUrl + Uri.EscapeDataString(trackingId);

    public async Task<bool> CancelAsync(string trackingId, CancellationToken cancellationToken = default)
    {
        var (success, _, _) = await SendAsync("delete", new Dictionary<string, object?>
        {
            ["tracking_id"] = trackingId
        }, cancellationToken);
        return success;
    }

    public async Task<int> SyncPendingAsync(CancellationToken cancellationToken = default)
    {
        var synced = await SyncAsync(null, cancellationToken);
        return synced.Count;
    }

    public Task<IReadOnlyDictionary<int, string>> SyncDevicesAsync(IReadOnlyCollection<int> deviceIds, CancellationToken cancellationToken = default) =>
        SyncAsync(deviceIds, cancellationToken);

    private async Task<IReadOnlyDictionary<int, string>> SyncAsync(IReadOnlyCollection<int>? deviceIds, CancellationToken cancellationToken)
    {
        var synced = new Dictionary<int, string>();
        if (await GetCredentialsAsync(cancellationToken) is null)
        {
            return synced;
        }

        await _syncLock.WaitAsync(cancellationToken);
        try
        {
            await using var unitOfWork = _unitOfWorkFactory();
            var createdSince = DateTime.Now - CreateWindow;
            // Requested devices are looked for among all pending orders, not only the newest batch.
            var orders = (await unitOfWork.Devices.GetUnsyncedAsync(createdSince, deviceIds is null ? BatchSize : int.MaxValue, cancellationToken))
                .Where(d => deviceIds is null || deviceIds.Contains(d.Id))
                .ToList();

            foreach (var order in orders)
            {
                var outcome = await SyncOrderAsync(order, createdSince, cancellationToken);
                // A tracking id just created is kept even when the status update after it fails,
                // so the next pass updates that record instead of creating another.
                await unitOfWork.CommitAsync(cancellationToken);
                if (outcome == SyncOutcome.Unreachable)
                {
                    break; // remote is down — leave the flag untouched and retry later
                }
                if (outcome == SyncOutcome.Rejected)
                {
                    continue; // rejected by the remote — leave the flag untouched
                }
                order.IsCloudSynced = true;
                await unitOfWork.CommitAsync(cancellationToken);
                synced[order.Id] = order.TrackingId!;
            }

            // Resolve codes for explicitly requested devices — whether just synced
            // or already synced earlier — so callers (e.g. printing) always receive
            // a usable tracking id.
            if (deviceIds is not null)
            {
                var missing = deviceIds.Where(id => !synced.ContainsKey(id)).ToList();
                if (missing.Count > 0)
                {
                    foreach (var device in await unitOfWork.Devices.FindAsync(
                        d => missing.Contains(d.Id) && d.IsCloudSynced && d.TrackingId != null, cancellationToken))
                    {
                        synced[device.Id] = device.TrackingId!;
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // sync is best-effort; whatever was synced so far is already committed
        }
        finally
        {
            _syncLock.Release();
        }
        return synced;
    }

    private enum SyncOutcome { Synced, Rejected, Unreachable }

    private async Task<SyncOutcome> SyncOrderAsync(DeviceOrder order, DateTime createdSince, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(order.TrackingId))
        {
            var updated = await SendAsync("update_all", BuildFullData(order, includeTrackingId: true), cancellationToken);
            if (updated.unreachable)
            {
                return SyncOutcome.Unreachable;
            }
            if (updated.success)
            {
                return await SendStatusAsync(order, cancellationToken);
            }

            // The remote rejected the update, and the device was received too long
            // ago to be created again.
            if (order.ReceivedAt < createdSince)
            {
                return SyncOutcome.Rejected;
            }
        }

        var created = await SendAsync("create", BuildFullData(order, includeTrackingId: false), cancellationToken);
        if (created.unreachable)
        {
            return SyncOutcome.Unreachable;
        }
        if (!created.success || string.IsNullOrWhiteSpace(created.trackingId))
        {
            return SyncOutcome.Rejected;
        }
        order.TrackingId = created.trackingId;
        return order.Status == DeviceStatus.Inspection ? SyncOutcome.Synced : await SendStatusAsync(order, cancellationToken);
    }

    private async Task<SyncOutcome> SendStatusAsync(DeviceOrder order, CancellationToken cancellationToken)
    {
        var (success, unreachable, _) = await SendAsync("update_status", new Dictionary<string, object?>
        {
            ["tracking_id"] = order.TrackingId,
            ["status"] = order.Status.ToLabel()
        }, cancellationToken);
        return unreachable ? SyncOutcome.Unreachable : success ? SyncOutcome.Synced : SyncOutcome.Rejected;
    }

    private static Dictionary<string, object?> BuildFullData(DeviceOrder order, bool includeTrackingId)
    {
        var data = new Dictionary<string, object?>();
        if (includeTrackingId)
        {
            data["tracking_id"] = order.TrackingId;
        }
        data["customer_name"] = order.CustomerName ?? string.Empty;
        data["phone_number"] = order.CustomerPhone ?? string.Empty;
        data["device_type"] = order.DeviceType?.Name ?? string.Empty;
        data["device_model"] = order.DeviceName ?? string.Empty;
        data["reported_issue"] = order.Problem ?? string.Empty;
        if (includeTrackingId)
        {
            data["price"] = order.Total;
        }
        else
        {
            data["device_condition"] = string.Join(" • ", new[] { order.Accessories, order.Notes }.Where(s => !string.IsNullOrWhiteSpace(s)));
            data["estimated_cost"] = (int)Math.Round(order.Total);
            data["invoice_number"] = order.InvoiceId ?? order.Id;
            data["technician_name"] = order.CreatedBy ?? string.Empty;
        }
        data["notes"] = order.TechnicalNotes ?? string.Empty;
        return data;
    }

    private async Task<(string apiUrl, string apiKey, string secretKey)?> GetCredentialsAsync(CancellationToken cancellationToken)
    {
        var settings = await _settings.GetAsync(cancellationToken: cancellationToken);
        if (string.IsNullOrWhiteSpace(settings.TrackingApiKey))
        {
            return null; // cloud tracking disabled until an API key is configured
        }
        var apiUrl = string.IsNullOrWhiteSpace(settings.TrackingApiUrl) ? DefaultApiUrl : settings.TrackingApiUrl.Trim();
        var apiKey = settings.TrackingApiKey.Trim();
        var secretKey = string.IsNullOrWhiteSpace(settings.TrackingSecretKey) ? apiKey : settings.TrackingSecretKey.Trim();
        return (apiUrl, apiKey, secretKey);
    }

    /// <summary>Returns (success, unreachable, trackingId). unreachable means the remote service could not be contacted.</summary>
    private async Task<(bool success, bool unreachable, string? trackingId)> SendAsync(string action, Dictionary<string, object?> payload, CancellationToken cancellationToken)
    {
        var credentials = await GetCredentialsAsync(cancellationToken);
        if (credentials is null)
        {
            return (false, true, null);
        }

        try
        {
            var body = JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions);
            var separator = credentials.Value.apiUrl.Contains('?') ? '&' : '?';
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{credentials.Value.apiUrl}{separator}action={action}");
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            request.Headers.TryAddWithoutValidation("X-Api-Key", credentials.Value.apiKey);
            request.Headers.TryAddWithoutValidation("X-Api-Signature", ComputeHmacSha256(body, credentials.Value.secretKey));

            using var response = await _http.SendAsync(request, cancellationToken);
            if ((int)response.StatusCode >= 500)
            {
                return (false, true, null); // transient remote failure — retry on the next sync pass
            }
            return ParseResponse(await response.Content.ReadAsStringAsync(cancellationToken));
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or UriFormatException
            || ex is TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return (false, true, null);
        }
    }

    private static (bool success, bool unreachable, string? trackingId) ParseResponse(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            var success = root.TryGetProperty("success", out var flag) && flag.ValueKind == JsonValueKind.True;
            string? trackingId = null;
            if (root.TryGetProperty("tracking_id", out var direct))
            {
                trackingId = direct.ValueKind == JsonValueKind.String ? direct.GetString() : direct.ToString();
            }
            else if (root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object
                && data.TryGetProperty("tracking_id", out var nested))
            {
                trackingId = nested.GetString();
            }
            return (success, false, trackingId);
        }
        catch (JsonException)
        {
            return (false, true, null);
        }
    }

    public static string ComputeHmacSha256(byte[] data, string key) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), data)).ToLowerInvariant();
}
