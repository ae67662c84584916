/*
 * Converts call signals into dictionaries keyed by snake_case wire names, and parses incoming JSON
 * into CallEvent records. Outgoing objects always carry type, call_id and media_type, and include
 * other fields only when they are set. Incoming fields that are absent or JSON null become null,
 * and media capabilities pass through CallMediaCapability.Normalize.
 */
using System.Text.Json;

namespace Obtetix.Windows;

/// <summary>Maps call signals to and from the snake_case objects of the realtime socket.</summary>
public static class CallWireCodec
{
    public static Dictionary<string, object> Object(CallSignal signal)
    {
        var value = new Dictionary<string, object>
        {
            ["type"] = signal.Type,
            ["call_id"] = signal.CallId,
            ["media_type"] = CallMediaTypeWire.ToWire(signal.MediaType)
        };
        // Null fields are left out rather than written as null, so unset optional values stay
        // absent from the sent object; for example, a signal with only Sdp set gains an sdp key
        // but no candidate key.
        void Add(string name, object? field)
        {
            if (field is not null) value[name] = field;
        }

        Add("to_user_id", signal.ToUserId);
        Add("chat_id", signal.ChatId);
        Add("media_capabilities", signal.MediaCapabilities);
        Add("sdp", signal.Sdp);
        Add("candidate", signal.Candidate);
        Add("sdp_mid", signal.SdpMid);
        Add("sdp_m_line_index", signal.SdpMLineIndex);
        Add("username_fragment", signal.UsernameFragment);
        Add("negotiation_id", signal.NegotiationId);
        Add("code", signal.Code);
        Add("video_enabled", signal.VideoEnabled);
        Add("request_id", signal.RequestId);
        return value;
    }

    public static CallEvent ParseEvent(JsonElement root)
    {
        // A missing property and an explicit JSON null are treated alike, so the GetInt32 and
        // GetBoolean reads below are never made on a null element, where they would throw.
        JsonElement? Field(string name) =>
            root.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null ? value : null;
        string? Text(string name) => Field(name)?.GetString();

        // Array items that are not strings are dropped before normalizing. A value that is present
        // but not an array makes EnumerateArray throw.
        var capabilities = Field("media_capabilities") is { } list
            ? CallMediaCapability.Normalize(list.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString()!))
            : null;
        // A missing type or call_id becomes an empty string, so both ids are never null; a missing
        // media_type goes through FromWire as an empty string.
        var callEvent = new CallEvent(
            Text("type") ?? "",
            Text("call_id") ?? "",
            ChatId: Text("chat_id"),
            FromUserId: Text("from_user_id"),
            MediaType: CallMediaTypeWire.FromWire(Text("media_type") ?? ""),
            MediaCapabilities: capabilities,
            Sdp: Text("sdp"),
            Candidate: Text("candidate"),
            SdpMid: Text("sdp_mid"),
            SdpMLineIndex: Field("sdp_m_line_index")?.GetInt32(),
            UsernameFragment: Text("username_fragment"),
            NegotiationId: Text("negotiation_id"),
            Code: Text("code"),
            VideoEnabled: Field("video_enabled")?.GetBoolean(),
            RequestId: Text("request_id"));
        // FromUserName is set only when the field is present; otherwise the record keeps its
        // default.
        return Text("from_user_name") is { } name ? callEvent with { FromUserName = name } : callEvent;
    }
}
