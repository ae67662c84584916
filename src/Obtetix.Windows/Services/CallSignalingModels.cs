/*
 * Immutable records for call signaling: CallSignal names a target user, CallEvent carries sender
 * details, and IceConfig holds ICE server settings read from snake_case JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
#pragma warning disable CA1812

namespace Obtetix.Windows;

/// <summary>
/// Only Type and CallId are required; every other field defaults to null except MediaType, which
/// defaults to Audio, so one shape serves every signal Type.
/// </summary>
public sealed record CallSignal(
    string Type,
    string CallId,
    string? ToUserId = null,
    string? ChatId = null,
    CallMediaType MediaType = CallMediaType.Audio,
    IReadOnlyList<string>? MediaCapabilities = null,
    string? Sdp = null,
    string? Candidate = null,
    string? SdpMid = null,
    int? SdpMLineIndex = null,
    string? UsernameFragment = null,
    string? NegotiationId = null,
    string? Code = null,
    bool? VideoEnabled = null,
    string? RequestId = null);

/// <summary>
/// Matches CallSignal's fields but has sender fields instead of ToUserId; FromUserName falls back
/// to a fixed display placeholder.
/// </summary>
public sealed record CallEvent(
    string Type,
    string CallId,
    string? ChatId = null,
    string? FromUserId = null,
    string FromUserName = "Собеседник",
    CallMediaType MediaType = CallMediaType.Audio,
    IReadOnlyList<string>? MediaCapabilities = null,
    string? Sdp = null,
    string? Candidate = null,
    string? SdpMid = null,
    int? SdpMLineIndex = null,
    string? UsernameFragment = null,
    string? NegotiationId = null,
    string? Code = null,
    bool? VideoEnabled = null,
    string? RequestId = null);

/// <summary>
/// ExpiresAt stays a raw string, so callers must parse the time themselves.
/// </summary>
public sealed record IceConfig(
    [property: JsonPropertyName("ice_servers")]
    IceServerConfig[] IceServers,
    [property: JsonPropertyName("expires_at")]
    string ExpiresAt);
