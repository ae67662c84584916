/*
 * Drives CallManager through its call state machine, with a RecordingMediaController in place of
 * WebRTC and an in-memory queue in place of the socket. Each test plays the remote side by feeding
 * CallEvents through OnEventAsync. It plays the media engine by raising CallMediaEvents through
 * the recorded CallMediaStart. It then checks the phase, the state texts, the queued outgoing
 * signals and the ordered list of media calls. Media events pass through
 * SerializedCallMediaController and may be handled after Raise returns, so tests wait with
 * Eventually.True instead of asserting at once. The call id comes from a mutable field, so one
 * test can run several calls in a row.
 */
using System.Collections.Concurrent;

namespace Obtetix.Windows.Tests;

public sealed class CallManagerTests
{
    /// <summary>
    /// Capability list the peer advertises in invites and accepts, so the helpers below leave a
    /// video upgrade possible.
    /// </summary>
    private static readonly string[] Upgrade = [CallMediaCapability.VideoUpgrade];
    private readonly RecordingMediaController _media = new();
    private readonly ConcurrentQueue<CallSignal> _sent = new();
    private readonly CallManager _calls;
    /// <summary>
    /// Returned by the id factory given to the manager and stamped on every peer event by Remote; a
    /// test that runs several calls changes it so later events match the new call.
    /// </summary>
    private string _callId = "call-1";

    /// <summary>
    /// The manager gets an empty ICE config, a sender that records every signal and reports
    /// success, and a 100 ms signaling grace so the signaling-loss test finishes quickly.
    /// </summary>
    public CallManagerTests()
    {
        // Wrapped as AppViewModel wraps the real controller.
        _calls = new CallManager(
            new SerializedCallMediaController(_media),
            _ => Task.FromResult(new IceConfig([], "")),
            (signal, _) =>
            {
                _sent.Enqueue(signal);
                return Task.FromResult(true);
            },
            () => Task.CompletedTask,
            () => _callId,
            signalingGrace: TimeSpan.FromMilliseconds(100));
    }

    private CallPhase Phase => _calls.State.Phase;
    /// <summary>
    /// Session key from the most recent media start; throws if no call has started media yet.
    /// </summary>
    private MediaSessionKey Key => _media.Start!.Key;
    private CallSignal[] Sent(string type) => _sent.Where(signal => signal.Type == type).ToArray();

    /// <summary>
    /// Delivers an event from the peer for the current call id in chat-1, always with audio as
    /// media type; only the named arguments given are set.
    /// </summary>
    private Task Remote(string type, string? sdp = null, string? negotiationId = null, IReadOnlyList<string>? capabilities = null,
        string? candidate = null, bool? videoEnabled = null, string? requestId = null, string? code = null) =>
        _calls.OnEventAsync(new CallEvent(type, _callId, "chat-1", "peer", "Peer Name", CallMediaType.Audio, capabilities,
            Sdp: sdp, Candidate: candidate, NegotiationId: negotiationId, VideoEnabled: videoEnabled, RequestId: requestId, Code: code));

    /// <summary>
    /// Brings an outgoing call to Active: the peer accepts with upgrade capability, then media
    /// reports ready and connected; the phase is polled because media events may be handled later.
    /// </summary>
    private async Task ActiveCallerAsync()
    {
        Assert.True(await _calls.StartCallAsync("chat-1", "peer", "Peer Name"));
        await Remote("call.accept", capabilities: Upgrade);
        await _media.Raise(CallMediaEvent.Ready(Key));
        await _media.Raise(CallMediaEvent.Connection(Key, WebRtcConnectionState.Connected));
        await Eventually.True(() => Phase == CallPhase.Active, "active caller");
    }

    /// <summary>
    /// The callee-side counterpart: a peer invite with upgrade capability, a local accept, then
    /// ready and connected media.
    /// </summary>
    private async Task ActiveCalleeAsync()
    {
        await Remote("call.invite", capabilities: Upgrade);
        await _calls.AcceptAsync();
        await _media.Raise(CallMediaEvent.Ready(Key));
        await _media.Raise(CallMediaEvent.Connection(Key, WebRtcConnectionState.Connected));
        await Eventually.True(() => Phase == CallPhase.Active, "active callee");
    }

