/*
 * Defines the capability strings a call can advertise for media features and lists the ones this
 * side supports. It also tests or filters any incoming list against those strings.
 */
#nullable disable
#pragma warning disable CS8618

using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtetix.Windows;

public static class CallMediaCapability
{
    public const string InitialVideo = "initial_video_v1";
    public const string VideoUpgrade = "video_upgrade_v1";
    public const string RequiresSoftwareVp8 = "requires_software_vp8_v1";

    public static IReadOnlyList<string> Local { get; } =
    [
        InitialVideo,
        VideoUpgrade,
        RequiresSoftwareVp8
    ];

    public static IReadOnlyList<string> ForInitialCall(CallMediaType mediaType) =>
        Local;

    /// <summary>
    /// A null list counts as unsupported, and matching is exact and case-sensitive;
    /// SupportsVideoUpgrade below behaves the same way.
    /// </summary>
    public static bool SupportsInitialVideo(IEnumerable<string> values) =>
        values?.Contains(InitialVideo, StringComparer.Ordinal) == true;

    public static bool SupportsVideoUpgrade(IEnumerable<string> values) =>
        values?.Contains(VideoUpgrade, StringComparer.Ordinal) == true;

    /// <summary>
    /// Unknown strings are dropped, duplicates are removed and the result is sorted by ordinal
    /// order. For example, [video_upgrade_v1, x, initial_video_v1, video_upgrade_v1] becomes
    /// [initial_video_v1, video_upgrade_v1].
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string> values) =>
        values.Where(value => value == InitialVideo || value == VideoUpgrade || value == RequiresSoftwareVp8)
            .Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)
            .ToArray();
}
