/*
 * Immutable records that System.Text.Json maps to and from snake_case JSON fields. Each property's
 * JsonPropertyName attribute fixes its wire name, so renaming a C# parameter leaves the JSON
 * unchanged, while editing an attribute string stops that field from matching.
 */
using System.Text.Json.Serialization;

namespace Obtetix.Windows;

/// <summary>
/// ExpiresAt keeps the raw JSON string rather than a parsed date, so callers must parse it
/// themselves.
/// </summary>
public sealed record QrStartResponse(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("qr_payload")] string QrPayload,
    [property: JsonPropertyName("poll_secret")] string PollSecret,
    [property: JsonPropertyName("expires_at")] string ExpiresAt);
public sealed record CryptoDeviceDto(
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("signal_device_id")] int SignalDeviceId,
    [property: JsonPropertyName("one_time_prekey_count")] int OneTimePreKeyCount);

public sealed record DevicesResponse(
    [property: JsonPropertyName("devices")] DeviceDto[] Devices);

/// <summary>
/// Name and UserId are declared nullable, so a null or absent value for them in the JSON is
/// expected.
/// </summary>
public sealed record ContactDto(
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("is_registered")] bool IsRegistered,
    [property: JsonPropertyName("user_id")] string? UserId);

public sealed record ContactsResponse(
    [property: JsonPropertyName("contacts")] ContactDto[] Contacts);
