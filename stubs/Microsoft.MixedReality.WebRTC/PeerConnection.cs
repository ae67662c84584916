// Stand-in for the Microsoft.MixedReality.WebRTC package: a plain media engine with no capture devices.
namespace Microsoft.MixedReality.WebRTC;

public class PeerConnection
{
}
