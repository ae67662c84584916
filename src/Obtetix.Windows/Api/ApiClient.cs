/*
 * Wraps the server's JSON REST API: each public method gives a verb, a path under /api/v1, an
 * optional bearer token and an optional body to the private SendAsync, and some then unwrap one
 * field of the reply. SendAsync builds the URL from the base address current at call time, sends
 * it on one HttpClient shared by every instance, and reads the whole reply as text. A failing
 * status becomes an ApiException built by Failure; a success is deserialized into the requested
 * DTO.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtetix.Windows;

/// <summary>The Obtetix REST API, under /api/v1 of the server's base URL.</summary>
public sealed class ApiClient
{
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Set only through NormalizeBaseUrl; SendAsync appends /api/v1/ and the path to it.
    /// </summary>
    private string _baseUrl;

    public ApiClient(string baseUrl)
    {
        _baseUrl = NormalizeBaseUrl(baseUrl);
    }

    public void SetBaseUrl(string baseUrl) => _baseUrl = NormalizeBaseUrl(baseUrl);

    /// <summary>scheme://authority of a server address: https for any host, http only on this machine.</summary>
    public static string NormalizeBaseUrl(string? value)
    {
        // A blank or null value falls back to ClientDefaults.ApiBaseUrl, which is returned without
        // the checks below.
        if (string.IsNullOrWhiteSpace(value))
        {
            return ClientDefaults.ApiBaseUrl;
        }

        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            !(uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
        {
            throw new ArgumentException("Адрес сервера должен начинаться с https:// (http:// только для localhost)");
        }

        // Keeps only scheme and authority, so any path, query or trailing slash in the given value
        // is dropped.
        return uri.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>
    /// Sent without a token, with a fixed platform name and this machine's name as the label.
    /// </summary>
    public Task<QrStartResponse> QrStartAsync(LocalPublicBundle bundle) =>
        SendAsync<QrStartResponse>(HttpMethod.Post, "auth/qr/start", null,
            new { platform = "windows-desktop", label = Environment.MachineName, bundle });

    public Task<QrPollResponse> QrPollAsync(string pollSecret) =>
        SendAsync<QrPollResponse>(HttpMethod.Post, "auth/qr/poll", null, new { poll_secret = pollSecret });

    public Task<UserDto> MeAsync(string token) => SendAsync<UserDto>(HttpMethod.Get, "me", token);

    public Task<CryptoDeviceDto> CryptoDeviceAsync(string token) =>
        SendAsync<CryptoDeviceDto>(HttpMethod.Get, "crypto/device", token);

    /// <summary>
    /// JsonElement? accepts any reply, even an empty one, and the value is discarded, so only a
    /// failing status matters here.
    /// </summary>
    public Task PublishCryptoBundleAsync(string token, LocalPublicBundle bundle) =>
        SendAsync<JsonElement?>(HttpMethod.Put, "crypto/bundle", token, bundle);

    public async Task<RemotePublicBundle[]> CryptoBundlesAsync(
        string token,
        string chatId,
        IReadOnlyCollection<string> reserveDeviceIds)
    {
        var response = await SendAsync<BundlesResponse>(HttpMethod.Post, $"chats/{Uri.EscapeDataString(chatId)}/crypto/bundles",
            token, new { reserve_device_ids = reserveDeviceIds });
        return response.Bundles;
    }

    public async Task<ChatSummaryDto[]> ChatsAsync(string token) =>
        (await SendAsync<ChatsResponse>(HttpMethod.Get, "chats", token)).Chats;

    public async Task<string> CreateChatAsync(string token, string userId) =>
        (await SendAsync<CreateChatResponse>(HttpMethod.Post, "chats", token, new { user_id = userId })).ChatId;

    /// <summary>
    /// The page size is fixed at 50.
    /// </summary>
    public Task<MessagesPage> MessagesAsync(string token, string chatId, string cursor) =>
        SendAsync<MessagesPage>(HttpMethod.Get,
            $"chats/{Uri.EscapeDataString(chatId)}/messages?cursor={Uri.EscapeDataString(cursor)}&limit=50", token);

    public async Task<ContactDto[]> ContactsAsync(string token) =>
        (await SendAsync<ContactsResponse>(HttpMethod.Get, "contacts", token)).Contacts;

    public Task<ContactsResponse> SyncContactAsync(string token, string phone, string name) =>
        SendAsync<ContactsResponse>(HttpMethod.Post, "contacts/sync", token,
            new { contacts = new[] { new { phone, name } } });

    public async Task<DeviceDto[]> DevicesAsync(string token) =>
        (await SendAsync<DevicesResponse>(HttpMethod.Get, "devices", token)).Devices;

    public Task RevokeDeviceAsync(string token, string id) =>
        SendAsync<JsonElement?>(HttpMethod.Delete, $"devices/{Uri.EscapeDataString(id)}", token);

    public async Task<CallDto[]> CallsAsync(string token) =>
        (await SendAsync<CallsResponse>(HttpMethod.Get, "calls", token)).Calls;

    public Task<IceConfig> IceServersAsync(string token, CancellationToken cancellationToken = default) =>
        SendAsync<IceConfig>(HttpMethod.Get, "calls/ice-servers", token, cancellationToken: cancellationToken);

    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        string? token,
        object? body = null,
        CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(method, $"{_baseUrl}/api/v1/{path}");
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType());
        }

        using var response = await Http.SendAsync(request, cancellationToken);
        // Read before the status check so Failure can parse the error body.
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw Failure((int)response.StatusCode, response.ReasonPhrase ?? "", text);
        }

        // An empty success body gives default(T); a body that deserializes to null, such as the
        // JSON literal null, throws. Default options match property names case-sensitively, so the
        // DTOs' JsonPropertyName attributes do the mapping.
        return text.Length == 0
            ? default!
            : JsonSerializer.Deserialize<T>(text) ?? throw new InvalidOperationException("Сервер вернул пустой ответ");
    }

    /// <summary>
    /// Example: a 404 whose body has code "chat_not_found" gives that code with the body's error
    /// text, or the reason phrase if it has none. A 502 with an HTML body, an empty body or JSON
    /// without a code gives code "http_502"; empty and non-JSON bodies throw JsonException and land
    /// in that fallback.
    /// </summary>
    private static ApiException Failure(int status, string statusText, string body)
    {
        try
        {
            var error = JsonSerializer.Deserialize<ErrorBody>(body);
            if (error?.Code is not null)
            {
                return new ApiException(status, error.Code, error.Error ?? statusText);
            }
        }
        catch (JsonException)
        {
        }
        return new ApiException(status, $"http_{status}", statusText);
    }

    private sealed record ErrorBody(
        [property: JsonPropertyName("code")] string? Code,
        [property: JsonPropertyName("error")] string? Error);

    private sealed record BundlesResponse(
        [property: JsonPropertyName("bundles")] RemotePublicBundle[] Bundles);

    private sealed record CreateChatResponse(
        [property: JsonPropertyName("chat_id")] string ChatId);
}
