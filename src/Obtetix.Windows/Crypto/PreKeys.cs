/*
 * Public prekey records as exchanged in JSON: each has a numeric key_id and a public_key string,
 * and the signed variant also carries a signature.
 */
using System.Text.Json.Serialization;

namespace Obtetix.Windows;

public sealed record PublicSignedPreKey(
    [property: JsonPropertyName("key_id")] int KeyId,
    [property: JsonPropertyName("public_key")] string PublicKey,
    [property: JsonPropertyName("signature")] string Signature);

public sealed record PublicPreKey(
    [property: JsonPropertyName("key_id")] int KeyId,
    [property: JsonPropertyName("public_key")] string PublicKey);
