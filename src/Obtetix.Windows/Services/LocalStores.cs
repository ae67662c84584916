/*
 * Keeps the client's local state in files under a per-user folder in LocalApplicationData: the
 * signed-in session, string settings and an appended crash log. Session and settings saves are
 * written to a temporary file that then replaces the target, instead of being written in place.
 * Unreadable JSON loads as null or as empty settings rather than throwing.
 */
using System.IO;
using System.Text.Json;

namespace Obtetix.Windows;

public static class ClientDefaults
{
    public const string ApiBaseUrl = "http://localhost:5080";
}

public sealed record SessionData(string Token, UserDto User, string DeviceId, int SignalDeviceId, bool E2EEReady);

internal static class LocalFolder
{
    public static string PathOf(string fileName) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Obtetix",
        "WindowsDesktop",
        fileName);

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", text);
        // Overwrite is true because the target usually already exists; without it, every save
        // after the first would throw.
        File.Move(path + ".tmp", path, true);
    }
}

/// <summary>The signed-in session, kept in one JSON file so that a restart skips the QR login.</summary>
public sealed class SessionStore
{
    private readonly string _path = LocalFolder.PathOf("session.json");

    public SessionData? Load()
    {
        // A missing file and malformed JSON both give null here instead of an exception.
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<SessionData>(File.ReadAllText(_path)) : null; }
        catch (JsonException) { return null; }
    }

    public void Save(SessionData session) => LocalFolder.Write(_path, JsonSerializer.Serialize(session));

    public void Clear()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}

/// <summary>Small string settings (server address, open section and chat) in one JSON file.</summary>
public sealed class SettingsStore
{
    private readonly string _path = LocalFolder.PathOf("settings.json");
    private readonly Dictionary<string, string> _values;

    public SettingsStore()
    {
        try
        {
            // A file that holds JSON null deserializes to null and falls back to an empty
            // dictionary through ??.
            _values = File.Exists(_path)
                ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path)) ?? []
                : [];
        }
        catch (JsonException) { _values = []; }
    }

    public string Get(string key, string fallback)
    {
        lock (_values) return _values.GetValueOrDefault(key, fallback);
    }

    public void Set(string key, string value)
    {
        lock (_values)
        {
            _values[key] = value;
            // Each Set rewrites the whole file while holding the same lock as Get, so concurrent
            // Sets cannot interleave their writes.
            LocalFolder.Write(_path, JsonSerializer.Serialize(_values));
        }
    }
}

public static class CrashLog
{
    private static readonly object Gate = new();

    public static void Write(Exception exception, string context)
    {
        // Only IO and access failures are swallowed, so writing the log cannot raise those while a
        // crash is being reported.
        try
        {
            var path = LocalFolder.PathOf("crash.log");
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} [{context}] {exception}{Environment.NewLine}");
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
