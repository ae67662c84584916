// Stand-in for the Microsoft.MixedReality.WebRTC package: capture sources that open no device and
// deliver no frames, and the local tracks made from them.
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
#pragma warning disable CS0067 // no capture device, so no frame is ever raised
    public event Argb32VideoFrameDelegate? Argb32VideoFrameReady;
#pragma warning restore CS0067

    public void Dispose()
    {
    }
}

public sealed class DeviceVideoTrackSource : VideoTrackSource
{
    public static Task<DeviceVideoTrackSource> CreateAsync() => Task.FromResult(new DeviceVideoTrackSource());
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
