/*
 * Checks CallWireCodec in both directions. Outgoing CallSignals become JSON objects with
 * snake_case names and no null fields. Incoming JSON becomes CallEvents with capabilities
 * filtered, de-duplicated and sorted, and with defaults for missing fields.
 */
using System.Text.Json;

namespace Obtetix.Windows.Tests;

public sealed class CallWireCodecTests
{
    [Fact]
    public void SignalBecomesSnakeCaseObjectWithoutNullFields()
    {
        var json = JsonSerializer.Serialize<object>(CallWireCodec.Object(new CallSignal(
            "call.ice_candidate", "c-1", Candidate: "cand", SdpMid: "0", SdpMLineIndex: 0, MediaType: CallMediaType.Video)));

        using var document = JsonDocument.Parse(json);
        // Names are sorted so the check does not depend on write order; the zero sdp_m_line_index
        // must still appear, showing only nulls are dropped, not default values.
        var names = document.RootElement.EnumerateObject().Select(property => property.Name).Order().ToArray();
        Assert.Equal(["call_id", "candidate", "media_type", "sdp_m_line_index", "sdp_mid", "type"], names);
        Assert.Equal("video", document.RootElement.GetProperty("media_type").GetString());
        Assert.Equal(0, document.RootElement.GetProperty("sdp_m_line_index").GetInt32());
    }

    [Fact]
    public void EventIsParsedWithNormalizedCapabilitiesAndDefaultCallerName()
    {
        using var document = JsonDocument.Parse("""
            {"type":"call.invite","call_id":"c-1","chat_id":"chat","from_user_id":"u-1","media_type":"video",
             "media_capabilities":["video_upgrade_v1","unknown","initial_video_v1","video_upgrade_v1"],
             "sdp_m_line_index":1,"video_enabled":true,"negotiation_id":null}
            """);
        var parsed = CallWireCodec.ParseEvent(document.RootElement);

        // The expected event reuses the parsed capability list because record equality compares
        // lists by reference; the list contents are checked separately below. A JSON null
        // negotiation_id parses as null.
        Assert.Equal(new CallEvent("call.invite", "c-1", "chat", "u-1", MediaType: CallMediaType.Video,
            MediaCapabilities: parsed.MediaCapabilities, SdpMLineIndex: 1, VideoEnabled: true), parsed);
        Assert.Equal(["initial_video_v1", "video_upgrade_v1"], parsed.MediaCapabilities);

        // Without media_type the event defaults to audio, and without media_capabilities the list
        // stays null rather than empty.
        using var named = JsonDocument.Parse("""{"type":"call.invite","call_id":"c-2","from_user_name":"Анна"}""");
        var withName = CallWireCodec.ParseEvent(named.RootElement);
        Assert.Equal(("Анна", CallMediaType.Audio), (withName.FromUserName, withName.MediaType));
        Assert.Null(withName.MediaCapabilities);
    }
}
