/*
 * Declares the values passed to and from a call media session. A key names one session by call id
 * and generation, and the start record carries the ICE servers, the media type, the caller flag
 * and an async event callback. Each event type fills its own optional fields through a factory
 * method and leaves the rest at their defaults.
 */
#nullable disable
#pragma warning disable CS8618

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Media;

namespace Obtetix.Windows;

/// <summary>
/// Record-struct equality compares both CallId and Generation, so a key from another generation of
/// the same call is not equal to the current one.
/// </summary>
public readonly record struct MediaSessionKey(string CallId, int Generation);

/// <summary>
/// OnEvent receives CallMediaEvent values and returns a Task that can be awaited.
/// </summary>
public sealed record CallMediaStart(
    MediaSessionKey Key,
    IReadOnlyList<IceServerConfig> IceServers,
    CallMediaType MediaType,
    bool Caller,
    Func<CallMediaEvent, Task> OnEvent);

/// <summary>
/// Fields that do not belong to Type keep their null or false defaults, so check Type before
/// reading Sdp, Candidate or the video fields.
/// </summary>
public sealed record CallMediaEvent(
    MediaSessionKey Key,
    CallMediaEventType Type,
    string Sdp = null,
    bool IsOffer = false,
    string Candidate = null,
    string SdpMid = null,
    int? SdpMLineIndex = null,
    WebRtcConnectionState? ConnectionState = null,
    CallVideoTrackRole? VideoRole = null,
    ImageSource VideoSource = null,
    bool VideoAvailable = false,
    string DiagnosticCode = null,
    string NegotiationId = null)
{
    public static CallMediaEvent Ready(MediaSessionKey key) =>
        new(key, CallMediaEventType.Ready);

    public static CallMediaEvent LocalDescription(MediaSessionKey key, string sdp, bool isOffer, string negotiationId = null) =>
        new(key, CallMediaEventType.LocalDescription, Sdp: sdp, IsOffer: isOffer, NegotiationId: negotiationId);

    public static CallMediaEvent VideoUpgradeCompleted(MediaSessionKey key, string negotiationId) =>
        new(key, CallMediaEventType.VideoUpgradeCompleted, NegotiationId: negotiationId);

    public static CallMediaEvent VideoUpgradeFailed(MediaSessionKey key, string negotiationId) =>
        new(key, CallMediaEventType.VideoUpgradeFailed, NegotiationId: negotiationId);

    public static CallMediaEvent IceCandidate(MediaSessionKey key, string candidate, string sdpMid, int? sdpMLineIndex) =>
        new(key, CallMediaEventType.IceCandidate, Candidate: candidate, SdpMid: sdpMid, SdpMLineIndex: sdpMLineIndex);

    public static CallMediaEvent Connection(MediaSessionKey key, WebRtcConnectionState state) =>
        new(key, CallMediaEventType.ConnectionState, ConnectionState: state);

    public static CallMediaEvent Diagnostic(MediaSessionKey key, string code) =>
        new(key, CallMediaEventType.Diagnostic, DiagnosticCode: code);

    /// <summary>
    /// Availability is stored apart from the image source, so a role can report no video while the
    /// event still names a source.
    /// </summary>
    public static CallMediaEvent VideoSourceChanged(
        MediaSessionKey key,
        CallVideoTrackRole role,
        ImageSource source,
        bool available) =>
        new(key, CallMediaEventType.VideoSource, VideoRole: role, VideoSource: source, VideoAvailable: available);

    public static CallMediaEvent Failure(MediaSessionKey key) =>
        new(key, CallMediaEventType.Failure);

    public static CallMediaEvent Released(MediaSessionKey key) =>
        new(key, CallMediaEventType.Released);
}
