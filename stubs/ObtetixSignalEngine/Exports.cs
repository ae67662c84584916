// Plain stand-in for the native Signal engine (obtetix_signal_engine): the two C exports that
// NativeSignalEngine calls. Answers are UTF-8 JSON strings that obtetix_signal_engine_free_string releases.
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace ObtetixSignalEngine;

public static class Exports
{
    [UnmanagedCallersOnly(EntryPoint = "obtetix_signal_engine_call")]
    public static nint Call(nint operation, nint requestJson)
    {
        JsonObject answer;
        try
        {
            var request = JsonNode.Parse(Marshal.PtrToStringUTF8(requestJson) ?? "") as JsonObject
                ?? throw new InvalidOperationException("request must be a JSON object");
            answer = new JsonObject { ["ok"] = true, ["value"] = Engine.Run(Marshal.PtrToStringUTF8(operation) ?? "", request) };
        }
        catch (Exception error)
        {
            answer = new JsonObject { ["ok"] = false, ["error"] = error.Message };
        }
        return Marshal.StringToCoTaskMemUTF8(answer.ToJsonString());
    }

    [UnmanagedCallersOnly(EntryPoint = "obtetix_signal_engine_free_string")]
    public static void FreeString(nint value) => Marshal.FreeCoTaskMem(value);
}
