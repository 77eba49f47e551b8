using System.Net.Http.Json;
using System.Text.Json;
using BroadcastClient.Models;

namespace BroadcastClient.Services;

/// <summary>
/// Stores returned by a sign-in; a refusal or a network error gives no stores and a Korean
/// ErrorMessage for the sign-in panel.
/// </summary>
public sealed class ProvisioningResult
{
    public IReadOnlyList<StoreOption> Stores { get; init; } = Array.Empty<StoreOption>();
    public string? ErrorMessage { get; init; }
}

/// <summary>
/// Signs in to the web app (ClientConfig.WebAppBaseUrl) and lists the account's stores with their
/// API keys.
/// </summary>
public sealed class ProvisioningApi
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly Func<ClientConfig> _configProvider;
    private readonly LogDispatcher _log;

    public ProvisioningApi(Func<ClientConfig> configProvider, LogDispatcher log)
    {
        _configProvider = configProvider;
        _log = log;
    }

    public async Task<ProvisioningResult> FetchStoresAsync(string loginId, string password, CancellationToken cancellationToken)
    {
        var config = _configProvider();
        var url = config.WebAppBaseUrl.TrimEnd('/') + "/api/provision/stores";
        try
        {
            using var response = await Http.PostAsJsonAsync(
                url,
                new { loginId, password, deviceId = config.DeviceId, macAddress = config.MacAddress },
                cancellationToken);
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The server's own refusal text is shown when it sends one.
                var message = TryReadMessage(body) ?? $"매장 조회에 실패했습니다. ({(int)response.StatusCode})";
                _log.Warn($"Store lookup refused ({(int)response.StatusCode}): {message}");
                return new ProvisioningResult { ErrorMessage = message };
            }

            using var doc = JsonDocument.Parse(body);
            var stores = doc.RootElement.GetProperty("stores").EnumerateArray()
                .Select(store => new StoreOption
                {
                    StoreId = JsonHelper.GetInt(store, "storeId") ?? 0,
                    Name = JsonHelper.GetString(store, "storeName") ?? string.Empty,
                    ApiKey = JsonHelper.GetString(store, "apiKey") ?? string.Empty
                })
                .ToList();
            _log.Info($"Store lookup returned {stores.Count} stores.");
            return new ProvisioningResult { Stores = stores };
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and malformed answers all leave the panel with a message.
            _log.Warn($"Store lookup failed: {ex.Message}");
            return new ProvisioningResult { ErrorMessage = "서버에 연결할 수 없습니다. 잠시 후 다시 시도해 주세요." };
        }
    }

    private static string? TryReadMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object ? JsonHelper.GetString(doc.RootElement, "message") : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
