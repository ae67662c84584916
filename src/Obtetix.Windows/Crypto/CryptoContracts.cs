/*
 * Defines the JSON shapes for local and remote key bundles and for encrypted envelopes, with
 * snake_case names fixed per property. It also defines a mutable message record that keeps a list
 * of envelopes next to the message text and status.
 */
using System.Text.Json.Serialization;

namespace Obtetix.Windows;

/// <summary>
/// Carries an array of one-time keys under "one_time_pre_keys", while the remote bundle has at most
/// one, nullable, under the singular name.
/// </summary>
public sealed record LocalPublicBundle(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("registration_id")] int RegistrationId,
    [property: JsonPropertyName("identity_key")] string IdentityKey,
    [property: JsonPropertyName("identity_fingerprint")] string IdentityFingerprint,
    [property: JsonPropertyName("signed_pre_key")] PublicSignedPreKey SignedPreKey,
    [property: JsonPropertyName("kyber_pre_key")] PublicSignedPreKey KyberPreKey,
    [property: JsonPropertyName("one_time_pre_keys")] PublicPreKey[] OneTimePreKeys);

/// <summary>
/// Holds two device identifiers: a string DeviceId and an integer SignalDeviceId.
/// </summary>
public sealed record RemotePublicBundle(
    [property: JsonPropertyName("version")] int Version,
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("signal_device_id")] int SignalDeviceId,
    [property: JsonPropertyName("registration_id")] int RegistrationId,
    [property: JsonPropertyName("identity_key")] string IdentityKey,
    [property: JsonPropertyName("signed_pre_key")] PublicSignedPreKey SignedPreKey,
    [property: JsonPropertyName("kyber_pre_key")] PublicSignedPreKey KyberPreKey,
    [property: JsonPropertyName("one_time_pre_key")] PublicPreKey? OneTimePreKey);

/// <summary>
/// MessageType is a raw int with no enum.
/// </summary>
public sealed record CryptoEnvelope(
    [property: JsonPropertyName("recipient_device_id")] string RecipientDeviceId,
    [property: JsonPropertyName("message_type")] int MessageType,
    [property: JsonPropertyName("ciphertext")] string Ciphertext);

/// <summary>
/// Has no JsonPropertyName attributes, so any serialization follows the serializer's naming policy,
/// not snake_case.
/// </summary>
public sealed record CryptoDirectoryEntry(
    string UserId,
    string DeviceId,
    int SignalDeviceId,
    string IdentityKey);

/// <summary>
/// Non-nullable strings default to "", so a new instance never holds null there.
/// </summary>
public sealed class CryptoMessageRecord
{
    public string LocalId { get; set; } = "";
    public string? Id { get; set; }
    public string? ClientMsgId { get; set; }
    public string ChatId { get; set; } = "";
    public string SenderId { get; set; } = "";
    public string Text { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public MessageStatus Status { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can add to it without a null check.
    /// </summary>
    public List<CryptoEnvelope> PendingEnvelopes { get; set; } = [];
}
