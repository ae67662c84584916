// Stand-in for the Microsoft.MixedReality.WebRTC package (not served by NuGet here; its native part is
// Windows-only). A plain media engine with no network or capture devices: offers and answers list the
// transceivers, ICE "connects" over one loopback host candidate once both descriptions are set, and
// cameras and remote video tracks deliver a blank frame a few times a second. Only the members the app
// calls are here.
using System.Text;

namespace Microsoft.MixedReality.WebRTC;

public enum MediaKind { Audio, Video }

public enum SdpMessageType { Offer, Answer }

public enum IceConnectionState { New, Checking, Connected, Completed, Failed, Disconnected, Closed }

public sealed class SdpMessage
{
    public SdpMessageType Type;
    public string Content = "";
}

public sealed class IceCandidate
{
    public string SdpMid = "";
    public int SdpMlineIndex;
    public string Content = "";
}

public sealed class IceServer
{
    public List<string> Urls = [];
    public string TurnUserName = "";
    public string TurnPassword = "";
}

public sealed class PeerConnectionConfiguration
{
    public List<IceServer> IceServers = [];
}

public struct Argb32VideoFrame
{
    public uint width;
    public uint height;
    public IntPtr data;
    public int stride;
}

public delegate void Argb32VideoFrameDelegate(Argb32VideoFrame frame);

public sealed class Transceiver
{
    public enum Direction { SendReceive, SendOnly, ReceiveOnly, Inactive }

    internal Transceiver(MediaKind kind) => MediaKind = kind;

    internal RemoteVideoTrack? RemoteTrack { get; set; }

    public MediaKind MediaKind { get; }
    public Direction DesiredDirection { get; set; } = Direction.SendReceive;
    public LocalAudioTrack? LocalAudioTrack { get; set; }
    public LocalVideoTrack? LocalVideoTrack { get; set; }
}

/// <summary>The peer's video on one transceiver: blank frames from the connection's ICE connect until its Dispose.</summary>
public sealed class RemoteVideoTrack
{
    private BlankVideoFeed? _feed;

    public event Argb32VideoFrameDelegate? Argb32VideoFrameReady;

    internal void Start() => _feed ??= new BlankVideoFeed(frame => Argb32VideoFrameReady?.Invoke(frame));

    internal void Stop() => _feed?.Dispose();
}

public class PeerConnection : IDisposable
{
    public delegate void LocalSdpReadyToSendDelegate(SdpMessage message);
    public delegate void IceCandidateReadytoSendDelegate(IceCandidate candidate);
    public delegate void IceStateChangedDelegate(IceConnectionState newState);

    private readonly List<Transceiver> _transceivers = [];
    private bool _localSet;
    private bool _remoteSet;
    private bool _connected;

    public event LocalSdpReadyToSendDelegate? LocalSdpReadytoSend;
    public event IceCandidateReadytoSendDelegate? IceCandidateReadytoSend;
    public event IceStateChangedDelegate? IceStateChanged;
    public event Action<RemoteVideoTrack>? VideoTrackAdded;

    public bool Initialized { get; private set; }
    public IReadOnlyList<Transceiver> Transceivers => _transceivers;
    public string? RemoteDescription { get; private set; }

    /// <summary>
    /// The configuration is ignored here, so no ICE servers are used; the package builds its native
    /// connection from this configuration.
    /// </summary>
    public Task InitializeAsync(PeerConnectionConfiguration? config = null, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        Initialized = true;
        return Task.CompletedTask;
    }

    public Transceiver AddTransceiver(MediaKind mediaKind)
    {
        RequireInitialized();
        var transceiver = new Transceiver(mediaKind);
        _transceivers.Add(transceiver);
        return transceiver;
    }

    public bool CreateOffer() => CreateDescription(SdpMessageType.Offer);

    public bool CreateAnswer() => RemoteDescription is not null && CreateDescription(SdpMessageType.Answer);

