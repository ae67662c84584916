/*
 * Runs a single voice or video call through its phases (idle, outgoing or incoming, connecting,
 * active, then ended or failed). It turns user commands and server call events into outgoing
 * signals and calls on the media controller. Every change replaces the immutable snapshot through
 * SetState, which raises StateChanged. Each media session gets a MediaSessionKey with a fresh
 * generation, and events and timers compare it with _mediaKey so work left over from a torn-down
 * session is dropped. Remote SDP and ICE candidates that arrive before the session reports Ready
 * are queued and flushed. An audio call can be upgraded to video through a negotiation id, and
 * only the caller role creates the upgrade offer; the callee asks for one with call.media_request.
 */
namespace Obtetix.Windows;

public sealed class CallManager
{
    /// <summary>
    /// Every call into the controller carries the current MediaSessionKey, and the controller
    /// reports back through OnMediaEventAsync.
    /// </summary>
    private readonly ICallMediaController _media;
    /// <summary>
    /// Called once per media start with the token of _mediaStartCts, so DetachMedia or a newer
    /// start cancels a load that is still running.
    /// </summary>
    private readonly Func<CancellationToken, Task<IceConfig>> _loadIceConfig;
    /// <summary>
    /// Returns whether the signal went out; SendSignalAsync also turns any exception from it into
    /// false.
    /// </summary>
    private readonly Func<CallSignal, CancellationToken, Task<bool>> _sendSignal;
    /// <summary>
    /// Started from Finish after every call reaches Ended or Failed, and not awaited.
    /// </summary>
    private readonly Func<Task> _refreshHistory;
    /// <summary>
    /// Used only for outgoing call ids; the default produces a lowercase GUID string.
    /// </summary>
    private readonly Func<string> _callIdFactory;
    private readonly TimeSpan _connectTimeout;
    private readonly TimeSpan _disconnectGrace;
    private readonly TimeSpan _signalingGrace;
    private readonly TimeSpan _videoUpgradeTimeout;
    /// <summary>
    /// Remote ICE candidates that arrive before the media session is Ready, replayed in arrival
    /// order by FlushPendingMediaAsync.
    /// </summary>
    private readonly List<(string Candidate, string? SdpMid, int? SdpMLineIndex)> _pendingCandidates = [];
    /// <summary>
    /// This set and the two below hold upgrade request, offer and answer ids already acted on, so a
    /// repeated event is ignored; RememberUpgradeId bounds their size and DetachMedia empties them
    /// for each new call.
    /// </summary>
    private readonly HashSet<string> _handledUpgradeRequestIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _handledUpgradeOfferIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _handledUpgradeAnswerIds = new(StringComparer.Ordinal);
    // Timers run on the synchronization context the manager is made on (the UI thread in the app),
    // so they never touch the call state at the same time as commands and events.
    private readonly TaskScheduler _timerScheduler = SynchronizationContext.Current is null
        ? TaskScheduler.Default
        : TaskScheduler.FromCurrentSynchronizationContext();

    /// <summary>
    /// Incremented for every media start, so a new key never equals an earlier one even for the
    /// same call id (generation 1, then 2 after a restart).
    /// </summary>
    private int _mediaGeneration;
    /// <summary>
    /// Key of the live media session, or null when none; comparing incoming keys against it is how
    /// stale events and timers are dropped.
    /// </summary>
    private MediaSessionKey? _mediaKey;
    /// <summary>
    /// Set by the Ready media event; until then remote offers, answers and candidates are queued
    /// instead of applied.
    /// </summary>
    private bool _mediaReady;
    /// <summary>
    /// Last VideoEnabled value sent in call.media_state, so SendVideoStateIfChangedAsync can skip
    /// repeats.
    /// </summary>
    private bool _lastSignaledVideoState;
    /// <summary>
    /// Remote offer and answer held until Ready; a later one overwrites an earlier one, so only the
    /// latest of each is applied.
    /// </summary>
    private string? _pendingOffer;
    private string? _pendingAnswer;
    /// <summary>
    /// Each source below belongs to one pending start or timer; they are replaced only through
    /// CancelAndDispose, so at most one of each kind runs.
    /// </summary>
    private CancellationTokenSource? _mediaStartCts;
    private CancellationTokenSource? _connectTimeoutCts;
    private CancellationTokenSource? _disconnectGraceCts;
    private CancellationTokenSource? _signalingGraceCts;
    private CancellationTokenSource? _durationTickerCts;
    private CancellationTokenSource? _videoUpgradeTimeoutCts;
    /// <summary>
    /// Id of the video upgrade in progress, or null; offers, answers, completion and failure are
    /// matched against it.
    /// </summary>
    private string? _activeNegotiationId;
    private string? _pendingUpgradeRequestId;
    /// <summary>
    /// True when this side captured its camera for the current upgrade, so a failed upgrade also
    /// drops local video.
    /// </summary>
    private bool _releaseLocalVideoOnUpgradeFailure;
    /// <summary>
    /// Replaced only through SetState, so every change reaches StateChanged.
    /// </summary>
    private CallStateSnapshot _state = CallStateSnapshot.Idle;

    public CallManager(
        ICallMediaController media,
        Func<CancellationToken, Task<IceConfig>> loadIceConfig,
        Func<CallSignal, CancellationToken, Task<bool>> sendSignal,
        Func<Task> refreshHistory,
        Func<string>? callIdFactory = null,
        TimeSpan? connectTimeout = null,
        TimeSpan? disconnectGrace = null,
        TimeSpan? signalingGrace = null,
        TimeSpan? videoUpgradeTimeout = null)
    {
        _media = media;
        _loadIceConfig = loadIceConfig;
        _sendSignal = sendSignal;
        _refreshHistory = refreshHistory;
        // Default call id is a lowercase GUID string.
        _callIdFactory = callIdFactory ?? (() => Guid.NewGuid().ToString().ToLowerInvariant());
        // Defaults: 30 s to connect, 8 s to recover a disconnected media link, 5 s to recover
        // signaling, 12 s for a video upgrade.
        _connectTimeout = connectTimeout ?? TimeSpan.FromSeconds(30);
        _disconnectGrace = disconnectGrace ?? TimeSpan.FromSeconds(8);
        _signalingGrace = signalingGrace ?? TimeSpan.FromSeconds(5);
        _videoUpgradeTimeout = videoUpgradeTimeout ?? TimeSpan.FromSeconds(12);
    }

    /// <summary>
    /// Raised synchronously with the new snapshot on every SetState, even when nothing in it
    /// changed.
    /// </summary>
    public event Action<CallStateSnapshot>? StateChanged;

    public CallStateSnapshot State => _state;

