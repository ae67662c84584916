// Stands in for the Obtetix server: the realtime socket, its messages, receipts and the call relay.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ObtetixServer;

public sealed class Hub(Store store)
{
    private static readonly HashSet<string> PeerSignals =
        ["call.offer", "call.answer", "call.ice_candidate", "call.media_state", "call.media_request"];

    private readonly ConcurrentDictionary<string, Connection> _connections = new();

    private sealed record Connection(WebSocket Socket, SemaphoreSlim SendGate);

    public async Task RunAsync(Device device, WebSocket socket, CancellationToken cancellationToken)
    {
        var connection = new Connection(socket, new SemaphoreSlim(1, 1));
        _connections[device.Id] = connection;
        List<JsonObject> replay;
        lock (store.Gate)
        {
            replay = device.Pending.Values.ToList();
        }
        foreach (var pending in replay) await SendAsync(device.Id, pending);

        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, cancellationToken);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                if (JsonNode.Parse(text) is JsonObject payload)
                {
                    foreach (var (target, value) in Handle(device, payload)) await SendAsync(target, value);
                }
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or System.Text.Json.JsonException)
        {
        }
        finally
        {
            _connections.TryRemove(new KeyValuePair<string, Connection>(device.Id, connection));
        }
    }

    public async Task RevokeAsync(string deviceId)
    {
        if (!_connections.TryRemove(deviceId, out var connection)) return;
        await connection.SendGate.WaitAsync();
        try
        {
            await connection.Socket.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "device revoked", CancellationToken.None);
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            connection.SendGate.Release();
        }
    }

    private async Task SendAsync(string deviceId, JsonObject value)
    {
        if (!_connections.TryGetValue(deviceId, out var connection)) return;
        var bytes = Encoding.UTF8.GetBytes(value.ToJsonString());
        await connection.SendGate.WaitAsync();
        try
        {
            if (connection.Socket.State == WebSocketState.Open)
            {
                await connection.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
            }
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            connection.SendGate.Release();
        }
    }

    /// <summary>Applies one client event to the store and gives what goes to which device.</summary>
    private List<(string DeviceId, JsonObject Value)> Handle(Device device, JsonObject payload)
    {
        var type = (string?)payload["type"] ?? "";
        lock (store.Gate)
        {
            if (!device.Live) return [];
            device.LastSeenAt = DateTimeOffset.UtcNow;
            return type switch
            {
                "message.e2ee" => Message(device, payload),
                "ack" => Ack(device, (string?)payload["message_id"]),
                "typing" => Typing(device, (string?)payload["chat_id"]),
                _ when type.StartsWith("call.", StringComparison.Ordinal) => CallSignal(device, type, payload),
                _ => [(device.Id, ServerApp.Event(new { type = "error", code = "unknown_type", error = "Неизвестное событие" }))]
            };
        }
    }

    private List<(string, JsonObject)> Message(Device device, JsonObject payload)
    {
        var user = device.User!;
        var chatId = (string?)payload["chat_id"] ?? "";
        var clientMsgId = (string?)payload["client_msg_id"] ?? "";
        var chat = store.ChatOf(user, chatId);
        if (chat is null)
        {
            return [(device.Id, ServerApp.Event(new { type = "error", code = "chat_not_found", error = "Чат не найден", chat_id = chatId, client_msg_id = clientMsgId }))];
        }

        var existing = chat.Messages.FirstOrDefault(item => item.ClientMsgId == clientMsgId && item.Sender == user);
        if (existing is not null)
        {
            return [(device.Id, Receipt(existing))];
        }

        var envelopes = payload["envelopes"]?.AsArray().OfType<JsonObject>().ToList() ?? [];
        var expected = chat.Members.SelectMany(store.LiveDevices).Where(other => other != device).Select(other => other.Id).ToHashSet();
        var given = envelopes.Select(envelope => (string?)envelope["recipient_device_id"] ?? "").ToList();
        if (given.Count != expected.Count || !expected.SetEquals(given))
        {
            return [(device.Id, ServerApp.Event(new
            {
                type = "error",
                code = "recipient_devices_changed",
                error = "Список устройств собеседника изменился",
                chat_id = chatId,
                client_msg_id = clientMsgId
            }))];
        }

        var message = new Message
        {
            Id = Store.NewId(),
            ClientMsgId = clientMsgId,
            Chat = chat,
            Sender = user,
            CreatedAt = DateTimeOffset.UtcNow
        };
        chat.Messages.Add(message);
        var outgoing = new List<(string, JsonObject)> { (device.Id, Receipt(message)) };
        foreach (var envelope in envelopes)
        {
            var recipient = store.Devices.First(item => item.Id == (string?)envelope["recipient_device_id"]);
            var value = ServerApp.Event(new
            {
                type = "message.e2ee",
                message_id = message.Id,
                chat_id = chat.Id,
                client_msg_id = clientMsgId,
                sender_id = user.Id,
                sender_device_id = device.Id,
                sender_signal_device_id = device.SignalDeviceId,
                recipient_device_id = recipient.Id,
                message_type = (int?)envelope["message_type"] ?? 0,
                ciphertext = (string?)envelope["ciphertext"],
                created_at = message.CreatedAt
            });
            recipient.Pending[message.Id] = value;
            outgoing.Add((recipient.Id, value));
        }
        return outgoing;
    }

    private static JsonObject Receipt(Message message) => ServerApp.Event(new
    {
        type = "receipt",
        status = "sent",
        client_msg_id = message.ClientMsgId,
        message_id = message.Id,
        chat_id = message.Chat.Id,
        created_at = message.CreatedAt
    });

    private List<(string, JsonObject)> Ack(Device device, string? messageId)
    {
        if (messageId is null || !device.Pending.Remove(messageId)) return [];
        var message = store.Chats.SelectMany(chat => chat.Messages).First(item => item.Id == messageId);
        if (message.DeliveredAt is not null || device.User == message.Sender) return [];
        message.DeliveredAt = DateTimeOffset.UtcNow;
        var receipt = ServerApp.Event(new { type = "receipt", status = "delivered", message_id = message.Id, chat_id = message.Chat.Id });
        return store.LiveDevices(message.Sender).Select(sender => (sender.Id, receipt)).ToList();
    }

    private List<(string, JsonObject)> Typing(Device device, string? chatId)
    {
        var chat = chatId is null ? null : store.ChatOf(device.User!, chatId);
        if (chat is null) return [];
        var typing = ServerApp.Event(new { type = "typing", chat_id = chat.Id, user_id = device.User!.Id });
        return store.LiveDevices(chat.Other(device.User!)).Select(other => (other.Id, typing)).ToList();
    }

    private List<(string, JsonObject)> CallSignal(Device device, string type, JsonObject payload)
    {
        var user = device.User!;
        var callId = (string?)payload["call_id"] ?? "";
        if (type == "call.invite")
        {
            return Invite(device, callId, payload);
        }

        var call = store.Calls.FirstOrDefault(item => item.Id == callId && !item.Ended);
        var isCaller = call?.CallerDevice == device;
        if (call is null || (!isCaller && call.Callee != user) ||
            (!isCaller && call.CalleeDevice is not null && call.CalleeDevice != device))
        {
            return [];
        }

        var callerSide = new List<(string, JsonObject)> { (call.CallerDevice.Id, payload) };
        List<(string, JsonObject)> CalleeSide(JsonObject value) => call.CalleeDevice is { } accepted
            ? [(accepted.Id, value)]
            : store.LiveDevices(call.Callee).Select(item => (item.Id, value)).ToList();
        List<(string, JsonObject)> OtherSide() => isCaller ? CalleeSide(payload) : callerSide;

        switch (type)
        {
            case "call.ringing" when !isCaller:
                return callerSide;
            case "call.reject" when !isCaller:
                End(call, "declined");
                return callerSide;
            case "call.cancel" when isCaller:
                End(call, "cancelled");
                return CalleeSide(payload);
            case "call.accept" when !isCaller && call.CalleeDevice is null:
                call.CalleeDevice = device;
                call.AcceptedAt = DateTimeOffset.UtcNow;
                var elsewhere = ServerApp.Event(new { type = "call.answered_elsewhere", call_id = call.Id });
                return store.LiveDevices(user).Where(item => item != device).Select(item => (item.Id, elsewhere))
                    .Append((call.CallerDevice.Id, payload)).ToList();
            case "call.hangup":
                End(call, "completed");
                call.DurationSeconds = call.AcceptedAt is { } accepted
                    ? (int)(DateTimeOffset.UtcNow - accepted).TotalSeconds
                    : 0;
                return OtherSide();
            case "call.failed":
                End(call, "failed");
                return OtherSide();
            case "call.media_diagnostic":
                call.Diagnostics.Add((string?)payload["code"] ?? "");
                return [];
            case var _ when PeerSignals.Contains(type) && call.CalleeDevice is not null:
                return OtherSide();
            default:
                return [];
        }
    }

    private List<(string, JsonObject)> Invite(Device device, string callId, JsonObject payload)
    {
        var caller = device.User!;
        var callee = store.UserById((string?)payload["to_user_id"]);
        if (callee is null || callee == caller || string.IsNullOrWhiteSpace(callId) || store.Calls.Any(item => item.Id == callId))
        {
            return [(device.Id, ServerApp.Event(new { type = "call.failed", call_id = callId, code = "connection_failed" }))];
        }

        var busy = store.InLiveCall(callee);
        var call = new Call
        {
            Id = callId,
            Caller = caller,
            CallerDevice = device,
            Callee = callee,
            MediaType = (string?)payload["media_type"] == "video" ? "video" : "audio",
            CreatedAt = DateTimeOffset.UtcNow,
            Ended = busy
        };
        store.Calls.Add(call);
        if (busy)
        {
            return [(device.Id, ServerApp.Event(new { type = "call.busy", call_id = callId }))];
        }

        var invite = payload.DeepClone().AsObject();
        invite["from_user_id"] = caller.Id;
        invite["from_user_name"] = caller.Name ?? caller.Phone;
        return store.LiveDevices(callee).Select(item => (item.Id, invite)).ToList();
    }

    private static void End(Call call, string status)
    {
        call.Status = status;
        call.Ended = true;
    }
}
