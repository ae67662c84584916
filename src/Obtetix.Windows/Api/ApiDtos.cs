/*
 * Records that System.Text.Json fills from server replies; each JsonPropertyName maps a snake_case
 * field to its PascalCase property, and timestamps stay as strings. A nullable type marks a value
 * that may be null, and a field missing from the reply is left at its default.
 */
using System.Text.Json.Serialization;

namespace Obtetix.Windows;

public sealed record ServerMessageDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("client_msg_id")] string? ClientMsgId,
    [property: JsonPropertyName("chat_id")] string ChatId,
    [property: JsonPropertyName("sender_id")] string SenderId,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("delivered_at")] string? DeliveredAt);

public sealed record DeviceDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("last_seen_at")] string? LastSeenAt,
    [property: JsonPropertyName("current")] bool Current);

public sealed record CallDto(
    [property: JsonPropertyName("call_id")] string CallId,
    [property: JsonPropertyName("other_user")] ChatUserDto OtherUser,
    [property: JsonPropertyName("media_type")] string MediaType,
    [property: JsonPropertyName("direction")] string Direction,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("created_at")] string CreatedAt,
    [property: JsonPropertyName("duration_seconds")] int? DurationSeconds);

/// <summary>
/// These last two are not nullable, so an absent signal_device_id reads as 0 and an absent
/// e2ee_ready as false.
/// </summary>
public sealed record QrPollResponse(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("token")] string? Token,
    [property: JsonPropertyName("user")] UserDto? User,
    [property: JsonPropertyName("device_id")] string? DeviceId,
    [property: JsonPropertyName("signal_device_id")] int SignalDeviceId,
    [property: JsonPropertyName("e2ee_ready")] bool E2EEReady);
