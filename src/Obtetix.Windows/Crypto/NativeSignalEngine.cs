/*
 * Calls a native library by operation name with a snake_case JSON request and turns its JSON reply
 * into a typed value. The reply must have an ok flag. On failure the reply's error text is thrown.
 * On success its value property is deserialized. The library's own free function releases each
 * returned string.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Obtetix.Windows;

internal sealed class NativeSignalEngine
{
    /// <summary>
    /// Used for both the request and the reply, so a property such as UserId is written as user_id
    /// and is matched on read regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = true
    };

    private const string LibraryName = "obtetix_signal_engine";

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obtetix_signal_engine_call")]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.ApplicationDirectory |
        DllImportSearchPath.SafeDirectories)]
    private static extern nint EngineCall(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string operation,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string requestJson);

    [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "obtetix_signal_engine_free_string")]
    [DefaultDllImportSearchPaths(
        DllImportSearchPath.ApplicationDirectory |
        DllImportSearchPath.SafeDirectories)]
    private static extern void EngineFreeString(nint value);

    public T Call<T>(string operation, object request)
    {
        var requestJson = JsonSerializer.Serialize(request, JsonOptions);
        var pointer = EngineCall(operation, requestJson);
        // A null pointer is rejected before the try block, so nothing is passed to the free
        // function in that case.
        if (pointer == IntPtr.Zero)
            throw new InvalidOperationException("Signal backend вернул пустой ответ");

        try
        {
            var responseText = Marshal.PtrToStringUTF8(pointer)
                ?? throw new InvalidOperationException("Signal backend вернул некорректный UTF-8");

            using var document = JsonDocument.Parse(responseText);
            var root = document.RootElement;
            // A missing or false ok flag counts as failure, and a non-boolean ok makes GetBoolean
            // throw instead.
            if (!root.TryGetProperty("ok", out var okElement) || !okElement.GetBoolean())
            {
                var error = root.TryGetProperty("error", out var errorElement)
                    ? errorElement.GetString()
                    : null;
                throw new InvalidOperationException(error ?? "Ошибка Signal backend");
            }

            // A missing value property makes GetProperty throw, and a JSON null value leads to the
            // exception below.
            return JsonSerializer.Deserialize<T>(root.GetProperty("value"), JsonOptions)
                ?? throw new InvalidOperationException("Signal backend вернул пустое value");
        }
        finally
        {
            // Runs whether parsing succeeded or threw, so every non-null reply is released exactly
            // once.
            EngineFreeString(pointer);
        }
    }
}
