// Stands in for the Obtetix server: the REST routes that ApiClient calls and the /ws socket whose
// events RealtimeClient sends and receives.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObtetixServer;

public static class ServerApp
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
    };

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] is null)
        {
            builder.WebHost.UseUrls("http://localhost:5080");
        }
        builder.Services.ConfigureHttpJsonOptions(options =>
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);

        var app = builder.Build();
        var store = new Store();
        var hub = new Hub(store);
        app.UseWebSockets();
        var api = app.MapGroup("/api/v1");

        api.MapPost("/auth/qr/start", (QrStartRequest body) =>
        {
            lock (store.Gate)
            {
                var device = new Device { Id = Store.NewId(), Platform = body.Platform, Label = body.Label, Bundle = body.Bundle };
                foreach (var key in body.Bundle.OneTimePreKeys) device.OneTimePreKeys.Enqueue(key);
                var link = new QrLink
                {
                    Code = Store.NewSecret()[..12],
                    PollSecret = Store.NewSecret(),
                    Device = device,
                    ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5)
                };
                store.Devices.Add(device);
                store.QrLinks.Add(link);
                return Results.Ok(new
                {
                    code = link.Code,
                    qr_payload = $"obtetix://link?code={link.Code}",
                    poll_secret = link.PollSecret,
                    expires_at = link.ExpiresAt
                });
            }
        });

        api.MapPost("/auth/qr/approve", (QrApproveRequest body) =>
        {
            lock (store.Gate)
            {
                var link = store.QrLinks.FirstOrDefault(item => item.Code == body.Code);
                if (link is null) return Error(404, "qr_not_found", "QR-код не найден");
                if (link.ExpiresAt < DateTimeOffset.UtcNow) return Error(410, "qr_expired", "QR-код истёк");
                if (link.Device.User is not null) return Error(409, "qr_used", "QR-код уже подтверждён");
                var user = store.UserByPhone(body.Phone);
                if (user is null)
                {
                    user = new User { Id = Store.NewId(), Phone = body.Phone, Name = body.Name };
                    store.Users.Add(user);
                }
                link.Device.SignalDeviceId = store.Devices.Count(device => device.User == user) + 1;
                link.Device.User = user;
                link.Device.Token = Store.NewSecret();
                return Results.NoContent();
            }
        });

        api.MapPost("/auth/qr/poll", (QrPollRequest body) =>
        {
            lock (store.Gate)
            {
                var link = store.QrLinks.FirstOrDefault(item => item.PollSecret == body.PollSecret);
                if (link is null) return Error(404, "qr_not_found", "QR-код не найден");
                var device = link.Device;
                if (device.User is { } user)
                {
                    return Results.Ok(new
                    {
                        status = "approved",
                        token = device.Token,
                        user = UserJson(user),
                        device_id = device.Id,
                        signal_device_id = device.SignalDeviceId,
                        e2ee_ready = true
                    });
                }
                return Results.Ok(new { status = link.ExpiresAt < DateTimeOffset.UtcNow ? "expired" : "pending" });
            }
        });

        api.MapGet("/me", (HttpContext context) => Authorized(context, store, device => Results.Ok(UserJson(device.User!))));

        api.MapGet("/crypto/device", (HttpContext context) => Authorized(context, store, device => Results.Ok(new
        {
            device_id = device.Id,
            signal_device_id = device.SignalDeviceId,
            one_time_prekey_count = device.OneTimePreKeys.Count
        })));

        api.MapPut("/crypto/bundle", (HttpContext context, Bundle body) => Authorized(context, store, device =>
        {
            device.Bundle ??= body;
            foreach (var key in body.OneTimePreKeys) device.OneTimePreKeys.Enqueue(key);
            return Results.NoContent();
        }));

        api.MapPost("/chats/{chatId}/crypto/bundles", (HttpContext context, string chatId, ReserveRequest body) =>
            Authorized(context, store, device =>
            {
                var chat = store.ChatOf(device.User!, chatId);
                if (chat is null) return Error(404, "chat_not_found", "Чат не найден");
                var bundles = chat.Members.SelectMany(store.LiveDevices)
                    .Where(other => other != device && other.Bundle is not null)
                    .Select(other => new
                    {
                        version = other.Bundle!.Version,
                        user_id = other.User!.Id,
                        device_id = other.Id,
                        signal_device_id = other.SignalDeviceId,
                        registration_id = other.Bundle.RegistrationId,
                        identity_key = other.Bundle.IdentityKey,
                        signed_pre_key = other.Bundle.SignedPreKey,
                        kyber_pre_key = other.Bundle.KyberPreKey,
                        one_time_pre_key = body.ReserveDeviceIds.Contains(other.Id) &&
                                           other.OneTimePreKeys.TryDequeue(out var reserved) ? reserved : null
                    })
                    .ToList();
                return Results.Ok(new { bundles });
            }));

        api.MapGet("/chats", (HttpContext context) => Authorized(context, store, device =>
        {
            var user = device.User!;
            var chats = store.Chats.Where(chat => chat.Members.Contains(user))
                .Select(chat => new
                {
                    chat_id = chat.Id,
                    other_user = ChatUserJson(chat.Other(user)),
                    last_message = chat.Messages.Count == 0 ? null : MessageJson(chat.Messages[^1])
                })
                .ToList();
            return Results.Ok(new { chats });
        }));

        api.MapPost("/chats", (HttpContext context, CreateChatRequest body) => Authorized(context, store, device =>
        {
            var user = device.User!;
            var other = store.UserById(body.UserId);
            if (other is null || other == user) return Error(404, "user_not_found", "Пользователь не найден");
            var chat = store.Chats.FirstOrDefault(item => item.Members.Contains(user) && item.Members.Contains(other));
            if (chat is null)
            {
                chat = new Chat { Id = Store.NewId(), Members = [user, other] };
                store.Chats.Add(chat);
            }
            return Results.Ok(new { chat_id = chat.Id });
        }));

        api.MapGet("/chats/{chatId}/messages", (HttpContext context, string chatId, string? cursor, int? limit) =>
            Authorized(context, store, device =>
            {
                var chat = store.ChatOf(device.User!, chatId);
                if (chat is null) return Error(404, "chat_not_found", "Чат не найден");
                // The cursor is how many of the newest messages the earlier pages held.
                var skip = int.TryParse(cursor, out var value) ? value : 0;
                var take = Math.Clamp(limit ?? 50, 1, 100);
                var page = Enumerable.Reverse(chat.Messages).Skip(skip).Take(take).Select(MessageJson).ToList();
                var next = skip + page.Count < chat.Messages.Count ? (skip + page.Count).ToString() : null;
                return Results.Ok(new { messages = page, next_cursor = next });
            }));

        api.MapGet("/contacts", (HttpContext context) =>
            Authorized(context, store, device => Results.Ok(ContactsJson(store, device.User!))));

        api.MapPost("/contacts/sync", (HttpContext context, ContactsSyncRequest body) => Authorized(context, store, device =>
        {
            foreach (var contact in body.Contacts) device.User!.Contacts[contact.Phone] = contact.Name;
            return Results.Ok(ContactsJson(store, device.User!));
        }));

        api.MapGet("/devices", (HttpContext context) => Authorized(context, store, device => Results.Ok(new
        {
            devices = store.LiveDevices(device.User!).Select(item => new
            {
                id = item.Id,
                platform = item.Platform,
                label = item.Label,
                last_seen_at = item.LastSeenAt,
                current = item == device
            }).ToList()
        })));

        api.MapDelete("/devices/{id}", (HttpContext context, string id) => Authorized(context, store, device =>
        {
            var target = store.LiveDevices(device.User!).FirstOrDefault(item => item.Id == id);
            if (target is null) return Error(404, "device_not_found", "Устройство не найдено");
            target.Revoked = true;
            target.Token = null;
            _ = hub.RevokeAsync(target.Id);
            return Results.NoContent();
        }));

        api.MapGet("/calls", (HttpContext context) => Authorized(context, store, device =>
        {
            var user = device.User!;
            var calls = store.Calls.Where(call => call.Caller == user || call.Callee == user)
                .OrderByDescending(call => call.CreatedAt)
                .Select(call => new
                {
                    call_id = call.Id,
                    other_user = ChatUserJson(call.Caller == user ? call.Callee : call.Caller),
                    media_type = call.MediaType,
                    direction = call.Caller == user ? "outgoing" : "incoming",
                    status = call.Status,
                    created_at = call.CreatedAt,
                    duration_seconds = call.DurationSeconds
                })
                .ToList();
            return Results.Ok(new { calls });
        }));

        api.MapGet("/calls/ice-servers", (HttpContext context) => Authorized(context, store, _ => Results.Ok(new
        {
            // Peers on loopback need no STUN or TURN server.
            ice_servers = Array.Empty<object>(),
            expires_at = DateTimeOffset.UtcNow.AddHours(1)
        })));

        app.Map("/ws", async context =>
        {
            Device? device;
            lock (store.Gate)
            {
                device = store.DeviceByToken(BearerToken(context));
            }
            if (device is null || !context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = device is null ? 401 : 400;
                return;
            }

            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await hub.RunAsync(device, socket, context.RequestAborted);
        });

        return app;
    }

    private static object UserJson(User user) => new { id = user.Id, phone = user.Phone, name = user.Name };

    private static object ChatUserJson(User user) => new { id = user.Id, name = user.Name ?? user.Phone };

    private static object MessageJson(Message message) => new
    {
        id = message.Id,
        client_msg_id = message.ClientMsgId,
        chat_id = message.Chat.Id,
        sender_id = message.Sender.Id,
        created_at = message.CreatedAt,
        delivered_at = message.DeliveredAt
    };

    private static object ContactsJson(Store store, User user) => new
    {
        contacts = user.Contacts.Select(contact =>
        {
            var registered = store.UserByPhone(contact.Key);
            return new
            {
                phone = contact.Key,
                name = contact.Value,
                is_registered = registered is not null,
                user_id = registered?.Id
            };
        }).ToList()
    };

    private static string? BearerToken(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
    }

    private static IResult Authorized(HttpContext context, Store store, Func<Device, IResult> work)
    {
        lock (store.Gate)
        {
            var device = store.DeviceByToken(BearerToken(context));
            if (device is null) return Error(401, "unauthorized", "Требуется вход");
            device.LastSeenAt = DateTimeOffset.UtcNow;
            return work(device);
        }
    }

    private static IResult Error(int status, string code, string error) =>
        Results.Json(new { code, error }, statusCode: status);

    internal static JsonObject Event(object value) => JsonSerializer.SerializeToNode(value, Json)!.AsObject();

    public sealed record QrStartRequest(string Platform, string Label, Bundle Bundle);
    public sealed record QrApproveRequest(string Code, string Phone, string? Name);
    public sealed record QrPollRequest(string PollSecret);
    public sealed record ReserveRequest(string[] ReserveDeviceIds);
    public sealed record CreateChatRequest(string UserId);
    public sealed record ContactEntry(string Phone, string? Name);
    public sealed record ContactsSyncRequest(ContactEntry[] Contacts);
}