    public Task SetRemoteDescriptionAsync(SdpMessage message)
    {
        RequireInitialized();
        var kinds = message.Content.Split('\n')
            .Where(line => line.StartsWith("m=", StringComparison.Ordinal))
            .Select(line => line.StartsWith("m=video", StringComparison.Ordinal) ? MediaKind.Video : MediaKind.Audio)
            .ToList();
        for (var index = 0; index < kinds.Count; index++)
        {
            if (index == _transceivers.Count)
            {
                _transceivers.Add(new Transceiver(kinds[index]));
            }
            // The peer sends video on every video transceiver that its description lists, an offer's or an answer's.
            var transceiver = _transceivers[index];
            if (kinds[index] == MediaKind.Video && transceiver.RemoteTrack is null)
            {
                transceiver.RemoteTrack = new RemoteVideoTrack();
                VideoTrackAdded?.Invoke(transceiver.RemoteTrack);
                if (_connected)
                {
                    transceiver.RemoteTrack.Start();
                }
            }
        }
        RemoteDescription = message.Content;
        _remoteSet = true;
        ConnectWhenNegotiated();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The candidate is discarded here; the package passes it to the native ICE agent.
    /// </summary>
    public void AddIceCandidate(IceCandidate candidate) => RequireInitialized();

    public void Dispose()
    {
        foreach (var transceiver in _transceivers)
        {
            transceiver.RemoteTrack?.Stop();
        }
        if (Initialized && _connected)
        {
            IceStateChanged?.Invoke(IceConnectionState.Closed);
        }
        Initialized = false;
    }

    private bool CreateDescription(SdpMessageType type)
    {
        RequireInitialized();
        // The SDP lists only one media line per transceiver, with a fixed payload type and no
        // codecs, ICE credentials or fingerprints; the package produces its SDP through the native
        // WebRTC engine.
        var sdp = new StringBuilder("v=0\r\no=- 0 1 IN IP4 127.0.0.1\r\ns=-\r\nt=0 0\r\n");
        for (var index = 0; index < _transceivers.Count; index++)
        {
            var transceiver = _transceivers[index];
            var kind = transceiver.MediaKind == MediaKind.Video ? "video" : "audio";
            var direction = transceiver.DesiredDirection switch
            {
                Transceiver.Direction.SendOnly => "sendonly",
                Transceiver.Direction.ReceiveOnly => "recvonly",
                Transceiver.Direction.Inactive => "inactive",
                _ => "sendrecv"
            };
            sdp.Append($"m={kind} 9 UDP/TLS/RTP/SAVPF 96\r\na=mid:{index}\r\na={direction}\r\n");
        }
        LocalSdpReadytoSend?.Invoke(new SdpMessage { Type = type, Content = sdp.ToString() });
        _localSet = true;
        ConnectWhenNegotiated();
        return true;
    }

    /// <summary>
    /// Connection happens synchronously, once both the local and the remote description are set,
    /// with one fixed loopback candidate and Checking then Connected. The package gathers real
    /// candidates and reports ICE states asynchronously.
    /// </summary>
    private void ConnectWhenNegotiated()
    {
        if (_connected || !_localSet || !_remoteSet)
        {
            return;
        }

        _connected = true;
        IceCandidateReadytoSend?.Invoke(new IceCandidate
        {
            SdpMid = "0",
            SdpMlineIndex = 0,
            Content = "candidate:1 1 udp 2122260223 127.0.0.1 9 typ host"
        });
        IceStateChanged?.Invoke(IceConnectionState.Checking);
        IceStateChanged?.Invoke(IceConnectionState.Connected);
        foreach (var transceiver in _transceivers)
        {
            transceiver.RemoteTrack?.Start();
        }
    }

    private void RequireInitialized()
    {
        if (!Initialized)
        {
            throw new InvalidOperationException("The peer connection is not initialized.");
        }
    }
}
