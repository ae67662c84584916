/*
 * Pins ApiClient.NormalizeBaseUrl: blank input falls back to a local default, and surrounding
 * spaces, path and trailing slash are dropped while scheme, host and port are kept.
 */
namespace Obtetix.Windows.Tests;

public sealed class ApiClientTests
{
    [Theory]
    [InlineData(null, "http://localhost:5080")]
    [InlineData("  ", "http://localhost:5080")]
    [InlineData(" https://chat.example.org/api/v1/ ", "https://chat.example.org")]
    [InlineData("http://127.0.0.1:5080/", "http://127.0.0.1:5080")]
    [InlineData("http://[::1]:8080", "http://[::1]:8080")]
    public void NormalizeBaseUrlKeepsSchemeAndAuthority(string? input, string expected) =>
        Assert.Equal(expected, ApiClient.NormalizeBaseUrl(input));

    /// <summary>
    /// Plain http to a non-loopback host, a non-http scheme and a bare host with no scheme must all
    /// throw ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("http://chat.example.org")]
    [InlineData("ftp://localhost")]
    [InlineData("localhost:5080")]
    public void NormalizeBaseUrlRefusesInsecureOrForeignAddresses(string input) =>
        Assert.Throws<ArgumentException>(() => ApiClient.NormalizeBaseUrl(input));
}