    /// <summary>
    /// True only in Idle, Ended or Failed, so a finished call whose result is still shown does not
    /// block a new one.
    /// </summary>
    public bool CanStart => CanStartPhase(_state.Phase);

    public async Task<bool> StartCallAsync(
        string chatId,
        string peerId,
        string? peerName,
        CallMediaType mediaType = CallMediaType.Audio)
    {
        // Blank ids or a call already in progress make the method return false without touching
        // the state.
        if (string.IsNullOrWhiteSpace(chatId) || string.IsNullOrWhiteSpace(peerId) || !CanStartPhase(_state.Phase))
        {
            return false;
        }

        // Drops leftovers of any previous call (queued SDP, handled upgrade ids, timers, media
        // key) before the new call id takes over.
        DetachMedia();
        var callId = _callIdFactory();
        // The caller wants video in both directions only for a video call; the upgrade stays
        // unavailable until the peer's capabilities arrive in call.accept.
        SetState(
            new CallStateSnapshot(
                CallPhase.Outgoing,
                CallRole.Caller,
                mediaType,
                callId,
                chatId,
                peerId,
                string.IsNullOrWhiteSpace(peerName) ? "Собеседник" : peerName,
                mediaType == CallMediaType.Video ? "Видеовызов..." : "Вызов...",
                LocalVideoDesired: mediaType == CallMediaType.Video,
                RemoteVideoDesired: mediaType == CallMediaType.Video,
                VideoUpgradeAvailable: false,
                VideoUpgradeState: VideoUpgradeState.Unavailable));
        // The invite carries this side's capabilities so the callee can fall back to audio or
        // offer an upgrade.
        var offer = new CallSignal(
            "call.invite",
            callId,
            ToUserId: peerId,
            ChatId: chatId,
            MediaType: mediaType,
            MediaCapabilities: CallMediaCapability.ForInitialCall(mediaType));
        // True means only the invite went out; media starts when the call.accept event arrives.
        if (await SendSignalAsync(offer))
        {
            return true;
        }

        // An invite that could not be sent ends the new call as Failed right away.
        FinishFailed("Нет соединения с сервером");
        return false;
    }

    public async Task AcceptAsync()
    {
        // Only an incoming call that has a call id and is not marked as accepting can be accepted.
        if (_state.Phase != CallPhase.Incoming || _state.CallId is null || _state.Accepting)
        {
            return;
        }

        var callId = _state.CallId;
        // The phase moves to Connecting before the accept is sent, so a second AcceptAsync hits
        // the phase check and returns.
        SetState(_state with
        {
            Phase = CallPhase.Connecting,
            Accepting = false,
            StatusText = "Подключение...",
            LocalVideoDesired = _state.MediaType == CallMediaType.Video,
            RemoteVideoDesired = _state.MediaType == CallMediaType.Video
        });
        // Capabilities use the media type chosen in ReceiveInviteAsync, which is audio when the
        // caller cannot start with video.
        if (!await SendSignalAsync(new CallSignal(
                "call.accept",
                callId,
                MediaCapabilities: CallMediaCapability.ForInitialCall(_state.MediaType))))
        {
            FinishFailed("Нет соединения с сервером");
            return;
        }

        // Media starts only after the accept was delivered; caller: false passes this side's role
        // on to the media controller.
        await StartMediaAsync(callId, caller: false);
    }

    public async Task RejectAsync()
    {
        if (_state.Phase != CallPhase.Incoming || _state.CallId is null)
        {
            return;
        }

        // The result of the send is ignored: the call ends locally whether or not the reject
        // reached the server.
        await SendSignalAsync(new CallSignal("call.reject", _state.CallId));
        FinishEnded("Вызов отклонён");
    }

    public async Task CancelAsync()
    {
        if (_state.Phase != CallPhase.Outgoing || _state.CallId is null)
        {
            return;
        }

        // Same as reject: the call ends locally even when the cancel could not be sent.
        await SendSignalAsync(new CallSignal("call.cancel", _state.CallId));
        FinishEnded("Вызов отменён");
    }

    public async Task HangupAsync()
    {
        // Hangup is allowed only in the phases where the snapshot reports CanHangup.
        if (!_state.CanHangup || _state.CallId is null)
        {
            return;
        }

        // The call ends locally whatever the send returns.
        await SendSignalAsync(new CallSignal("call.hangup", _state.CallId));
        FinishEnded("Звонок завершён");
    }

    public void SetMuted(bool muted)
    {
        // Ignored outside the phases where the snapshot allows audio control.
        if (!_state.CanControlAudio)
        {
            return;
        }

        // The state changes even without a media session; the Ready handler applies mute again
        // once the session is ready.
        SetState(_state with { IsMuted = muted });
        if (_mediaKey is { } key)
        {
            _media.SetMuted(key, muted);
        }
    }

    public async Task SetVideoEnabledAsync(bool enabled)
    {
        // Video can be switched only in an Active call whose media session is ready.
        if (_mediaKey is not { } key || !_mediaReady || _state.Phase != CallPhase.Active)
        {
            return;
        }

        if (!enabled)
        {
            // Turning video off in an audio call that never negotiated video does nothing.
            if (!_state.VideoNegotiated && _state.MediaType == CallMediaType.Audio)
            {
                return;
            }

            // Local video is marked off before the controller call; a failure there is only logged
            // and the state stays off.
            SetState(_state with { LocalVideoDesired = false });
            try
            {
                await _media.SetVideoEnabledAsync(key, false, CancellationToken.None);
            }
            catch (Exception error)
            {
                CrashLog.Write(error, $"webrtc-video-disable:{key.CallId}");
            }

            return;
        }

        // Enabling video in an audio call without negotiated video starts the upgrade exchange
        // instead of turning on a track.
        if (_state.MediaType == CallMediaType.Audio && !_state.VideoNegotiated)
        {
            if (!CanStartVideoUpgrade())
            {
                return;
            }

            await StartLocalVideoUpgradeAsync(key);
            return;
        }

        // Without video control in the snapshot the request is ignored.
        if (!_state.HasVideoControl)
        {
            return;
        }

        // A previous error text is cleared as the camera is switched on.
        SetState(_state with { LocalVideoDesired = true, ErrorText = null });
        try
        {
            await _media.SetVideoEnabledAsync(key, true, CancellationToken.None);
        }
        catch (Exception error)
        {
            CrashLog.Write(error, $"webrtc-video-enable:{key.CallId}");
            // If the controller fails, both the wish and the availability of local video are
            // cleared.
            SetState(_state with { LocalVideoDesired = false, LocalVideoAvailable = false });
        }
    }

    public void DismissResult()
    {
        // Clears only a finished call's result; a live call is left untouched.
        if (_state.IsTerminal)
        {
            SetState(CallStateSnapshot.Idle);
        }
    }

