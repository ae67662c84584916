/*
 * Starts the server app in-process for a test class and links desktop devices to it through the
 * same QR flow the client uses. Peer then pairs a linked device with a RealtimeClient socket and a
 * CallManager wired as the app wires them. It routes call events to the manager and queues every
 * other event for assertions. InitializeAsync must run before LinkAsync, since BaseUrl is empty
 * until the app has started.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;

namespace Obtetix.Windows.Tests;

/// <summary>The server stand-in, started in-process on a free loopback port.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private static readonly HttpClient Http = new();
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 on loopback lets the OS pick a free port; the bound address is read back from
        // Urls after start.
        _app = ObtetixServer.ServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    /// <summary>Links a new desktop device by QR, approved as the phone app would, with the engine's bundle.</summary>
    public async Task<Linked> LinkAsync(string? phone = null, string name = "Анна")
    {
        // A random seven-digit suffix gives each call its own new user, unless a phone is passed
        // to link another device to an existing user.
        phone ??= "+7999" + Random.Shared.Next(1_000_000, 9_999_999);
        var api = new ApiClient(BaseUrl);
        // The device offers a key bundle from a provisional CryptoEngine, and the poll must report
        // pending until approval is posted.
        var start = await api.QrStartAsync(await CryptoEngine.Provisional().LocalBundleAsync(0));
        Assert.Equal("pending", (await api.QrPollAsync(start.PollSecret)).Status);
        // The approval is posted directly over HTTP with the code, phone and name, playing the
        // phone side.
        var approve = await Http.PostAsJsonAsync($"{BaseUrl}/api/v1/auth/qr/approve", new { code = start.Code, phone, name });
        approve.EnsureSuccessStatusCode();
        var poll = await api.QrPollAsync(start.PollSecret);
        // After approval the same poll secret yields the token, user and device ids, with E2EE
        // reported ready.
        Assert.Equal(("approved", true), (poll.Status, poll.E2EEReady));
        return new Linked(api, poll.Token!, poll.User!, poll.DeviceId!, poll.SignalDeviceId, BaseUrl);
    }
}

public sealed record Linked(ApiClient Api, string Token, UserDto User, string DeviceId, int SignalDeviceId, string BaseUrl);

/// <summary>A linked device with its socket and a CallManager joined to it as AppViewModel joins them.</summary>
internal sealed class Peer : IAsyncDisposable
{
    /// <summary>
    /// Handlers are attached here, before ConnectAsync calls Connect, so no state change or event
    /// is missed.
    /// </summary>
    private Peer(Linked device)
    {
        Device = device;
        Realtime = new RealtimeClient(device.BaseUrl, device.Token);
        // Signals go out over this device's socket, and ICE servers come from the API with the
        // device's token.
        Calls = new CallManager(
            new SerializedCallMediaController(Media),
            token => device.Api.IceServersAsync(device.Token, token),
            Realtime.SendCallAsync,
            () => Task.CompletedTask);
        Realtime.StateChanged += state => State = state;
        Realtime.Revoked += () => Revoked = true;
        Realtime.EventReceived += async realtimeEvent =>
        {
            if (realtimeEvent.Call is not null) await Calls.OnEventAsync(realtimeEvent.Call);
            else Events.Enqueue(realtimeEvent);
        };
    }

    public Linked Device { get; }
    public RealtimeClient Realtime { get; }
    public CallManager Calls { get; }
    public RecordingMediaController Media { get; } = new();
    public ConcurrentQueue<RealtimeEvent> Events { get; } = new();
    public ConnectionState State { get; private set; }
    public bool Revoked { get; private set; }

    /// <summary>
    /// Returns only once the socket reports Online, so the caller can send right away.
    /// </summary>
    public static async Task<Peer> ConnectAsync(Linked device)
    {
        var peer = new Peer(device);
        peer.Realtime.Connect();
        await Eventually.True(() => peer.State == ConnectionState.Online, "socket online");
        return peer;
    }

    public RealtimeEvent[] Received(string type) => Events.Where(item => item.Type == type).ToArray();

    public async ValueTask DisposeAsync() => await Realtime.DisposeAsync();
}
