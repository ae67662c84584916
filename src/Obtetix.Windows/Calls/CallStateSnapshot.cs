/*
 * Holds every value the call UI reads, as a positional record whose defaults describe no call. The
 * derived properties compute display and button-enable flags on each read from the phase, media
 * type and video-upgrade fields.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace Obtetix.Windows;

/// <summary>
/// Immutable UI-facing snapshot of the call state.
/// </summary>
public sealed record CallStateSnapshot(
    CallPhase Phase = CallPhase.Idle,
    CallRole? Role = null,
    CallMediaType MediaType = CallMediaType.Audio,
    string? CallId = null,
    string? ChatId = null,
    string? PeerId = null,
    string PeerName = "",
    string StatusText = "",
    string? ErrorText = null,
    bool IsMuted = false,
    bool Accepting = false,
    int DurationSeconds = 0,
    bool LocalVideoDesired = false,
    bool RemoteVideoDesired = false,
    bool LocalVideoAvailable = false,
    bool RemoteVideoAvailable = false,
    ImageSource? LocalVideoSource = null,
    ImageSource? RemoteVideoSource = null,
    IReadOnlyList<string>? PeerMediaCapabilities = null,
    bool VideoUpgradeAvailable = false,
    bool VideoNegotiated = false,
    VideoUpgradeState VideoUpgradeState = VideoUpgradeState.Unavailable)
{
    /// <summary>
    /// One shared instance built from all defaults; its Phase is Idle, so IsLive, IsTerminal and
    /// IsVisible are false.
    /// </summary>
    public static CallStateSnapshot Idle { get; } = new();

    public bool IsLive => Phase is CallPhase.Connecting or CallPhase.Outgoing or CallPhase.Incoming or CallPhase.Active;

    public bool IsTerminal => Phase is CallPhase.Ended or CallPhase.Failed;

    /// <summary>
    /// Stays true after Ended or Failed, so a final status can still be shown.
    /// </summary>
    public bool IsVisible => IsLive || IsTerminal;

    public bool IsIncoming => Phase == CallPhase.Incoming;

    public bool IsOutgoing => Phase == CallPhase.Outgoing;

    public bool IsConnectingOrActive => Phase is CallPhase.Connecting or CallPhase.Active;

    /// <summary>
    /// An audio call counts as video once VideoNegotiated is set.
    /// </summary>
    public bool IsVideoCall => MediaType == CallMediaType.Video || VideoNegotiated;

    /// <summary>
    /// For example, an Audio call with VideoUpgradeAvailable true offers a video control before any
    /// negotiation.
    /// </summary>
    public bool HasVideoControl =>
        MediaType == CallMediaType.Video ||
        VideoNegotiated ||
        (MediaType == CallMediaType.Audio && VideoUpgradeAvailable);

    public bool CanControlAudio => Phase is CallPhase.Connecting or CallPhase.Active;

    /// <summary>
    /// Video control needs Active, unlike audio, which also allows Connecting. It is also blocked
    /// while an upgrade is Preparing, WaitingOffer or Negotiating.
    /// </summary>
    public bool CanControlVideo =>
        Phase == CallPhase.Active &&
        HasVideoControl &&
        VideoUpgradeState is not (VideoUpgradeState.Preparing or VideoUpgradeState.WaitingOffer or VideoUpgradeState.Negotiating);

    public bool CanHangup => Phase is CallPhase.Connecting or CallPhase.Active;

    public string Initials => TextHelpers.Initials(PeerName);

    public string DurationLabel => TextHelpers.Duration(DurationSeconds);
}