    public async Task ResetAsync(bool sendHangup)
    {
        // A hangup is sent only for a live call with an id; local teardown follows either way.
        if (sendHangup && _state.IsLive && _state.CallId is not null)
        {
            await SendSignalAsync(new CallSignal("call.hangup", _state.CallId));
        }

        // Media is detached before the state returns to Idle.
        DetachMedia();
        SetState(CallStateSnapshot.Idle);
    }

    public void OnSignalingConnected()
    {
        // Cancels a pending signaling grace timer so its failure never fires.
        CancelAndDispose(ref _signalingGraceCts);
        if (_state.Phase == CallPhase.Active)
        {
            // Restores the status that OnSignalingLost replaced during an active call.
            SetState(_state with { StatusText = "Соединение установлено" });
        }
    }

    public void OnSignalingLost()
    {
        // Only one grace timer runs, so repeated loss reports do not restart the clock and the
        // call fails the set time after the first loss.
        if (!_state.IsLive || _signalingGraceCts is not null)
        {
            return;
        }

        // The call id is captured so the timer fails only this call, and only if it is still live.
        var callId = _state.CallId;
        if (_state.Phase == CallPhase.Active)
        {
            SetState(_state with { StatusText = "Восстановление сигналинга..." });
        }

        // With the default of 5 s: loss at 0 s and reconnect at 3 s cancels the timer; no
        // reconnect fails the call at 5 s.
        var cts = new CancellationTokenSource();
        _signalingGraceCts = cts;
        _ = RunTimer(async () =>
        {
            try
            {
                await Task.Delay(_signalingGrace, cts.Token);
                // A call that ended or was replaced during the delay is left alone.
                if (_state.IsLive && _state.CallId == callId)
                {
                    // The field is cleared first, so DetachMedia inside FinishFailed finds nothing
                    // to cancel for this elapsed timer.
                    _signalingGraceCts = null;
                    FinishFailed("Соединение с сервером потеряно");
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    public async Task OnEventAsync(CallEvent callEvent)
    {
        // Dispatches on the event type string; unknown types are ignored, and most cases act only
        // when the event's call id matches the current call.
        switch (callEvent.Type)
        {
            case "call.invite":
                await ReceiveInviteAsync(callEvent);
                break;
            case "call.ringing":
                // Ringing changes only the status text of an outgoing call.
                if (Current(callEvent.CallId) && _state.Phase == CallPhase.Outgoing)
                {
                    SetState(_state with { StatusText = "Абоненту поступает вызов..." });
                }
                break;
            case "call.accept":
                if (Current(callEvent.CallId) && _state.Phase == CallPhase.Outgoing)
                {
                    // When the caller asked for video but the callee's capabilities lack initial
                    // video, the call goes on as audio; for example, Video plus a callee without
                    // initial video gives Audio, with upgrade state Idle if the callee supports
                    // upgrades.
                    var callerMedia = _state.MediaType == CallMediaType.Video &&
                                      !CallMediaCapability.SupportsInitialVideo(callEvent.MediaCapabilities)
                        ? CallMediaType.Audio
                        : _state.MediaType;
                    var supportsUpgrade = CallMediaCapability.SupportsVideoUpgrade(callEvent.MediaCapabilities);
                    // Video flags and sources are reset because no media session exists yet at
                    // this point.
                    SetState(_state with
                    {
                        Phase = CallPhase.Connecting,
                        MediaType = callerMedia,
                        StatusText = callerMedia == CallMediaType.Video ? "Подключаем камеру..." : "Подключение...",
                        LocalVideoDesired = callerMedia == CallMediaType.Video,
                        RemoteVideoDesired = callerMedia == CallMediaType.Video,
                        LocalVideoAvailable = false,
                        RemoteVideoAvailable = false,
                        LocalVideoSource = null,
                        RemoteVideoSource = null,
                        PeerMediaCapabilities = callEvent.MediaCapabilities,
                        VideoUpgradeAvailable = supportsUpgrade,
                        VideoUpgradeState = callerMedia == CallMediaType.Audio && supportsUpgrade
                            ? VideoUpgradeState.Idle
                            : VideoUpgradeState.Unavailable
                    });
                    // The caller starts media only after the callee accepted.
                    await StartMediaAsync(callEvent.CallId, caller: true);
                }
                break;
            case "call.reject":
                if (Current(callEvent.CallId))
                {
                    FinishEnded("Вызов отклонён");
                }
                break;
            case "call.cancel":
                if (Current(callEvent.CallId))
                {
                    FinishEnded("Вызов отменён");
                }
                break;
            case "call.busy":
                if (Current(callEvent.CallId))
                {
                    FinishEnded("Собеседник занят");
                }
                break;
            case "call.offer":
                // An offer with a negotiation id belongs to a video upgrade; one without it is the
                // initial offer and is accepted only while Connecting.
                if (Current(callEvent.CallId) && callEvent.Sdp is not null)
                {
                    if (callEvent.NegotiationId is not null)
                    {
                        await HandleVideoUpgradeOfferAsync(callEvent);
                        break;
                    }

                    if (_state.Phase == CallPhase.Connecting)
                    {
                        await ApplyOrQueueOfferAsync(callEvent.Sdp);
                    }
                }
                break;
            case "call.answer":
                // Answers follow the same split as offers: upgrade answers by negotiation id,
                // initial ones only while Connecting.
                if (Current(callEvent.CallId) && callEvent.Sdp is not null)
                {
                    if (callEvent.NegotiationId is not null)
                    {
                        await HandleVideoUpgradeAnswerAsync(callEvent);
                        break;
                    }

                    if (_state.Phase == CallPhase.Connecting)
                    {
                        await ApplyOrQueueAnswerAsync(callEvent.Sdp);
                    }
                }
                break;
            case "call.ice_candidate":
                // Remote candidates are taken while Connecting or Active and queued until the
                // session is Ready.
                if (Current(callEvent.CallId) &&
                    callEvent.Candidate is not null &&
                    _state.Phase is CallPhase.Connecting or CallPhase.Active)
                {
                    await ApplyOrQueueCandidateAsync(callEvent.Candidate, callEvent.SdpMid, callEvent.SdpMLineIndex);
                }
                break;
            case "call.media_state":
                // The peer's camera state is applied only when video can occur in this call;
                // remote video counts as available only if a remote source also exists.
                if (Current(callEvent.CallId) &&
                    _state.Phase is CallPhase.Connecting or CallPhase.Active &&
                    CanReceiveVideoState() &&
                    callEvent.VideoEnabled is { } remoteVideoDesired)
                {
                    SetState(_state with
                    {
                        RemoteVideoDesired = remoteVideoDesired,
                        RemoteVideoAvailable = remoteVideoDesired && _state.RemoteVideoSource is not null
                    });
                }
                break;
            case "call.media_request":
                // The upgrade request handler does its own call id and state checks.
                await HandleVideoUpgradeRequestAsync(callEvent);
                break;
            case "call.hangup":
                // The remaining cases end or fail the current call; FailureMessage turns a failure
                // code into the shown error text.
                if (Current(callEvent.CallId))
                {
                    FinishEnded("Собеседник завершил звонок");
                }
                break;
            case "call.failed":
                if (Current(callEvent.CallId))
                {
                    FinishFailed(FailureMessage(callEvent.Code));
                }
                break;
            case "call.answered_elsewhere":
                if (Current(callEvent.CallId))
                {
                    FinishEnded("Звонок принят на другом устройстве");
                }
                break;
        }
    }

    private async Task ReceiveInviteAsync(CallEvent callEvent)
    {
        // Invites missing the chat or the sender are ignored.
        if (callEvent.ChatId is null || callEvent.FromUserId is null)
        {
            return;
        }

        // A repeated invite for the current call, or any invite while another call is in progress,
        // is ignored.
        if (Current(callEvent.CallId) || !CanStartPhase(_state.Phase))
        {
            return;
        }

        DetachMedia();
        // The callee starts with video only if the caller asked for it and the caller's
        // capabilities support initial video; otherwise audio.
        var mediaType = callEvent.MediaType == CallMediaType.Video &&
                        CallMediaCapability.SupportsInitialVideo(callEvent.MediaCapabilities)
            ? CallMediaType.Video
            : CallMediaType.Audio;
        // Video upgrade is offered only for an audio call whose caller supports it.
        var supportsUpgrade = CallMediaCapability.SupportsVideoUpgrade(callEvent.MediaCapabilities);
        SetState(new CallStateSnapshot(
            CallPhase.Incoming,
            CallRole.Callee,
            mediaType,
            callEvent.CallId,
            callEvent.ChatId,
            callEvent.FromUserId,
            string.IsNullOrWhiteSpace(callEvent.FromUserName) ? "Собеседник" : callEvent.FromUserName,
            mediaType == CallMediaType.Video ? "Входящий видеозвонок" : "Входящий аудиозвонок",
            LocalVideoDesired: mediaType == CallMediaType.Video,
            RemoteVideoDesired: mediaType == CallMediaType.Video,
            PeerMediaCapabilities: callEvent.MediaCapabilities,
            VideoUpgradeAvailable: supportsUpgrade,
            VideoUpgradeState: mediaType == CallMediaType.Audio && supportsUpgrade
                ? VideoUpgradeState.Idle
                : VideoUpgradeState.Unavailable));
        // Ringing tells the caller the invite arrived; if it cannot be sent, the incoming call
        // fails.
        if (!await SendSignalAsync(new CallSignal("call.ringing", callEvent.CallId)))
        {
            FinishFailed("Нет соединения с сервером");
        }
    }

    private async Task StartMediaAsync(string callId, bool caller)
    {
        // At most one media session per call: a start while a key exists is ignored.
        if (!Current(callId) || _mediaKey is { })
        {
            return;
        }

        // The connect timeout starts before the ICE config loads, so the load time counts against
        // it.
        var key = new MediaSessionKey(callId, ++_mediaGeneration);
        _mediaKey = key;
        _mediaReady = false;
        StartConnectTimeout(key);
        // Any earlier start still running is cancelled before the new token is created.
        CancelAndDispose(ref _mediaStartCts);
        _mediaStartCts = new CancellationTokenSource();
        var token = _mediaStartCts.Token;
        try
        {
            // The call may end or restart during the load, so the key and token are checked again
            // before starting media.
            var config = await _loadIceConfig(token);
            if (_mediaKey != key || token.IsCancellationRequested)
            {
                return;
            }

            // OnMediaEventAsync is handed over as the callback, and events come back tagged with
            // this key.
            await _media.StartAsync(
                new CallMediaStart(
                    key,
                    config.IceServers,
                    _state.MediaType,
                    caller,
                    OnMediaEventAsync),
                token);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Other errors from loading the config or starting media fail the call only if this
            // session is still the current one.
            if (_mediaKey == key)
            {
                await SendSignalAsync(new CallSignal("call.failed", callId, Code: "connection_failed"));
                FinishFailed("Не удалось получить настройки соединения");
            }
        }
    }

    private async Task OnMediaEventAsync(CallMediaEvent value)
    {
        // Events from a session that is no longer current are dropped; Released events pass this
        // check, but the switch has no case for them.
        if (value.Type != CallMediaEventType.Released && _mediaKey != value.Key)
        {
            return;
        }

        switch (value.Type)
        {
            case CallMediaEventType.Ready:
                // On Ready, queued SDP and candidates are applied first, then a mute chosen
                // earlier is applied again.
                _mediaReady = true;
                await FlushPendingMediaAsync(value.Key);
                if (_state.IsMuted)
                {
                    _media.SetMuted(value.Key, true);
                }
                break;
            case CallMediaEventType.LocalDescription when value.Sdp is not null:
                // A local description is sent as offer or answer; NegotiationId is null for the
                // initial exchange and set for an upgrade.
                var signalType = value.IsOffer ? "call.offer" : "call.answer";
                if (!await SendSignalAsync(new CallSignal(
                        signalType,
                        value.Key.CallId,
                        Sdp: value.Sdp,
                        NegotiationId: value.NegotiationId)))
                {
                    // A failed send of upgrade SDP fails only the upgrade, while a failed initial
                    // SDP fails the whole call.
                    if (value.NegotiationId is not null)
                    {
                        await FailVideoUpgradeAsync(value.Key, value.NegotiationId);
                    }
                    else
                    {
                        FinishFailed("Нет соединения с сервером");
                    }
                }
                break;
            // Completion and failure events of an upgrade are acted on only when they carry a
            // negotiation id.
            case CallMediaEventType.VideoUpgradeCompleted:
                if (value.NegotiationId is not null)
                {
                    await CompleteVideoUpgradeAsync(value.Key, value.NegotiationId);
                }
                break;
            case CallMediaEventType.VideoUpgradeFailed:
                if (value.NegotiationId is not null)
                {
                    await FailVideoUpgradeAsync(value.Key, value.NegotiationId);
                }
                break;
            case CallMediaEventType.IceCandidate when value.Candidate is not null:
                // Local candidates are sent as they come; one failed send fails the call.
                if (!await SendSignalAsync(new CallSignal(
                        "call.ice_candidate",
                        value.Key.CallId,
                        Candidate: value.Candidate,
                        SdpMid: value.SdpMid,
                        SdpMLineIndex: value.SdpMLineIndex)))
                {
                    FinishFailed("Нет соединения с сервером");
                }
                break;
            case CallMediaEventType.ConnectionState:
                switch (value.ConnectionState)
                {
                    // Connected makes the call Active, or restores the status after a temporary
                    // disconnect.
                    case WebRtcConnectionState.Connected:
                        BecomeActive(value.Key);
                        break;
                    // Disconnected starts a grace period; Failed ends the call at once.
                    case WebRtcConnectionState.Disconnected:
                        BeginDisconnectGrace(value.Key);
                        break;
                    case WebRtcConnectionState.Failed:
                        await SendSignalAsync(new CallSignal("call.failed", value.Key.CallId, Code: "ice_failed"));
                        FinishFailed("Не удалось установить соединение");
                        break;
                }
                break;
            // Diagnostic codes are forwarded to the server, and a failed send is ignored.
            case CallMediaEventType.Diagnostic when !string.IsNullOrWhiteSpace(value.DiagnosticCode):
                await SendSignalAsync(new CallSignal(
                    "call.media_diagnostic",
                    value.Key.CallId,
                    Code: value.DiagnosticCode));
                break;
            case CallMediaEventType.VideoSource:
                await HandleVideoSourceChangedAsync(value);
                break;
            case CallMediaEventType.Failure:
                // A media failure reports webrtc_failed to the peer and fails the call.
                await SendSignalAsync(new CallSignal("call.failed", value.Key.CallId, Code: "webrtc_failed"));
                FinishFailed("Ошибка WebRTC-соединения");
                break;
        }
    }

    private async Task HandleVideoSourceChangedAsync(CallMediaEvent value)
    {
        // Ignored for a stale key, a call where video cannot occur, or an event without a track
        // role.
        if (_mediaKey != value.Key || !CanReceiveVideoEvents() || value.VideoRole is not { } role)
        {
            return;
        }

        if (role == CallVideoTrackRole.Local)
        {
            // For the local track the wish follows the controller's report, and availability also
            // needs a source.
            SetState(_state with
            {
                LocalVideoSource = value.VideoSource,
                LocalVideoAvailable = value.VideoAvailable && value.VideoSource is not null,
                LocalVideoDesired = value.VideoAvailable
            });
            // The peer hears about the local camera only when its on or off state changed.
            await SendVideoStateIfChangedAsync(value.Key.CallId, value.VideoAvailable && value.VideoSource is not null);
            return;
        }

        // For the remote track a false report does not clear an earlier wish: RemoteVideoDesired
        // true stays true even when VideoAvailable is false.
        SetState(_state with
        {
            RemoteVideoSource = value.VideoSource,
            RemoteVideoAvailable = value.VideoAvailable && value.VideoSource is not null,
            RemoteVideoDesired = value.VideoAvailable || _state.RemoteVideoDesired
        });
    }

    /// <summary>
    /// An upgrade may start only in a ready, Active audio call with a capable peer, no video yet,
    /// no negotiation running, and state Idle or Failed, so a failed upgrade can be retried.
    /// </summary>
    private bool CanStartVideoUpgrade() =>
        _mediaReady &&
        _state.Phase == CallPhase.Active &&
        _state.MediaType == CallMediaType.Audio &&
        _state.VideoUpgradeAvailable &&
        !_state.VideoNegotiated &&
        _activeNegotiationId is null &&
        _state.VideoUpgradeState is VideoUpgradeState.Idle or VideoUpgradeState.Failed;

    /// <summary>
    /// The peer's media_state is honoured in video calls, after video was negotiated, or while an
    /// upgrade is under way.
    /// </summary>
    private bool CanReceiveVideoState() =>
        _state.MediaType == CallMediaType.Video ||
        _state.VideoNegotiated ||
        _state.VideoUpgradeState is VideoUpgradeState.Preparing or
            VideoUpgradeState.WaitingOffer or
            VideoUpgradeState.Negotiating or
            VideoUpgradeState.Active;

    /// <summary>
    /// Looser than the check above: video source events are accepted whenever an upgrade is
    /// available or the upgrade state is anything but Unavailable.
    /// </summary>
    private bool CanReceiveVideoEvents() =>
        _state.MediaType == CallMediaType.Video ||
        _state.VideoNegotiated ||
        _state.VideoUpgradeAvailable ||
        _state.VideoUpgradeState != VideoUpgradeState.Unavailable;

    /// <summary>
    /// Prepares camera capture; the caller then creates the offer itself, while the callee asks the
    /// caller with call.media_request and waits for an offer.
    /// </summary>
    private async Task StartLocalVideoUpgradeAsync(MediaSessionKey key)
    {
        // Set before preparing, so a failure at any later step releases the camera captured here.
        _releaseLocalVideoOnUpgradeFailure = true;
        SetState(_state with
        {
            LocalVideoDesired = true,
            VideoUpgradeState = VideoUpgradeState.Preparing,
            ErrorText = null
        });
        try
        {
            await _media.PrepareVideoUpgradeAsync(key, captureLocal: true, CancellationToken.None);
        }
        catch (Exception error)
        {
            CrashLog.Write(error, $"webrtc-video-upgrade-prepare:{key.CallId}");
            await FailVideoUpgradeAsync(key, null);
            return;
        }

        // If the call ended, restarted or the user turned video off during preparation, the
        // upgrade is dropped without marking it failed.
        if (_mediaKey != key || _state.Phase != CallPhase.Active || !_state.LocalVideoDesired)
        {
            return;
        }

        if (_state.Role == CallRole.Caller)
        {
            await StartCallerVideoNegotiationAsync(key, captureLocal: true);
            return;
        }

        // A role other than caller or callee fails the upgrade.
        if (_state.Role != CallRole.Callee)
        {
            await FailVideoUpgradeAsync(key, null);
            return;
        }

        // The request id lets the caller drop repeats of the same request.
        var requestId = Guid.NewGuid().ToString().ToLowerInvariant();
        _pendingUpgradeRequestId = requestId;
        SetState(_state with { VideoUpgradeState = VideoUpgradeState.WaitingOffer });
        if (!await SendSignalAsync(new CallSignal(
                "call.media_request",
                key.CallId,
                VideoEnabled: true,
                RequestId: requestId)))
        {
            await FailVideoUpgradeAsync(key, null);
            return;
        }

        // The timeout starts only after the request was sent; if no offer arrives in time, the
        // upgrade fails.
        StartVideoUpgradeTimeout(key);
    }

    private async Task HandleVideoUpgradeRequestAsync(CallEvent callEvent)
    {
        // Only the caller of an Active audio call with upgrade support, no video yet, no
        // negotiation running and a request id not seen before acts on a request.
        if (!Current(callEvent.CallId) ||
            callEvent.VideoEnabled != true ||
            string.IsNullOrWhiteSpace(callEvent.RequestId) ||
            _mediaKey is not { } key ||
            _state.Phase != CallPhase.Active ||
            _state.Role != CallRole.Caller ||
            _state.MediaType != CallMediaType.Audio ||
            !_state.VideoUpgradeAvailable ||
            _state.VideoNegotiated ||
            _activeNegotiationId is not null ||
            !RememberUpgradeId(_handledUpgradeRequestIds, callEvent.RequestId))
        {
            return;
        }

        SetState(_state with { RemoteVideoDesired = true });
        // The caller answers the request by creating an offer, capturing its own camera only if it
        // already wants local video.
        await StartCallerVideoNegotiationAsync(key, _state.LocalVideoDesired);
    }

    private async Task StartCallerVideoNegotiationAsync(MediaSessionKey key, bool captureLocal)
    {
        // Only the caller starts a negotiation, and only one at a time.
        if (_mediaKey != key || _state.Role != CallRole.Caller || _activeNegotiationId is not null)
        {
            return;
        }

        // The new id ties the offer, the answer and the controller's completion or failure event
        // to this negotiation.
        var negotiationId = Guid.NewGuid().ToString().ToLowerInvariant();
        _activeNegotiationId = negotiationId;
        _pendingUpgradeRequestId = null;
        // The camera is released on failure only if this negotiation captured it.
        _releaseLocalVideoOnUpgradeFailure = captureLocal;
        SetState(_state with
        {
            VideoUpgradeState = VideoUpgradeState.Negotiating,
            RemoteVideoDesired = true,
            ErrorText = null
        });
        // The timer starts before the offer is created, so a controller call that never returns
        // also times out.
        StartVideoUpgradeTimeout(key);
        try
        {
            await _media.CreateVideoUpgradeOfferAsync(key, negotiationId, captureLocal, CancellationToken.None);
        }
        catch (Exception error)
        {
            CrashLog.Write(error, $"webrtc-video-upgrade-offer:{key.CallId}");
            await FailVideoUpgradeAsync(key, negotiationId);
        }
    }

    private async Task HandleVideoUpgradeOfferAsync(CallEvent callEvent)
    {
        // The callee accepts an upgrade offer only for an Active audio call with upgrade support
        // and no video yet; a different negotiation in progress or an offer id seen before makes
        // it return.
        if (callEvent.NegotiationId is not { } negotiationId ||
            callEvent.Sdp is null ||
            _mediaKey is not { } key ||
            _state.Phase != CallPhase.Active ||
            _state.Role != CallRole.Callee ||
            _state.MediaType != CallMediaType.Audio ||
            !_state.VideoUpgradeAvailable ||
            _state.VideoNegotiated ||
            (_activeNegotiationId is not null && _activeNegotiationId != negotiationId) ||
            !RememberUpgradeId(_handledUpgradeOfferIds, negotiationId))
        {
            return;
        }

        _activeNegotiationId = negotiationId;
        _pendingUpgradeRequestId = null;
        // On failure the callee drops its camera only if it wanted local video when the offer
        // came.
        _releaseLocalVideoOnUpgradeFailure = _state.LocalVideoDesired;
        SetState(_state with
        {
            VideoUpgradeState = VideoUpgradeState.Negotiating,
            RemoteVideoDesired = true,
            ErrorText = null
        });
        StartVideoUpgradeTimeout(key);
        try
        {
            // The controller creates the answer, which comes back as a LocalDescription event with
            // this negotiation id and is sent as call.answer.
            await _media.SetVideoUpgradeOfferAsync(
                key,
                callEvent.Sdp,
                negotiationId,
                _state.LocalVideoDesired,
                CancellationToken.None);
        }
        catch (Exception error)
        {
            CrashLog.Write(error, $"webrtc-video-upgrade-answer-create:{key.CallId}");
            await FailVideoUpgradeAsync(key, negotiationId);
        }
    }

    private async Task HandleVideoUpgradeAnswerAsync(CallEvent callEvent)
    {
        // An answer is applied only while the caller is Negotiating and only for the current
        // negotiation id, once per id.
        if (callEvent.NegotiationId is not { } negotiationId ||
            callEvent.Sdp is null ||
            _mediaKey is not { } key ||
            _state.Phase != CallPhase.Active ||
            _state.Role != CallRole.Caller ||
            _state.VideoUpgradeState != VideoUpgradeState.Negotiating ||
            _activeNegotiationId != negotiationId ||
            !RememberUpgradeId(_handledUpgradeAnswerIds, negotiationId))
        {
            return;
        }

        try
        {
            await _media.SetVideoUpgradeAnswerAsync(key, callEvent.Sdp, negotiationId, CancellationToken.None);
        }
        catch (Exception error)
        {
            CrashLog.Write(error, $"webrtc-video-upgrade-answer-apply:{key.CallId}");
            await FailVideoUpgradeAsync(key, negotiationId);
        }
    }

    private async Task CompleteVideoUpgradeAsync(MediaSessionKey key, string negotiationId)
    {
        // Completion for a stale key or another negotiation is ignored.
        if (_mediaKey != key || _activeNegotiationId != negotiationId)
        {
            return;
        }

        // Clears the timer and the upgrade bookkeeping, so a later timeout cannot fail an upgrade
        // that already succeeded.
        CancelAndDispose(ref _videoUpgradeTimeoutCts);
        _activeNegotiationId = null;
        _pendingUpgradeRequestId = null;
        _releaseLocalVideoOnUpgradeFailure = false;
        SetState(_state with
        {
            VideoNegotiated = true,
            VideoUpgradeState = VideoUpgradeState.Active,
            RemoteVideoDesired = true,
            RemoteVideoAvailable = _state.RemoteVideoSource is not null,
            ErrorText = null
        });
        // Setting the last sent value to the opposite of the current one forces one media_state:
        // local video available gives last false, so true is sent.
        _lastSignaledVideoState = !_state.LocalVideoAvailable;
        await SendVideoStateIfChangedAsync(key.CallId, _state.LocalVideoAvailable);
    }

    private async Task FailVideoUpgradeAsync(MediaSessionKey key, string? negotiationId)
    {
        // A null negotiation id means the upgrade failed before any negotiation existed (preparing
        // or waiting for an offer), so only the key is checked.
        if (_mediaKey != key ||
            (negotiationId is not null && _activeNegotiationId != negotiationId))
        {
            return;
        }

        // Read before the flag is reset below.
        var releaseLocalVideo = _releaseLocalVideoOnUpgradeFailure;
        CancelAndDispose(ref _videoUpgradeTimeoutCts);
        _activeNegotiationId = null;
        _pendingUpgradeRequestId = null;
        _releaseLocalVideoOnUpgradeFailure = false;
        // Remote video is cleared fully; local video only if it was captured for this upgrade. The
        // Failed state lets CanStartVideoUpgrade allow a retry.
        SetState(_state with
        {
            VideoUpgradeState = VideoUpgradeState.Failed,
            LocalVideoDesired = releaseLocalVideo ? false : _state.LocalVideoDesired,
            LocalVideoAvailable = releaseLocalVideo ? false : _state.LocalVideoAvailable,
            LocalVideoSource = releaseLocalVideo ? null : _state.LocalVideoSource,
            RemoteVideoDesired = false,
            RemoteVideoAvailable = false,
            RemoteVideoSource = null
        });
        try
        {
            // Rollback errors are only logged; the state is already Failed.
            await _media.RollbackVideoUpgradeAsync(key, releaseLocalVideo);
        }
        catch (Exception error)
        {
            CrashLog.Write(error, $"webrtc-video-upgrade-rollback:{key.CallId}");
        }
    }

    private void StartVideoUpgradeTimeout(MediaSessionKey key)
    {
        // One upgrade timer at a time; starting again restarts the clock.
        CancelAndDispose(ref _videoUpgradeTimeoutCts);
        var cts = new CancellationTokenSource();
        _videoUpgradeTimeoutCts = cts;
        _ = RunTimer(async () =>
        {
            try
            {
                await Task.Delay(_videoUpgradeTimeout, cts.Token);
                // Passes the current negotiation id, which is null while a callee waits for an
                // offer, so FailVideoUpgradeAsync accepts it either way.
                if (_mediaKey == key && !_state.VideoNegotiated)
                {
                    await FailVideoUpgradeAsync(key, _activeNegotiationId);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    /// <summary>
    /// Returns false for an id already seen. When the set would exceed 64, it is emptied and keeps
    /// only the newest id, so memory stays bounded and older ids become new again.
    /// </summary>
    private static bool RememberUpgradeId(HashSet<string> values, string value)
    {
        if (!values.Add(value))
        {
            return false;
        }

        if (values.Count > 64)
        {
            values.Clear();
            values.Add(value);
        }
        return true;
    }

    /// <summary>
    /// Applies the offer, then the answer, then the candidates, since a candidate needs a remote
    /// description to be set first.
    /// </summary>
    private async Task FlushPendingMediaAsync(MediaSessionKey key)
    {
        try
        {
            if (_pendingOffer is { } offer)
            {
                // Each pending value is cleared before the await, so it is never applied twice.
                _pendingOffer = null;
                await _media.SetRemoteOfferAsync(key, offer, CancellationToken.None);
            }

            if (_pendingAnswer is { } answer)
            {
                _pendingAnswer = null;
                await _media.SetRemoteAnswerAsync(key, answer, CancellationToken.None);
            }

            // The list is copied and cleared first; candidates arriving during the flush see
            // _mediaReady true and go straight to the controller.
            var candidates = _pendingCandidates.ToArray();
            _pendingCandidates.Clear();
            foreach (var candidate in candidates)
            {
                await _media.AddIceCandidateAsync(
                    key,
                    candidate.Candidate,
                    candidate.SdpMid,
                    candidate.SdpMLineIndex,
                    CancellationToken.None);
            }
        }
        catch
        {
            // Any failure while applying queued items fails the whole call.
            await SendSignalAsync(new CallSignal("call.failed", key.CallId, Code: "webrtc_failed"));
            FinishFailed("Ошибка WebRTC-соединения");
        }
    }

    private async Task ApplyOrQueueOfferAsync(string sdp)
    {
        // Without a ready session the offer is kept for FlushPendingMediaAsync, replacing any
        // earlier queued offer.
        if (_mediaKey is not { } key || !_mediaReady)
        {
            _pendingOffer = sdp;
            return;
        }

        try
        {
            await _media.SetRemoteOfferAsync(key, sdp, CancellationToken.None);
        }
        catch
        {
            await SendSignalAsync(new CallSignal("call.failed", key.CallId, Code: "webrtc_failed"));
            FinishFailed("Ошибка WebRTC-соединения");
        }
    }

    private async Task ApplyOrQueueAnswerAsync(string sdp)
    {
        // Same queuing rule as offers, for the remote answer.
        if (_mediaKey is not { } key || !_mediaReady)
        {
            _pendingAnswer = sdp;
            return;
        }

        try
        {
            await _media.SetRemoteAnswerAsync(key, sdp, CancellationToken.None);
        }
        catch
        {
            await SendSignalAsync(new CallSignal("call.failed", key.CallId, Code: "webrtc_failed"));
            FinishFailed("Ошибка WebRTC-соединения");
        }
    }

    private async Task ApplyOrQueueCandidateAsync(
        string candidate,
        string? sdpMid,
        int? sdpMLineIndex)
    {
        // Candidates are appended rather than replaced, so none are lost before Ready.
        if (_mediaKey is not { } key || !_mediaReady)
        {
            _pendingCandidates.Add((candidate, sdpMid, sdpMLineIndex));
            return;
        }

        try
        {
            await _media.AddIceCandidateAsync(key, candidate, sdpMid, sdpMLineIndex, CancellationToken.None);
        }
        catch
        {
            await SendSignalAsync(new CallSignal("call.failed", key.CallId, Code: "webrtc_failed"));
            FinishFailed("Ошибка WebRTC-соединения");
        }
    }

    private void BecomeActive(MediaSessionKey key)
    {
        // Only Connecting or Active calls of the current session react.
        if (_mediaKey != key || _state.Phase is not (CallPhase.Connecting or CallPhase.Active))
        {
            return;
        }

        // Being connected settles both the connect timeout and any disconnect grace.
        CancelAndDispose(ref _connectTimeoutCts);
        CancelAndDispose(ref _disconnectGraceCts);

        // A reconnect during an Active call only restores the status; the duration keeps counting.
        if (_state.Phase == CallPhase.Active)
        {
            SetState(_state with { StatusText = "Соединение установлено" });
            return;
        }

        // The first connection sets the duration to zero and starts the ticker.
        SetState(_state with
        {
            Phase = CallPhase.Active,
            StatusText = "Соединение установлено",
            DurationSeconds = 0
        });
        StartDurationTicker(key);
    }

    private void BeginDisconnectGrace(MediaSessionKey key)
    {
        // The grace applies only to Active calls and starts once; a disconnect while Connecting is
        // left to the connect timeout.
        if (_mediaKey != key || _state.Phase != CallPhase.Active || _disconnectGraceCts is not null)
        {
            return;
        }

        SetState(_state with { StatusText = "Восстановление соединения..." });
        var cts = new CancellationTokenSource();
        _disconnectGraceCts = cts;
        _ = RunTimer(async () =>
        {
            try
            {
                await Task.Delay(_disconnectGrace, cts.Token);
                // Still Active after the delay means no Connected event cancelled it, so the
                // failure is sent and the call fails.
                if (_mediaKey == key && _state.Phase == CallPhase.Active)
                {
                    // Cleared first for the same reason as in the signaling grace timer.
                    _disconnectGraceCts = null;
                    await SendSignalAsync(new CallSignal("call.failed", key.CallId, Code: "ice_failed"));
                    FinishFailed("Соединение потеряно");
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void StartConnectTimeout(MediaSessionKey key)
    {
        CancelAndDispose(ref _connectTimeoutCts);
        var cts = new CancellationTokenSource();
        _connectTimeoutCts = cts;
        _ = RunTimer(async () =>
        {
            try
            {
                await Task.Delay(_connectTimeout, cts.Token);
                // Fires only if the call is still Connecting for this session; BecomeActive or
                // DetachMedia cancel it earlier.
                if (_mediaKey == key && _state.Phase == CallPhase.Connecting)
                {
                    _connectTimeoutCts = null;
                    await SendSignalAsync(new CallSignal("call.failed", key.CallId, Code: "ice_timeout"));
                    FinishFailed("Не удалось установить соединение");
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void StartDurationTicker(MediaSessionKey key)
    {
        CancelAndDispose(ref _durationTickerCts);
        var cts = new CancellationTokenSource();
        _durationTickerCts = cts;
        _ = RunTimer(async () =>
        {
            // Adds one second per loop while the call stays Active for this key, stopping on
            // cancellation, a new key or a phase change.
            while (!cts.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                if (_mediaKey != key || _state.Phase != CallPhase.Active)
                {
                    return;
                }
                SetState(_state with { DurationSeconds = _state.DurationSeconds + 1 });
            }
        });
    }

    /// <summary>
    /// Ended carries the message as status and no error; Failed shows a generic status with the
    /// message as error text.
    /// </summary>
    private void FinishEnded(string message) => Finish(CallPhase.Ended, message, null);

    private void FinishFailed(string message) => Finish(CallPhase.Failed, "Ошибка звонка", message);

    private void Finish(CallPhase phase, string status, string? error)
    {
        // The first terminal outcome wins; later endings or failures, such as a hangup event after
        // a local failure, are ignored.
        if (_state.IsTerminal)
        {
            return;
        }

        // Media is detached before the state changes, so events from this session no longer pass
        // the key check.
        DetachMedia();
        SetState(_state with
        {
            Phase = phase,
            StatusText = status,
            ErrorText = error,
            IsMuted = false,
            Accepting = false,
            LocalVideoDesired = false,
            RemoteVideoDesired = false,
            LocalVideoAvailable = false,
            RemoteVideoAvailable = false,
            LocalVideoSource = null,
            RemoteVideoSource = null,
            PeerMediaCapabilities = null,
            VideoUpgradeAvailable = false,
            VideoNegotiated = false,
            VideoUpgradeState = VideoUpgradeState.Unavailable
        });
        // Started without awaiting.
        _refreshHistory();
    }

    private void DetachMedia()
    {
        // The key is nulled first, so events from the released session fail the key check from now
        // on.
        var key = _mediaKey;
        _mediaKey = null;
        _mediaReady = false;
        CancelAndDispose(ref _mediaStartCts);
        CancelAndDispose(ref _connectTimeoutCts);
        CancelAndDispose(ref _disconnectGraceCts);
        CancelAndDispose(ref _signalingGraceCts);
        CancelAndDispose(ref _durationTickerCts);
        CancelAndDispose(ref _videoUpgradeTimeoutCts);
        _pendingOffer = null;
        _pendingAnswer = null;
        _pendingCandidates.Clear();
        _lastSignaledVideoState = false;
        _activeNegotiationId = null;
        _pendingUpgradeRequestId = null;
        _releaseLocalVideoOnUpgradeFailure = false;
        // Handled upgrade ids belong to one call and are emptied here.
        _handledUpgradeRequestIds.Clear();
        _handledUpgradeOfferIds.Clear();
        _handledUpgradeAnswerIds.Clear();
        if (key is { } value)
        {
            // Release is started but not awaited.
            _ = _media.ReleaseAsync(value);
        }
    }

    private async Task SendVideoStateIfChangedAsync(string callId, bool enabled)
    {
        // Skipped when the peer was already told this value.
        if (_lastSignaledVideoState == enabled)
        {
            return;
        }

        // Stored before sending, so the same value is not sent twice even if this send fails.
        _lastSignaledVideoState = enabled;
        if (!await SendSignalAsync(new CallSignal("call.media_state", callId, VideoEnabled: enabled)))
        {
            FinishFailed("Нет соединения с сервером");
        }
    }

    private async Task<bool> SendSignalAsync(CallSignal signal)
    {
        try
        {
            // Any exception from the sender counts as a failed send.
            return await _sendSignal(signal, CancellationToken.None);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A blank id never matches, even while no call exists and CallId is null.
    /// </summary>
    private bool Current(string? callId) => !string.IsNullOrWhiteSpace(callId) && _state.CallId == callId;

    /// <summary>
    /// Starts the async timer body on _timerScheduler; Unwrap yields a task for the whole body,
    /// which callers discard.
    /// </summary>
    private Task RunTimer(Func<Task> timer) =>
        Task.Factory.StartNew(timer, CancellationToken.None, TaskCreationOptions.DenyChildAttach, _timerScheduler).Unwrap();

    private void SetState(CallStateSnapshot state)
    {
        _state = state;
        // Handlers run synchronously and see _state already updated.
        StateChanged?.Invoke(state);
    }

    private static bool CanStartPhase(CallPhase phase) => phase is CallPhase.Idle or CallPhase.Ended or CallPhase.Failed;

    /// <summary>
    /// The field is cleared before cancelling, so calling this twice finds null the second time;
    /// exceptions from Cancel are swallowed and the source is always disposed.
    /// </summary>
    private static void CancelAndDispose(ref CancellationTokenSource? cts)
    {
        var value = cts;
        cts = null;
        if (value is null)
        {
            return;
        }

        try
        {
            value.Cancel();
        }
        catch
        {
        }
        value.Dispose();
    }

    /// <summary>
    /// Maps failure codes from the peer or server to shown text; unknown and null codes get the
    /// generic message.
    /// </summary>
    private static string FailureMessage(string? code) => code switch
    {
        "no_answer" => "Нет ответа",
        "microphone_denied" => "Собеседник не разрешил доступ к микрофону",
        "signaling_lost" => "Соединение с сервером потеряно",
        "ice_timeout" => "Истекло время установки соединения",
        "ice_failed" => "Не удалось установить соединение",
        "connection_failed" => "Не удалось установить соединение",
        _ => "Не удалось продолжить звонок"
    };
}
