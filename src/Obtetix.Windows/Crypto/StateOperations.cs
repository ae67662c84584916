/*
 * Pairs a base64 state string with a typed value; FanoutValue is one such value, holding
 * envelopes.
 */
using System.Text.Json.Serialization;

namespace Obtetix.Windows;

internal sealed record StateOperation<T>(
    [property: JsonPropertyName("state_base64")]
    string StateBase64,
    [property: JsonPropertyName("value")] T Value);

internal sealed record FanoutValue([property: JsonPropertyName("envelopes")] CryptoEnvelope[] Envelopes);
