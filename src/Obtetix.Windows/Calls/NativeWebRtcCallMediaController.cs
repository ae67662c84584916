/*
 * Runs call media on a WebRTC peer connection, with one Session per MediaSessionKey kept from
 * StartAsync until ReleaseAsync. StartAsync wires the connection's events, opens the microphone
 * and, for video, the camera; the caller then requests an offer, while the callee answers in
 * SetRemoteOfferAsync. The other methods find the session by key and do nothing for an unknown
 * one, and failures in guarded steps become Failure or VideoUpgradeFailed events instead of
 * exceptions. Adding video mid-call is tracked by a negotiation id on the session, which is
 * cleared when the upgrade completes.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.MixedReality.WebRTC;

namespace Obtetix.Windows;

/// <summary>
/// Call media on Microsoft.MixedReality.WebRTC: one PeerConnection per MediaSessionKey, with a
/// microphone track and, for video, a camera track; everything it sees is reported through the
/// request's OnEvent.
/// </summary>
public sealed class NativeWebRtcCallMediaController : ICallMediaController
{
    private readonly ConcurrentDictionary<MediaSessionKey, Session> _sessions = new();

    public async Task StartAsync(CallMediaStart request, CancellationToken cancellationToken)
    {
        // Stored before setup so that, if a later step fails, ReleaseAsync can still find the
        // session and dispose its connection.
        var session = new Session(request);
        _sessions[request.Key] = session;
        await GuardAsync(session, async () =>
        {
            var connection = session.Connection;
            // Handlers go on before initialization and before any offer is requested, so no local
            // description or candidate is raised unheard.
            connection.LocalSdpReadytoSend += message => OnLocalDescription(session, message);
            connection.IceCandidateReadytoSend += candidate => Raise(session,
                CallMediaEvent.IceCandidate(request.Key, candidate.Content, candidate.SdpMid, candidate.SdpMlineIndex));
            connection.IceStateChanged += state =>
            {
                // Connected and Completed both count as connected; any other state, such as
                // checking, raises nothing.
                WebRtcConnectionState? mapped = state switch
                {
                    IceConnectionState.Connected or IceConnectionState.Completed => WebRtcConnectionState.Connected,
                    IceConnectionState.Disconnected => WebRtcConnectionState.Disconnected,
                    IceConnectionState.Failed => WebRtcConnectionState.Failed,
                    _ => null
                };
                if (mapped is { } value) Raise(session, CallMediaEvent.Connection(request.Key, value));
            };
            connection.VideoTrackAdded += track =>
                track.Argb32VideoFrameReady += frame => ShowFrame(session, CallVideoTrackRole.Remote, frame);

            await connection.InitializeAsync(new PeerConnectionConfiguration
            {
                IceServers = request.IceServers.Select(server => new IceServer
                {
                    Urls = server.Urls.ToList(),
                    TurnUserName = server.Username ?? "",
                    TurnPassword = server.Credential ?? ""
                }).ToList()
            }, cancellationToken);
            // Made for every call, audio or video; this is the track SetMuted toggles.
            session.AudioSource = await DeviceAudioTrackSource.CreateAsync();
            session.AudioTrack = LocalAudioTrack.CreateFromSource(
                session.AudioSource, new LocalAudioTrackInitConfig { trackName = "microphone" });
            if (request.MediaType == CallMediaType.Video)
            {
                await OpenCameraAsync(session);
            }
            // Only the caller adds transceivers and attaches tracks here; the callee gets its
            // transceivers from the remote offer and attaches in SetRemoteOfferAsync.
            if (request.Caller)
            {
                connection.AddTransceiver(MediaKind.Audio);
                if (request.MediaType == CallMediaType.Video) connection.AddTransceiver(MediaKind.Video);
                AttachTracks(session);
            }

            // Raised before the offer is requested, so Ready comes ahead of the caller's offer.
            Raise(session, CallMediaEvent.Ready(request.Key));
            if (request.Caller) connection.CreateOffer();
        });
    }

    public Task SetRemoteOfferAsync(MediaSessionKey key, string sdp, CancellationToken cancellationToken) =>
        WithSessionAsync(key, async session =>
        {
            // The offer's media lines give the transceivers that AttachTracks fills before the
            // answer is made; the answer leaves through OnLocalDescription.
            await session.Connection.SetRemoteDescriptionAsync(new SdpMessage { Type = SdpMessageType.Offer, Content = sdp });
            AttachTracks(session);
            session.Connection.CreateAnswer();
        });

    public Task SetRemoteAnswerAsync(MediaSessionKey key, string sdp, CancellationToken cancellationToken) =>
        WithSessionAsync(key, session =>
            session.Connection.SetRemoteDescriptionAsync(new SdpMessage { Type = SdpMessageType.Answer, Content = sdp }));

    public Task AddIceCandidateAsync(
        MediaSessionKey key,
        string candidate,
        string? sdpMid,
        int? sdpMLineIndex,
        CancellationToken cancellationToken) =>
        WithSessionAsync(key, session =>
        {
            session.Connection.AddIceCandidate(new IceCandidate
            {
                Content = candidate,
                SdpMid = sdpMid ?? "",
                SdpMlineIndex = sdpMLineIndex ?? 0
            });
            return Task.CompletedTask;
        });

    /// <summary>
    /// Only opens the camera; its track reaches a transceiver when AttachTracks next runs.
    /// </summary>
    public Task PrepareVideoUpgradeAsync(MediaSessionKey key, bool captureLocal, CancellationToken cancellationToken) =>
        WithSessionAsync(key, session => captureLocal ? OpenCameraAsync(session) : Task.CompletedTask);

    /// <summary>
    /// Offering side: a new video transceiver carries the camera, the offer goes out tagged with
    /// negotiationId, and completion waits for SetVideoUpgradeAnswerAsync.
    /// </summary>
    public Task CreateVideoUpgradeOfferAsync(
        MediaSessionKey key,
        string negotiationId,
        bool captureLocal,
        CancellationToken cancellationToken) =>
        UpgradeAsync(key, negotiationId, async session =>
        {
            if (captureLocal) await OpenCameraAsync(session);
            session.Connection.AddTransceiver(MediaKind.Video);
            AttachTracks(session);
            session.Connection.CreateOffer();
        });

    public Task SetVideoUpgradeOfferAsync(
        MediaSessionKey key,
        string sdp,
        string negotiationId,
        bool captureLocal,
        CancellationToken cancellationToken) =>
        UpgradeAsync(key, negotiationId, async session =>
        {
            if (captureLocal) await OpenCameraAsync(session);
            await session.Connection.SetRemoteDescriptionAsync(new SdpMessage { Type = SdpMessageType.Offer, Content = sdp });
            AttachTracks(session);
            // The answer's LocalSdpReadytoSend completes the upgrade (OnLocalDescription).
            session.Connection.CreateAnswer();
        });

    /// <summary>
    /// Offering side's last step: the id is cleared and completion is reported.
    /// </summary>
    public Task SetVideoUpgradeAnswerAsync(
        MediaSessionKey key,
        string sdp,
        string negotiationId,
        CancellationToken cancellationToken) =>
        UpgradeAsync(key, negotiationId, async session =>
        {
            await session.Connection.SetRemoteDescriptionAsync(new SdpMessage { Type = SdpMessageType.Answer, Content = sdp });
            session.NegotiationId = null;
            Raise(session, CallMediaEvent.VideoUpgradeCompleted(key, negotiationId));
        });

    /// <summary>
    /// Once the id is cleared, a later answer no longer reports completion. Transceivers already
    /// added stay, and the camera closes only when releaseLocal is set.
    /// </summary>
    public Task RollbackVideoUpgradeAsync(MediaSessionKey key, bool releaseLocal) =>
        WithSessionAsync(key, session =>
        {
            session.NegotiationId = null;
            if (releaseLocal) CloseCamera(session);
            return Task.CompletedTask;
        });

    public void SetMuted(MediaSessionKey key, bool muted)
    {
        if (_sessions.TryGetValue(key, out var session) && session.AudioTrack is { } track)
        {
            track.Enabled = !muted;
        }
    }

    /// <summary>
    /// Disabling keeps the camera open and only disables its track. The event's LocalBitmap is
    /// still null until the camera's first frame has been shown.
    /// </summary>
    public Task SetVideoEnabledAsync(MediaSessionKey key, bool enabled, CancellationToken cancellationToken) =>
        WithSessionAsync(key, async session =>
        {
            if (enabled && session.VideoTrack is null)
            {
                await OpenCameraAsync(session);
                AttachTracks(session);
            }
            if (session.VideoTrack is { } track) track.Enabled = enabled;
            Raise(session, CallMediaEvent.VideoSourceChanged(key, CallVideoTrackRole.Local, session.LocalBitmap, enabled));
        });

    /// <summary>
    /// TryRemove makes a second release a no-op. Nothing here is guarded, and unlike Raise, the
    /// Released event's task is returned so it can be awaited.
    /// </summary>
    public Task ReleaseAsync(MediaSessionKey key)
    {
        if (!_sessions.TryRemove(key, out var session))
        {
            return Task.CompletedTask;
        }

        CloseCamera(session);
        session.AudioTrack?.Dispose();
        session.AudioSource?.Dispose();
        session.Connection.Dispose();
        return session.Request.OnEvent(CallMediaEvent.Released(key));
    }

    /// <summary>
    /// The id is set before the work runs, so OnLocalDescription can tag the local offer or answer.
    /// A failure clears the id and reports VideoUpgradeFailed instead of Failure.
    /// </summary>
    private async Task UpgradeAsync(MediaSessionKey key, string negotiationId, Func<Session, Task> work)
    {
        if (!_sessions.TryGetValue(key, out var session)) return;
        session.NegotiationId = negotiationId;
        try
        {
            await work(session);
        }
        catch (Exception error)
        {
            CrashLog.Write(error, $"webrtc-video-upgrade:{key.CallId}");
            session.NegotiationId = null;
            Raise(session, CallMediaEvent.VideoUpgradeFailed(key, negotiationId));
        }
    }

    private Task WithSessionAsync(MediaSessionKey key, Func<Session, Task> work) =>
        _sessions.TryGetValue(key, out var session) ? GuardAsync(session, () => work(session)) : Task.CompletedTask;

    /// <summary>
    /// Catches every exception, cancellation included, so the returned task always succeeds; errors
    /// surface only as Failure events.
    /// </summary>
    private static async Task GuardAsync(Session session, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception error)
        {
            CrashLog.Write(error, $"webrtc:{session.Request.Key.CallId}");
            Raise(session, CallMediaEvent.Failure(session.Request.Key));
        }
    }

    /// <summary>
    /// Each local offer or answer carries the current negotiation id, which is null outside an
    /// upgrade. An answer made while an id is set is the answering side's last upgrade step, so it
    /// clears the id and reports completion; a call's first answer has no id and reports nothing.
    /// </summary>
    private static void OnLocalDescription(Session session, SdpMessage message)
    {
        var key = session.Request.Key;
        var negotiationId = session.NegotiationId;
        var isOffer = message.Type == SdpMessageType.Offer;
        Raise(session, CallMediaEvent.LocalDescription(key, message.Content, isOffer, negotiationId));
        if (!isOffer && negotiationId is not null)
        {
            session.NegotiationId = null;
            Raise(session, CallMediaEvent.VideoUpgradeCompleted(key, negotiationId));
        }
    }

    /// <summary>
    /// Does nothing when a camera track is already open.
    /// </summary>
    private static async Task OpenCameraAsync(Session session)
    {
        if (session.VideoTrack is not null) return;
        var source = await DeviceVideoTrackSource.CreateAsync();
        source.Argb32VideoFrameReady += frame => ShowFrame(session, CallVideoTrackRole.Local, frame);
        session.VideoSource = source;
        session.VideoTrack = LocalVideoTrack.CreateFromSource(source, new LocalVideoTrackInitConfig { trackName = "camera" });
    }

    private static void CloseCamera(Session session)
    {
        // Tracks leave every transceiver before disposal, so none keeps a disposed one. Clearing
        // LocalBitmap makes the next camera's first frame build a new bitmap and announce it.
        foreach (var transceiver in session.Connection.Transceivers.Where(item => item.LocalVideoTrack is not null))
        {
            transceiver.LocalVideoTrack = null;
        }
        session.VideoTrack?.Dispose();
        session.VideoSource?.Dispose();
        session.VideoTrack = null;
        session.VideoSource = null;
        session.LocalBitmap = null;
    }

    private static void AttachTracks(Session session)
    {
        foreach (var transceiver in session.Connection.Transceivers)
        {
            // ??= keeps a track that is already attached. Every non-audio transceiver gets the
            // camera track, which is null while no camera is open.
            if (transceiver.MediaKind == MediaKind.Audio) transceiver.LocalAudioTrack ??= session.AudioTrack;
            else transceiver.LocalVideoTrack ??= session.VideoTrack;
            transceiver.DesiredDirection = Transceiver.Direction.SendReceive;
        }
    }

    private static void ShowFrame(Session session, CallVideoTrackRole role, Argb32VideoFrame frame)
    {
        var width = (int)frame.width;
        var height = (int)frame.height;
        // Copied before the callback returns, so the dispatcher works on its own array; a 320x240
        // frame with stride 1280 takes 307,200 bytes.
        var pixels = new byte[frame.stride * height];
        Marshal.Copy(frame.data, pixels, 0, pixels.Length);
        // The WriteableBitmap is used only on the UI dispatcher; with no Application, the frame is
        // dropped.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            var bitmap = role == CallVideoTrackRole.Local ? session.LocalBitmap : session.RemoteBitmap;
            // A bitmap is made on the first frame and again whenever the size changes, and only
            // then is VideoSourceChanged raised; later frames of the same size just overwrite its
            // pixels.
            if (bitmap is null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
            {
                bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                if (role == CallVideoTrackRole.Local) session.LocalBitmap = bitmap;
                else session.RemoteBitmap = bitmap;
                Raise(session, CallMediaEvent.VideoSourceChanged(session.Request.Key, role, bitmap, true));
            }
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, frame.stride, 0);
        });
    }

    /// <summary>
    /// The handler's task is discarded, so its failures are not observed here.
    /// </summary>
    private static void Raise(Session session, CallMediaEvent value) => _ = session.Request.OnEvent(value);

    private sealed class Session(CallMediaStart request)
    {
        public CallMediaStart Request { get; } = request;
        public PeerConnection Connection { get; } = new();
        public DeviceAudioTrackSource? AudioSource { get; set; }
        public LocalAudioTrack? AudioTrack { get; set; }
        public DeviceVideoTrackSource? VideoSource { get; set; }
        public LocalVideoTrack? VideoTrack { get; set; }
        public string? NegotiationId { get; set; }
        public WriteableBitmap? LocalBitmap { get; set; }
        public WriteableBitmap? RemoteBitmap { get; set; }
    }
}
