/*
 * Declares the contract for driving one call media session per MediaSessionKey. It covers starting
 * the session, exchanging offer and answer SDP and ICE candidates, upgrading to video, muting,
 * toggling video and releasing the session. It also declares the enums naming the media kinds and
 * the kinds of event a session reports.
 */
namespace Obtetix.Windows;

public enum CallMediaType { Audio, Video }
public enum CallMediaEventType
{
    Ready,
    LocalDescription,
    VideoUpgradeCompleted,
    VideoUpgradeFailed,
    IceCandidate,
    ConnectionState,
    Diagnostic,
    VideoSource,
    Failure,
    Released
}

public interface ICallMediaController
{
    Task StartAsync(CallMediaStart request, CancellationToken cancellationToken);
    Task SetRemoteOfferAsync(MediaSessionKey key, string sdp, CancellationToken cancellationToken);
    Task SetRemoteAnswerAsync(MediaSessionKey key, string sdp, CancellationToken cancellationToken);
    /// <summary>
    /// The video upgrade methods pass a negotiationId on both the offering and the answering side,
    /// so each upgrade offer and answer names the negotiation it belongs to.
    /// </summary>
    Task PrepareVideoUpgradeAsync(MediaSessionKey key, bool captureLocal, CancellationToken cancellationToken);
    Task CreateVideoUpgradeOfferAsync(
        MediaSessionKey key,
        string negotiationId,
        bool captureLocal,
        CancellationToken cancellationToken);
    Task SetVideoUpgradeOfferAsync(
        MediaSessionKey key,
        string sdp,
        string negotiationId,
        bool captureLocal,
        CancellationToken cancellationToken);
    Task SetVideoUpgradeAnswerAsync(
        MediaSessionKey key,
        string sdp,
        string negotiationId,
        CancellationToken cancellationToken);
    /// <summary>
    /// Rollback and release take no cancellation token, and SetMuted is synchronous.
    /// </summary>
    Task RollbackVideoUpgradeAsync(MediaSessionKey key, bool releaseLocal);
    Task AddIceCandidateAsync(MediaSessionKey key, string candidate, string? sdpMid, int? sdpMLineIndex, CancellationToken cancellationToken);
    void SetMuted(MediaSessionKey key, bool muted);
    Task SetVideoEnabledAsync(MediaSessionKey key, bool enabled, CancellationToken cancellationToken);
    Task ReleaseAsync(MediaSessionKey key);
}
