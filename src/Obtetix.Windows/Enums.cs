/*
 * State enums for messages, connections, calls and video upgrades; each first member is the
 * default, so an unset CallPhase is Idle and an unset VideoUpgradeState is Unavailable.
 */
namespace Obtetix.Windows;

public enum MessageStatus { Sending, Sent, Delivered, Received, Failed }
public enum WebRtcConnectionState { Connected, Disconnected, Failed }
public enum ConnectionState { Offline, Connecting, Online, Reconnecting, Revoked }
public enum CallRole
{
    Caller,
    Callee
}

public enum CallPhase
{
    Idle,
    Outgoing,
    Incoming,
    Connecting,
    Active,
    Ended,
    Failed
}

public enum CallVideoTrackRole
{
    Local,
    Remote
}

public enum VideoUpgradeState
{
    Unavailable,
    Idle,
    Preparing,
    WaitingOffer,
    Negotiating,
    Active,
    Failed
}
