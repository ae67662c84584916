// Stand-in for the Microsoft.MixedReality.WebRTC package: capture sources that open no device (a
// camera delivers a blank frame a few times a second instead), and the local tracks made from them.
using System.Runtime.InteropServices;

namespace Microsoft.MixedReality.WebRTC;

public class AudioTrackSource : IDisposable
{
    public void Dispose()
    {
    }
}

public sealed class DeviceAudioTrackSource : AudioTrackSource
{
    public static Task<DeviceAudioTrackSource> CreateAsync() => Task.FromResult(new DeviceAudioTrackSource());
}

public class VideoTrackSource : IDisposable
{
    public event Argb32VideoFrameDelegate? Argb32VideoFrameReady;

    private protected void RaiseFrame(Argb32VideoFrame frame) => Argb32VideoFrameReady?.Invoke(frame);

    public virtual void Dispose()
    {
    }
}

public sealed class DeviceVideoTrackSource : VideoTrackSource
{
    private readonly BlankVideoFeed _feed;

    private DeviceVideoTrackSource() => _feed = new BlankVideoFeed(RaiseFrame);

    public static Task<DeviceVideoTrackSource> CreateAsync() => Task.FromResult(new DeviceVideoTrackSource());

    public override void Dispose() => _feed.Dispose();
}

/// <summary>
/// The placeholder for a camera or a remote peer's video: one flat 320x240 ARGB32 frame, raised five
/// times a second until disposed. No frame is raised once Dispose has returned.
/// </summary>
internal sealed class BlankVideoFeed : IDisposable
{
    private const int Width = 320;
    private const int Height = 240;
    private static readonly IntPtr Pixels = CreatePixels();
    private readonly object _gate = new();
    private readonly Timer _timer;
    private bool _stopped;

    public BlankVideoFeed(Argb32VideoFrameDelegate raise) => _timer = new Timer(_ =>
    {
        lock (_gate)
        {
            if (!_stopped) raise(new Argb32VideoFrame { width = Width, height = Height, data = Pixels, stride = Width * 4 });
        }
    }, null, 0, 200);

    public void Dispose()
    {
        lock (_gate)
        {
            _stopped = true;
        }
        _timer.Dispose();
    }

    private static IntPtr CreatePixels()
    {
        var pixels = new int[Width * Height];
        Array.Fill(pixels, unchecked((int)0xFF303030));
        var buffer = Marshal.AllocHGlobal(pixels.Length * sizeof(int));
        Marshal.Copy(pixels, 0, buffer, pixels.Length);
        return buffer;
    }
}

public sealed class LocalAudioTrackInitConfig
{
    public string trackName = "";
}

public sealed class LocalVideoTrackInitConfig
{
    public string trackName = "";
}

public abstract class LocalMediaTrack : IDisposable
{
    public string Name { get; protected init; } = "";
    public bool Enabled { get; set; } = true;

    public void Dispose() => Enabled = false;
}

public sealed class LocalAudioTrack : LocalMediaTrack
{
    public static LocalAudioTrack CreateFromSource(AudioTrackSource source, LocalAudioTrackInitConfig initConfig) =>
        new() { Name = initConfig.trackName };
}

public sealed class LocalVideoTrack : LocalMediaTrack
{
    public static LocalVideoTrack CreateFromSource(VideoTrackSource source, LocalVideoTrackInitConfig initConfig) =>
        new() { Name = initConfig.trackName };
}