    /// <summary>
    /// By the time the peer accepts, media has been started exactly once, as caller with video. The
    /// offer SDP goes out only after media raises Ready and a local offer. Hanging up ends the
    /// call, and media is released.
    /// </summary>
    [Fact]
    public async Task OutgoingCallSendsOfferAfterReadyAppliesAnswerAndHangsUp()
    {
        Assert.True(await _calls.StartCallAsync("chat-1", "peer", "Peer Name", CallMediaType.Video));
        var invite = Assert.Single(Sent("call.invite"));
        Assert.Equal(("peer", "chat-1", CallMediaType.Video), (invite.ToUserId, invite.ChatId, invite.MediaType));
        Assert.Equal(CallPhase.Outgoing, Phase);

        await Remote("call.ringing");
        await Remote("call.accept", capabilities: [CallMediaCapability.InitialVideo]);
        Assert.Equal(CallPhase.Connecting, Phase);
        Assert.Equal("start:caller:Video", _media.Calls.Single());

        await _media.Raise(CallMediaEvent.Ready(Key));
        await _media.Raise(CallMediaEvent.LocalDescription(Key, "local-offer", isOffer: true));
        // The signal is sent after the media event is processed, so it is polled for rather than
        // asserted at once.
        await Eventually.True(() => Sent("call.offer").Length == 1, "call.offer");
        Assert.Equal("local-offer", Sent("call.offer")[0].Sdp);

        await Remote("call.answer", sdp: "remote-answer");
        await _media.Raise(CallMediaEvent.IceCandidate(Key, "local-candidate", "0", 0));
        await _media.Raise(CallMediaEvent.Connection(Key, WebRtcConnectionState.Connected));
        await Eventually.True(() => Phase == CallPhase.Active, "active");
        Assert.Contains("answer:remote-answer", _media.Calls);
        Assert.Equal("local-candidate", Assert.Single(Sent("call.ice_candidate")).Candidate);

        await _calls.HangupAsync();
        Assert.Single(Sent("call.hangup"));
        Assert.Equal(CallPhase.Ended, Phase);
        // Release can complete after the phase is already Ended, so it is polled.
        await Eventually.True(() => _media.Calls.Contains("release"), "release");
    }

    /// <summary>
    /// An offer and a candidate that arrive before media is Ready are held back. They are applied
    /// in arrival order once Ready comes. Until then only the start reaches media.
    /// </summary>
    [Fact]
    public async Task AcceptedIncomingCallAppliesOfferAndCandidatesThatArrivedBeforeReady()
    {
        await Remote("call.invite", capabilities: Upgrade);
        Assert.Equal((CallPhase.Incoming, "Peer Name"), (Phase, _calls.State.PeerName));
        Assert.Single(Sent("call.ringing"));

        await _calls.AcceptAsync();
        // Accepting advertises the locally supported capabilities, CallMediaCapability.Local.
        Assert.Equal(CallMediaCapability.Local, Assert.Single(Sent("call.accept")).MediaCapabilities);
        await Remote("call.offer", sdp: "remote-offer");
        await Remote("call.ice_candidate", candidate: "remote-candidate");
        Assert.Equal(["start:callee:Audio"], _media.Calls);

        await _media.Raise(CallMediaEvent.Ready(Key));
        // Three entries: the start plus the two held items.
        await Eventually.True(() => _media.Calls.Count == 3, "queued media applied");
        Assert.Equal(["start:callee:Audio", "offer:remote-offer", "candidate:remote-candidate"], _media.Calls);

        await _media.Raise(CallMediaEvent.LocalDescription(Key, "local-answer", isOffer: false));
        await Eventually.True(() => Sent("call.answer").Length == 1, "call.answer");
    }

    /// <summary>
    /// Each way a call ends sets its own phase and text. DismissResult returns an Ended call to
    /// Idle so a new call can start. A call.failed with code ice_timeout yields Failed, with a
    /// code-specific text in ErrorText rather than StatusText.
    /// </summary>
    [Fact]
    public async Task RejectCancelBusyAndFailedEndTheCall()
    {
        await Remote("call.invite");
        await _calls.RejectAsync();
        Assert.Single(Sent("call.reject"));
        Assert.Equal((CallPhase.Ended, "Вызов отклонён"), (Phase, _calls.State.StatusText));

        // A fresh call id for each scenario keeps the new events from matching the call that just
        // ended.
        _callId = "call-2";
        await Remote("call.invite");
        await Remote("call.cancel");
        Assert.Equal((CallPhase.Ended, "Вызов отменён"), (Phase, _calls.State.StatusText));

        _calls.DismissResult();
        Assert.Equal(CallPhase.Idle, Phase);
        _callId = "call-3";
        await _calls.StartCallAsync("chat-1", "peer", "Peer Name");
        await Remote("call.busy");
        Assert.Equal((CallPhase.Ended, "Собеседник занят"), (Phase, _calls.State.StatusText));

        _callId = "call-4";
        await _calls.StartCallAsync("chat-1", "peer", "Peer Name");
        await Remote("call.accept");
        await Remote("call.failed", code: "ice_timeout");
        Assert.Equal((CallPhase.Failed, "Истекло время установки соединения"), (Phase, _calls.State.ErrorText));
    }

