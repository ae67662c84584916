// Stands in for the Obtetix server: its whole state, in memory. Every member is used under Store.Gate.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ObtetixServer;

public sealed record PreKey(int KeyId, string PublicKey);
public sealed record SignedPreKey(int KeyId, string PublicKey, string Signature);
public sealed record Bundle(
    int Version,
    int RegistrationId,
    string IdentityKey,
    string IdentityFingerprint,
    SignedPreKey SignedPreKey,
    SignedPreKey KyberPreKey,
    PreKey[] OneTimePreKeys);

public sealed class User
{
    public required string Id { get; init; }
    public required string Phone { get; init; }
    public string? Name { get; set; }
    public Dictionary<string, string?> Contacts { get; } = [];
}

public sealed class Device
{
    public required string Id { get; init; }
    public required string Platform { get; init; }
    public required string Label { get; init; }
    public User? User { get; set; }
    public string? Token { get; set; }
    public int SignalDeviceId { get; set; }
    public bool Revoked { get; set; }
    public DateTimeOffset LastSeenAt { get; set; } = DateTimeOffset.UtcNow;
    public Bundle? Bundle { get; set; }
    public Queue<PreKey> OneTimePreKeys { get; } = new();
    /// <summary>message.e2ee events not yet acknowledged, by message id.</summary>
    public Dictionary<string, JsonObject> Pending { get; } = [];
    public bool Live => User is not null && !Revoked;
}

public sealed class QrLink
{
    public required string Code { get; init; }
    public required string PollSecret { get; init; }
    public required Device Device { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}

public sealed class Chat
{
    public required string Id { get; init; }
    public required User[] Members { get; init; }
    public List<Message> Messages { get; } = [];
    public User Other(User user) => Members[0] == user ? Members[1] : Members[0];
}

public sealed class Message
{
    public required string Id { get; init; }
    public required string ClientMsgId { get; init; }
    public required Chat Chat { get; init; }
    public required User Sender { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public DateTimeOffset? DeliveredAt { get; set; }
}

public sealed class Call
{
    public required string Id { get; init; }
    public required User Caller { get; init; }
    public required Device CallerDevice { get; init; }
    public required User Callee { get; init; }
    public required string MediaType { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public Device? CalleeDevice { get; set; }
    public DateTimeOffset? AcceptedAt { get; set; }
    public string Status { get; set; } = "missed";
    public int? DurationSeconds { get; set; }
    public bool Ended { get; set; }
    public List<string> Diagnostics { get; } = [];
}

public sealed class Store
{
    public object Gate { get; } = new();
    public List<User> Users { get; } = [];
    public List<Device> Devices { get; } = [];
    public List<QrLink> QrLinks { get; } = [];
    public List<Chat> Chats { get; } = [];
    public List<Call> Calls { get; } = [];

    public static string NewId() => Guid.NewGuid().ToString();
    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public User? UserById(string? id) => Users.FirstOrDefault(user => user.Id == id);
    public User? UserByPhone(string phone) => Users.FirstOrDefault(user => user.Phone == phone);
    public Device? DeviceByToken(string? token) =>
        token is null ? null : Devices.FirstOrDefault(device => device.Token == token && device.Live);
    public IEnumerable<Device> LiveDevices(User user) => Devices.Where(device => device.User == user && device.Live);
    public Chat? ChatOf(User user, string chatId) =>
        Chats.FirstOrDefault(chat => chat.Id == chatId && chat.Members.Contains(user));
    public bool InLiveCall(User user) =>
        Calls.Any(call => !call.Ended && (call.Caller == user || call.Callee == user));
}
