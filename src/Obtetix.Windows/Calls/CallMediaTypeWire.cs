/*
 * Maps call media types to and from lowercase wire strings. Only "video", in any letter case,
 * reads as Video, and null or any other text reads as Audio.
 */
#nullable disable
#pragma warning disable CS8618

using System;

namespace Obtetix.Windows;

public static class CallMediaTypeWire
{
    public static CallMediaType FromWire(string value) =>
        string.Equals(value, "video", StringComparison.OrdinalIgnoreCase)
            ? CallMediaType.Video
            : CallMediaType.Audio;

    public static string ToWire(CallMediaType value) =>
        value == CallMediaType.Video ? "video" : "audio";
}