    /// <summary>
    /// Enabling video on the caller prepares local capture and creates an upgrade offer under a
    /// negotiation id chosen by the manager. It also blocks further video toggles until negotiation
    /// ends. The peer's answer with the same id is applied, and VideoUpgradeCompleted for that id
    /// makes the call a negotiated video call.
    /// </summary>
    [Fact]
    public async Task CallerUpgradesAudioCallToVideo()
    {
        await ActiveCallerAsync();
        Assert.True(_calls.State.CanControlVideo);

        await _calls.SetVideoEnabledAsync(true);
        Assert.Equal(VideoUpgradeState.Negotiating, _calls.State.VideoUpgradeState);
        Assert.Contains("prepare:True", _media.Calls);
        Assert.Contains("upgrade-offer:True", _media.Calls);
        Assert.False(_calls.State.CanControlVideo);

        // The id the manager passed to CreateVideoUpgradeOfferAsync; every later step of this
        // upgrade carries it.
        var negotiationId = _media.NegotiationId!;
        await _media.Raise(CallMediaEvent.LocalDescription(Key, "video-offer", isOffer: true, negotiationId));
        await Eventually.True(() => Sent("call.offer").Length == 1, "upgrade offer");
        Assert.Equal(("video-offer", negotiationId), (Sent("call.offer")[0].Sdp, Sent("call.offer")[0].NegotiationId));

        await Remote("call.answer", sdp: "video-answer", negotiationId: negotiationId);
        Assert.Contains($"upgrade-apply-answer:video-answer:{negotiationId}", _media.Calls);
        await _media.Raise(CallMediaEvent.VideoUpgradeCompleted(Key, negotiationId));
        await Eventually.True(() => _calls.State.VideoNegotiated, "video negotiated");
        Assert.Equal(VideoUpgradeState.Active, _calls.State.VideoUpgradeState);
        Assert.True(_calls.State.IsVideoCall);
    }

    /// <summary>
    /// The callee does not make the upgrade offer: enabling video sends a media_request with a
    /// request id and waits for the caller's offer. That offer is applied with local capture on,
    /// and the answer goes back under the offer's negotiation id.
    /// </summary>
    [Fact]
    public async Task CalleeRequestsVideoAndAnswersTheCallersUpgradeOffer()
    {
        await ActiveCalleeAsync();
        await _calls.SetVideoEnabledAsync(true);
        var request = Assert.Single(Sent("call.media_request"));
        Assert.True(request.VideoEnabled);
        Assert.NotNull(request.RequestId);
        Assert.Equal(VideoUpgradeState.WaitingOffer, _calls.State.VideoUpgradeState);

        await Remote("call.offer", sdp: "video-offer", negotiationId: "n-2");
        Assert.Contains("upgrade-apply-offer:video-offer:n-2:True", _media.Calls);
        await _media.Raise(CallMediaEvent.LocalDescription(Key, "video-answer", isOffer: false, "n-2"));
        await _media.Raise(CallMediaEvent.VideoUpgradeCompleted(Key, "n-2"));
        await Eventually.True(() => _calls.State.VideoNegotiated, "video negotiated");
        Assert.Equal("n-2", Assert.Single(Sent("call.answer")).NegotiationId);
    }

