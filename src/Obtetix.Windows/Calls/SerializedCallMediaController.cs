namespace Obtetix.Windows;

/// <summary>
/// Hands each call to the wrapped controller one at a time. Its media events are passed on in order
/// from a queue of their own, so a handler that calls back into the controller never waits on itself.
/// They run on the synchronization context current when the controller is made (the UI thread in the
/// app), so CallManager sees them on the same thread as its commands; without one, on the thread pool.
/// </summary>
public sealed class SerializedCallMediaController(ICallMediaController inner) : ICallMediaController
{
    /// <summary>
    /// Held for the whole awaited inner call, so calls reach inner one after another. WaitAsync
    /// takes no token, so cancellation only takes effect once a call has entered inner.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _eventsLock = new();
    /// <summary>
    /// Tail of the event chain. Each Post appends to it under _eventsLock, so concurrent posts get
    /// one order.
    /// </summary>
    private Task _events = Task.CompletedTask;
    /// <summary>
    /// A field initializer, so the context is taken once, on the thread that constructs the
    /// controller.
    /// </summary>
    private readonly TaskScheduler _eventScheduler = SynchronizationContext.Current is null
        ? TaskScheduler.Default
        : TaskScheduler.FromCurrentSynchronizationContext();

    /// <summary>
    /// OnEvent is swapped for Post, so inner's events go through the queue rather than straight to
    /// the caller's handler.
    /// </summary>
    public Task StartAsync(CallMediaStart request, CancellationToken cancellationToken) =>
        RunAsync(() => inner.StartAsync(request with { OnEvent = value => Post(request.OnEvent, value) }, cancellationToken));

    public Task SetRemoteOfferAsync(MediaSessionKey key, string sdp, CancellationToken cancellationToken) =>
        RunAsync(() => inner.SetRemoteOfferAsync(key, sdp, cancellationToken));

    public Task SetRemoteAnswerAsync(MediaSessionKey key, string sdp, CancellationToken cancellationToken) =>
        RunAsync(() => inner.SetRemoteAnswerAsync(key, sdp, cancellationToken));

    public Task PrepareVideoUpgradeAsync(MediaSessionKey key, bool captureLocal, CancellationToken cancellationToken) =>
        RunAsync(() => inner.PrepareVideoUpgradeAsync(key, captureLocal, cancellationToken));

    public Task CreateVideoUpgradeOfferAsync(
        MediaSessionKey key,
        string negotiationId,
        bool captureLocal,
        CancellationToken cancellationToken) =>
        RunAsync(() => inner.CreateVideoUpgradeOfferAsync(key, negotiationId, captureLocal, cancellationToken));

    public Task SetVideoUpgradeOfferAsync(
        MediaSessionKey key,
        string sdp,
        string negotiationId,
        bool captureLocal,
        CancellationToken cancellationToken) =>
        RunAsync(() => inner.SetVideoUpgradeOfferAsync(key, sdp, negotiationId, captureLocal, cancellationToken));

    public Task SetVideoUpgradeAnswerAsync(
        MediaSessionKey key,
        string sdp,
        string negotiationId,
        CancellationToken cancellationToken) =>
        RunAsync(() => inner.SetVideoUpgradeAnswerAsync(key, sdp, negotiationId, cancellationToken));

    public Task RollbackVideoUpgradeAsync(MediaSessionKey key, bool releaseLocal) =>
        RunAsync(() => inner.RollbackVideoUpgradeAsync(key, releaseLocal));

    public Task AddIceCandidateAsync(
        MediaSessionKey key,
        string candidate,
        string? sdpMid,
        int? sdpMLineIndex,
        CancellationToken cancellationToken) =>
        RunAsync(() => inner.AddIceCandidateAsync(key, candidate, sdpMid, sdpMLineIndex, cancellationToken));

    /// <summary>
    /// Queued behind calls already waiting, like the rest. The task is discarded, so the caller
    /// neither waits for it nor sees an exception from inner.SetMuted.
    /// </summary>
    public void SetMuted(MediaSessionKey key, bool muted) =>
        _ = RunAsync(() =>
        {
            inner.SetMuted(key, muted);
            return Task.CompletedTask;
        });

    public Task SetVideoEnabledAsync(MediaSessionKey key, bool enabled, CancellationToken cancellationToken) =>
        RunAsync(() => inner.SetVideoEnabledAsync(key, enabled, cancellationToken));

    public Task ReleaseAsync(MediaSessionKey key) => RunAsync(() => inner.ReleaseAsync(key));

    private async Task RunAsync(Func<Task> call)
    {
        await _gate.WaitAsync();
        try
        {
            await call();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns a completed task at once, so inner never waits for a handler. A handler that calls
    /// back into the controller would otherwise wait on the gate held by the call raising the
    /// event.
    /// </summary>
    private Task Post(Func<CallMediaEvent, Task> handler, CallMediaEvent value)
    {
        lock (_eventsLock)
        {
            // ContinueWith with default options runs whether the previous handler succeeded or
            // faulted, so one failing handler does not stop later events. Unwrap makes the next
            // event wait until this async handler finishes.
            _events = _events.ContinueWith(_ => handler(value), _eventScheduler).Unwrap();
        }
        return Task.CompletedTask;
    }
}
