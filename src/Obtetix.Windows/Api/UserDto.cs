/*
 * Defines a user record that is read from and written to JSON with lower-case key names.
 */
namespace Obtetix.Windows;

using System.Text.Json.Serialization;

public sealed record UserDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("phone")] string Phone,
    [property: JsonPropertyName("name")] string? Name);
