/*
 * An ICE server entry as read from JSON: a list of URLs plus an optional username and credential.
 */
using System.Text.Json.Serialization;

namespace Obtetix.Windows;

public sealed record IceServerConfig(
    [property: JsonPropertyName("urls")] string[] Urls,
    [property: JsonPropertyName("username")] string? Username,
    [property: JsonPropertyName("credential")] string? Credential);
