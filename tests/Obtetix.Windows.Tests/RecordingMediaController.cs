/*
 * Records every ICallMediaController call as a short text entry in order, completing each at once.
 * It keeps the CallMediaStart of the last start so a test can raise media events into the manager
 * through its callback. Entries hold only the values tests assert on, such as SDP, candidate,
 * capture flag and negotiation id; session keys and cancellation tokens are ignored.
 * Eventually.True polls a condition until it holds or a ten-second deadline passes.
 */
using System.Collections.Concurrent;

namespace Obtetix.Windows.Tests;

/// <summary>Test double of the WebRTC controller: records each call and lets the test raise media events.</summary>
internal sealed class RecordingMediaController : ICallMediaController
{
    /// <summary>
    /// A concurrent queue, since the test reads it while calls may still be recorded from other
    /// tasks.
    /// </summary>
    public ConcurrentQueue<string> Calls { get; } = new();
    public CallMediaStart? Start { get; private set; }
    public string? NegotiationId { get; private set; }

    /// <summary>
    /// Hands the event to the manager through the OnEvent callback of the most recent start; throws
    /// if no start has been recorded.
    /// </summary>
    public Task Raise(CallMediaEvent value) => Start!.OnEvent(value);

    public Task StartAsync(CallMediaStart request, CancellationToken cancellationToken)
    {
        Start = request;
        return Record($"start:{(request.Caller ? "caller" : "callee")}:{request.MediaType}");
    }

    public Task SetRemoteOfferAsync(MediaSessionKey key, string sdp, CancellationToken cancellationToken) => Record($"offer:{sdp}");
    public Task SetRemoteAnswerAsync(MediaSessionKey key, string sdp, CancellationToken cancellationToken) => Record($"answer:{sdp}");
    public Task PrepareVideoUpgradeAsync(MediaSessionKey key, bool captureLocal, CancellationToken cancellationToken) =>
        Record($"prepare:{captureLocal}");
    /// <summary>
    /// Keeps the negotiation id so a test can echo it back in the local description and the peer's
    /// answer.
    /// </summary>
    public Task CreateVideoUpgradeOfferAsync(MediaSessionKey key, string negotiationId, bool captureLocal, CancellationToken cancellationToken)
    {
        NegotiationId = negotiationId;
        return Record($"upgrade-offer:{captureLocal}");
    }
    public Task SetVideoUpgradeOfferAsync(MediaSessionKey key, string sdp, string negotiationId, bool captureLocal, CancellationToken cancellationToken) =>
        Record($"upgrade-apply-offer:{sdp}:{negotiationId}:{captureLocal}");
    public Task SetVideoUpgradeAnswerAsync(MediaSessionKey key, string sdp, string negotiationId, CancellationToken cancellationToken) =>
        Record($"upgrade-apply-answer:{sdp}:{negotiationId}");
    public Task RollbackVideoUpgradeAsync(MediaSessionKey key, bool releaseLocal) => Record($"rollback:{releaseLocal}");
    public Task AddIceCandidateAsync(MediaSessionKey key, string candidate, string? sdpMid, int? sdpMLineIndex, CancellationToken cancellationToken) =>
        Record($"candidate:{candidate}");
    public void SetMuted(MediaSessionKey key, bool muted) => Record($"muted:{muted}");
    public Task SetVideoEnabledAsync(MediaSessionKey key, bool enabled, CancellationToken cancellationToken) => Record($"video:{enabled}");
    public Task ReleaseAsync(MediaSessionKey key) => Record("release");

    private Task Record(string call)
    {
        Calls.Enqueue(call);
        return Task.CompletedTask;
    }
}

internal static class Eventually
{
    /// <summary>
    /// Checks first, so an already true condition returns at once; otherwise polls every 10 ms and
    /// throws TimeoutException naming what once about ten seconds have passed.
    /// </summary>
    public static async Task True(Func<bool> condition, string what)
    {
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Timed out waiting for " + what);
            await Task.Delay(10);
        }
    }
}