    /// <summary>
    /// The caller answers a peer's video request with an upgrade offer that does not capture local
    /// video, and a repeat with the same request id is not offered again. A VideoUpgradeFailed with
    /// an unrecognised reason leaves negotiation running. The diagnostic being sent afterwards
    /// shows the failure event was already processed, so the unchanged state is not a timing
    /// accident.
    /// </summary>
    [Fact]
    public async Task CallerAnswersVideoRequestOnceWithoutCapturingLocalVideo()
    {
        await ActiveCallerAsync();
        await Remote("call.media_request", videoEnabled: true, requestId: "r-1");
        await Remote("call.media_request", videoEnabled: true, requestId: "r-1");
        Assert.Single(_media.Calls, "upgrade-offer:False");
        Assert.Equal(VideoUpgradeState.Negotiating, _calls.State.VideoUpgradeState);

        await _media.Raise(CallMediaEvent.VideoUpgradeFailed(Key, "unknown"));
        await _media.Raise(CallMediaEvent.Diagnostic(Key, "probe"));
        await Eventually.True(() => Sent("call.media_diagnostic").Length == 1, "diagnostic after ignored failure");
        Assert.Equal(VideoUpgradeState.Negotiating, _calls.State.VideoUpgradeState);
    }

    /// <summary>
    /// With a 100 ms grace, losing and regaining signaling within it keeps the call Active even
    /// after 300 ms. Losing it without reconnecting fails the call with the lost-server-connection
    /// error text.
    /// </summary>
    [Fact]
    public async Task SignalingLostPastGraceFailsTheCallButReconnectingInTimeKeepsIt()
    {
        await ActiveCallerAsync();
        _calls.OnSignalingLost();
        _calls.OnSignalingConnected();
        await Task.Delay(300);
        Assert.Equal(CallPhase.Active, Phase);

        _calls.OnSignalingLost();
        await Eventually.True(() => Phase == CallPhase.Failed, "failed call");
        Assert.Equal("Соединение с сервером потеряно", _calls.State.ErrorText);
    }

    /// <summary>
    /// Timer-driven changes, here a 100 ms connect timeout that fails the call after accept, must
    /// raise StateChanged on the thread of the context the manager was built on.
    /// </summary>
    [Fact]
    public async Task TimersChangeTheCallOnTheContextTheManagerIsMadeOn()
    {
        var context = new SingleThreadContext();
        var threads = new ConcurrentQueue<int>();
        // Assigned inside the context; the null-forgiving initializer only satisfies definite
        // assignment.
        CallManager calls = null!;
        await context.Run(async () =>
        {
            calls = new CallManager(
                new SerializedCallMediaController(_media),
                _ => Task.FromResult(new IceConfig([], "")),
                (_, _) => Task.FromResult(true),
                () => Task.CompletedTask,
                () => _callId,
                connectTimeout: TimeSpan.FromMilliseconds(100));
            calls.StateChanged += _ => threads.Enqueue(Environment.CurrentManagedThreadId);
            Assert.True(await calls.StartCallAsync("chat-1", "peer", "Peer Name"));
            // Accept moves the call towards connecting, but no media Ready ever follows, so the
            // connect timeout fires.
            await calls.OnEventAsync(new CallEvent("call.accept", _callId, "chat-1", "peer", "Peer Name", CallMediaType.Audio, Upgrade));
        });

        await Eventually.True(() => calls.State.Phase == CallPhase.Failed, "connect timeout");
        Assert.Equal("Не удалось установить соединение", calls.State.ErrorText);
        // Every recorded StateChanged, from start, accept and the timer alike, ran on the
        // context's thread.
        Assert.All(threads, id => Assert.Equal(context.ThreadId, id));
    }
}

/// <summary>A synchronization context that runs what is posted to it on one thread of its own, as the UI thread does.</summary>
internal sealed class SingleThreadContext : SynchronizationContext
{
    /// <summary>
    /// Posted callbacks in arrival order; the consuming loop blocks while it is empty.
    /// </summary>
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _queue = new();

    public SingleThreadContext()
    {
        // The thread installs this context as its own current context, so awaits in posted work
        // resume here rather than on the thread pool.
        var thread = new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _queue.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true };
        thread.Start();
        ThreadId = thread.ManagedThreadId;
    }

    public int ThreadId { get; }

    /// <summary>
    /// Send is not overridden, so synchronous sends still run on the calling thread.
    /// </summary>
    public override void Post(SendOrPostCallback d, object? state) => _queue.Add((d, state));

    /// <summary>
    /// Runs async work on the context thread and finishes when it does. Its awaits resume through
    /// Post, so the continuations stay on that thread too, and any exception is carried to the
    /// returned task.
    /// </summary>
    public Task Run(Func<Task> work)
    {
        var done = new TaskCompletionSource();
        Post(async _ =>
        {
            try { await work(); done.SetResult(); }
            catch (Exception error) { done.SetException(error); }
        }, null);
        return done.Task;
    }
}
