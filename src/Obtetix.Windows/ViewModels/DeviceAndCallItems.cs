/*
 * Turns the raw fields of device and call history entries into Russian display text through
 * TextHelpers. DeviceItem and CallItem compute every label from their init-only properties on each
 * read. TextHelpers maps DateTimeOffset.MinValue to an empty string, and ParseDate returns that
 * value for missing or unparsable dates.
 */
using System;

namespace Obtetix.Windows;

public sealed class DeviceItem : ObservableObject
{
    public required string Id { get; init; }
    public required string Platform { get; init; }
    public required string Label { get; init; }
    public required DateTimeOffset LastSeenAt { get; init; }
    public required bool Current { get; init; }

    /// <summary>
    /// CanRevoke is false only for the entry that marks this device.
    /// </summary>
    public bool CanRevoke => !Current;
    public string CurrentLabel => Current ? " (это устройство)" : "";

    public string Summary =>
        $"{PlatformLabel(Platform)} · активность {TextHelpers.ShortDateTime(LastSeenAt)}";

    public string DetailText => Current
        ? "Данное устройство"
        : Summary;

    /// <summary>
    /// Known platform codes get readable names, and any other code is shown unchanged.
    /// </summary>
    private static string PlatformLabel(string platform) => platform switch
    {
        "android" => "Android",
        "web" => "Web",
        "linux-rosalinux" => "ROSA Linux",
        "windows-desktop" => "Windows Desktop",
        _ => platform,
    };
}

public sealed class CallItem
{
    public required string Id { get; init; }
    public required string OtherUserId { get; init; }
    public required string Name { get; init; }
    public required string MediaType { get; init; }
    public required string Direction { get; init; }
    public required string Status { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public int? DurationSeconds { get; init; }

    public string Initials => TextHelpers.Initials(Name);
    public string Time => TextHelpers.ShortDateTime(CreatedAt);
    /// <summary>
    /// The or-pattern binds to Status, so this is true for incoming calls whose status is missed or
    /// failed.
    /// </summary>
    public bool IsMissed => Direction == "incoming" && Status is "missed" or "failed";

    /// <summary>
    /// Arms are tried in order, so each when-guarded arm must come before its plain one; an
    /// incoming cancelled call reads as missed, and unknown statuses fall back to the direction.
    /// </summary>
    public string DirectionLabel => Status switch
    {
        "missed" when Direction != "incoming" => "Нет ответа",
        "missed" => "Пропущенный",
        "declined" when Direction == "incoming" => "Отклонённый",
        "declined" => "Отклонён",
        "cancelled" when Direction != "incoming" => "Отменённый",
        "cancelled" => "Пропущенный",
        "failed" => "Не удалось соединиться",
        _ => Direction == "outgoing" ? "Исходящий" : "Входящий",
    };

    public string MediaLabel => MediaType == "video" ? "Видеозвонок" : "Аудиозвонок";
    public string DurationLabel => DurationSeconds is { } seconds ? TextHelpers.Duration(seconds) : "";
    /// <summary>
    /// DurationLabel is empty when DurationSeconds is null, which drops the trailing duration
    /// segment.
    /// </summary>
    public string DetailText => string.IsNullOrWhiteSpace(DurationLabel)
        ? $"{MediaLabel} · {DirectionLabel}"
        : $"{MediaLabel} · {DirectionLabel} · {DurationLabel}";
}

public static class TextHelpers
{
    public static string Initials(string value)
    {
        // Takes the upper-cased first letter of at most the first two space-separated words, e.g.
        // "анна мария петрова" gives "АМ"; the fallback covers empty or blank names.
        var letters = string.Concat(value.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(2)
            .Select(p => char.ToUpperInvariant(p[0])));
        return string.IsNullOrWhiteSpace(letters) ? "Р" : letters;
    }

    public static DateTimeOffset ParseDate(string? value) =>
        DateTimeOffset.TryParse(value, out var date) ? date : DateTimeOffset.MinValue;

    public static string ShortDateTime(DateTimeOffset value) =>
        value == DateTimeOffset.MinValue ? "" : value.ToLocalTime().ToString("dd.MM HH:mm");

    public static string Clock(DateTimeOffset value) =>
        value == DateTimeOffset.MinValue ? "" : value.ToLocalTime().ToString("HH:mm");

    public static string Day(DateTimeOffset value) =>
        value == DateTimeOffset.MinValue ? "" : value.ToLocalTime().ToString("dddd, d MMM");

    /// <summary>
    /// Minutes are not split into hours: 125 gives "2:05" and 3725 gives "62:05".
    /// </summary>
    public static string Duration(int totalSeconds)
    {
        var minutes = totalSeconds / 60;
        var seconds = totalSeconds % 60;
        return $"{minutes}:{seconds:00}";
    }
}
