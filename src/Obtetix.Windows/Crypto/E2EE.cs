/*
 * Keeps an end-to-end encryption session for a Windows client: a native engine holds the protocol
 * state as an opaque base64 string, and CryptoEngine passes that string into each native call and
 * stores the string that comes back. Each mutating operation runs under one semaphore, updates the
 * in-memory CryptoPersistentState (state string, per-chat device directories, message records) and
 * then saves the whole object through CryptoStore. CryptoStore serializes it to JSON, encrypts it
 * with Windows DPAPI and writes it to one file per device. An engine starts either from
 * Provisional, which must be bound with BindAsync before anything is saved, or from Restore, which
 * reads an existing file. Outgoing text is encrypted into pending envelopes until MarkSent records
 * the server id, while incoming events are decrypted once and then cached under their server id.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtetix.Windows;

/// <summary>
/// The JSON names match the keys of the plaintext payload that EncryptMessageAsync builds, so
/// decrypting that payload yields the text and the sender's client message id.
/// </summary>
internal sealed record DecryptedValue(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("client_msg_id")] string ClientMsgId);

/// <summary>
/// E2EE Windows-устройства.
/// DTO удерживаются в памяти, а комитятся на диск лишь атомарные результаты native-операций.
/// Состояние хранится в DPAPI current-user; подозрение на повреждение требует перепривязки.
/// </summary>
public sealed class CryptoEngine
{
    /// <summary>
    /// Stateless from this class's view: every call receives the current state string and returns a
    /// replacement, which must be written back to _persistent.StateBase64.
    /// </summary>
    private readonly NativeSignalEngine _native = new();
    private readonly CryptoStore _store = new();
    /// <summary>
    /// Serializes all access to _persistent and the native engine; async methods await it, while
    /// the synchronous ones block the calling thread.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CryptoPersistentState _persistent;
    private string? _deviceId;
    private string? _userId;
    /// <summary>
    /// Zero means not yet bound, and RequireBound rejects any value of zero or less.
    /// </summary>
    private int _signalDeviceId;

    private CryptoEngine(CryptoPersistentState persistent) => _persistent = persistent;

    /// <summary>
    /// Builds an engine with fresh native state but no device identity, so it can publish a local
    /// bundle before the server assigns ids; nothing reaches disk until BindAsync.
    /// </summary>
    public static CryptoEngine Provisional()
    {
        var native = new NativeSignalEngine();
        var state = native.Call<string>("create_state", new { });
        return new CryptoEngine(new CryptoPersistentState { StateBase64 = state });
    }

    /// <summary>
    /// Rejects a missing file, any version other than 1, or an empty state string, so a damaged
    /// store fails here and not at the first native call.
    /// </summary>
    public static CryptoEngine Restore(string deviceId, string userId, int signalDeviceId)
    {
        var store = new CryptoStore();
        var loaded = store.Load(deviceId)
            ?? throw new InvalidOperationException("E2EE-ключи Windows-устройства не найдены. Подключите клиент заново.");
        if (loaded.Version != 1 || string.IsNullOrWhiteSpace(loaded.StateBase64))
            throw new InvalidOperationException("E2EE-хранилище Windows повреждено");
        return new CryptoEngine(loaded)
        {
            _deviceId = deviceId,
            _userId = userId,
            _signalDeviceId = signalDeviceId
        };
    }

    /// <summary>
    /// The ids are set before Commit because Commit calls RequireBound; this is the first save for
    /// a provisional engine.
    /// </summary>
    public async Task BindAsync(string deviceId, string userId, int signalDeviceId)
    {
        await _gate.WaitAsync();
        try
        {
            _deviceId = deviceId;
            _userId = userId;
            _signalDeviceId = signalDeviceId;
            Commit();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// CommitIfBound lets a provisional engine produce its bundle with the state held only in
    /// memory, while a bound engine persists the updated state at once.
    /// </summary>
    public async Task<LocalPublicBundle> LocalBundleAsync(int serverPreKeyCount)
    {
        await _gate.WaitAsync();
        try
        {
            var response = _native.Call<StateOperation<LocalPublicBundle>>(
                "local_bundle",
                new { state = _persistent.StateBase64, serverPreKeyCount });
            _persistent.StateBase64 = response.StateBase64;
            CommitIfBound();
            return response.Value;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the bundles unchanged; its effect is to record which devices a chat uses and to
    /// re-accept identity keys when that set changes.
    /// </summary>
    public async Task<IReadOnlyList<RemotePublicBundle>> ApproveDirectoryAsync(
        string chatId,
        IReadOnlyList<RemotePublicBundle> bundles)
    {
        await _gate.WaitAsync();
        try
        {
            // Sorting by user id and then device id, both ordinal, makes the stored list
            // independent of the order the server returned the bundles in.
            var directory = bundles
                .Select(bundle => new CryptoDirectoryEntry(
                    bundle.UserId,
                    bundle.DeviceId,
                    bundle.SignalDeviceId,
                    bundle.IdentityKey))
                .OrderBy(entry => entry.UserId, StringComparer.Ordinal)
                .ThenBy(entry => entry.DeviceId, StringComparer.Ordinal)
                .ToList();
            // On the first call for a chat nothing is accepted; the directory is only stored. When
            // a stored directory differs, every bundle's identity key is passed to
            // accept_identity, not only the changed ones.
            if (_persistent.Directories.TryGetValue(chatId, out var existing) &&
                !DirectoryEquals(existing, directory))
            {
                foreach (var bundle in bundles)
                {
                    var accepted = _native.Call<string>(
                        "accept_identity",
                        new
                        {
                            state = _persistent.StateBase64,
                            userId = bundle.UserId,
                            signalDeviceId = bundle.SignalDeviceId,
                            identityKey = bundle.IdentityKey
                        });
                    // Each accept_identity call takes the state produced by the previous one, so
                    // the loop threads the state through all bundles in order.
                    _persistent.StateBase64 = accepted;
                }
            }
            _persistent.Directories[chatId] = directory;
            Commit();
            return bundles;
        }
        finally { _gate.Release(); }
    }

    public bool NeedsPreKey(RemotePublicBundle bundle)
    {
        _gate.Wait();
        try
        {
            RequireBound();
            return _native.Call<bool>("needs_pre_key", new
            {
                state = _persistent.StateBase64,
                userId = bundle.UserId,
                signalDeviceId = bundle.SignalDeviceId
            });
        }
        finally { _gate.Release(); }
    }

    public async Task<CryptoMessageRecord> EncryptMessageAsync(
        string chatId,
        string clientMsgId,
        string text,
        IReadOnlyList<RemotePublicBundle> bundles,
        string? existingCreatedAt = null)
    {
        await _gate.WaitAsync();
        try
        {
            RequireBound();
            // A retry can pass the original timestamp so the re-encrypted record keeps its place
            // in History; new values use the round-trip "O" format in UTC, which sorts ordinally
            // in time order.
            var createdAt = existingCreatedAt ?? DateTimeOffset.UtcNow.ToString("O");
            var payload = JsonSerializer.Serialize(new
            {
                v = 1,
                chat_id = chatId,
                client_msg_id = clientMsgId,
                sender_id = _userId,
                sender_device_id = _deviceId,
                text
            });
            // One call produces envelopes for all remote devices in bundles from a single
            // plaintext.
            var operation = _native.Call<StateOperation<FanoutValue>>(
                "encrypt_fanout",
                new
                {
                    state = _persistent.StateBase64,
                    localUserId = _userId,
                    localSignalDeviceId = _signalDeviceId,
                    remoteDevices = bundles,
                    plaintext = payload
                });
            // The "client:" key means re-encrypting the same clientMsgId replaces the earlier
            // record and its envelopes instead of adding a second one.
            var record = new CryptoMessageRecord
            {
                LocalId = $"client:{clientMsgId}",
                ClientMsgId = clientMsgId,
                ChatId = chatId,
                SenderId = _userId!,
                Text = text,
                CreatedAt = createdAt,
                Status = MessageStatus.Sending,
                PendingEnvelopes = operation.Value.Envelopes.ToList()
            };
            // The advanced state and the pending record are committed together before the
            // envelopes are returned for sending.
            _persistent.StateBase64 = operation.StateBase64;
            _persistent.Messages[record.LocalId] = record;
            Commit();
            return record;
        }
        finally { _gate.Release(); }
    }

    public async Task<CryptoMessageRecord> DecryptMessageAsync(RealtimeEvent realtimeEvent)
    {
        await _gate.WaitAsync();
        try
        {
            RequireBound();
            if (realtimeEvent.RecipientDeviceId != _deviceId)
                throw new InvalidOperationException("E2EE-конверт адресован другому Windows-устройству");
            // A replayed event returns the cached record without calling the native decrypt again,
            // so the state is left unchanged.
            if (_persistent.Messages.TryGetValue($"server:{realtimeEvent.MessageId}", out var existing))
                return existing;
            var operation = _native.Call<StateOperation<DecryptedValue>>(
                "decrypt",
                new
                {
                    state = _persistent.StateBase64,
                    localUserId = _userId,
                    localSignalDeviceId = _signalDeviceId,
                    envelope = new
                    {
                        senderId = realtimeEvent.SenderId,
                        senderSignalDeviceId = realtimeEvent.SenderSignalDeviceId,
                        senderDeviceId = realtimeEvent.SenderDeviceId,
                        recipientDeviceId = realtimeEvent.RecipientDeviceId,
                        chatId = realtimeEvent.ChatId,
                        messageType = realtimeEvent.MessageType,
                        ciphertext = realtimeEvent.Ciphertext
                    }
                });
            var record = new CryptoMessageRecord
            {
                LocalId = $"server:{realtimeEvent.MessageId}",
                Id = realtimeEvent.MessageId,
                ClientMsgId = string.IsNullOrWhiteSpace(operation.Value.ClientMsgId)
                    ? null
                    : operation.Value.ClientMsgId,
                ChatId = realtimeEvent.ChatId,
                SenderId = realtimeEvent.SenderId,
                Text = operation.Value.Text,
                CreatedAt = realtimeEvent.CreatedAt,
                Status = realtimeEvent.SenderId == _userId ? MessageStatus.Sent : MessageStatus.Received
            };
            _persistent.StateBase64 = operation.StateBase64;
            _persistent.Messages[record.LocalId] = record;
            Commit();
            return record;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Ordered by creation time and then by LocalId, so messages with equal timestamps keep a
    /// stable order; clones stop callers from changing stored records.
    /// </summary>
    public IReadOnlyList<CryptoMessageRecord> History(string chatId)
    {
        _gate.Wait();
        try
        {
            return _persistent.Messages.Values
                .Where(record => record.ChatId == chatId)
                .OrderBy(record => record.CreatedAt, StringComparer.Ordinal)
                .ThenBy(record => record.LocalId, StringComparer.Ordinal)
                .Select(CloneRecord)
                .ToList();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Selects records that have no server id yet but still hold envelopes, meaning encrypted
    /// locally and not confirmed by MarkSent; decrypted records always carry an Id and never match.
    /// </summary>
    public IReadOnlyList<CryptoMessageRecord> PendingOutgoing()
    {
        _gate.Wait();
        try
        {
            return _persistent.Messages.Values
                .Where(record => record.Id is null && record.PendingEnvelopes.Count > 0)
                .Select(CloneRecord)
                .ToList();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// An unknown clientMsgId returns without saving. A null createdAt keeps the local timestamp,
    /// and clearing the envelopes removes the record from PendingOutgoing.
    /// </summary>
    public void MarkSent(string clientMsgId, string messageId, string? createdAt)
    {
        _gate.Wait();
        try
        {
            var key = $"client:{clientMsgId}";
            if (!_persistent.Messages.TryGetValue(key, out var record)) return;
            record.Id = messageId;
            record.CreatedAt = createdAt ?? record.CreatedAt;
            record.Status = MessageStatus.Sent;
            record.PendingEnvelopes.Clear();
            Commit();
        }
        finally { _gate.Release(); }
    }

    public void MarkDelivered(string messageId)
    {
        _gate.Wait();
        try
        {
            // Scans all stored messages for a matching server id and updates the first one found.
            var record = _persistent.Messages.Values.FirstOrDefault(item => item.Id == messageId);
            if (record is null) return;
            record.Status = MessageStatus.Delivered;
            Commit();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Only finds messages created on this device, since only EncryptMessageAsync stores "client:"
    /// keys.
    /// </summary>
    public CryptoMessageRecord? FindByClientId(string clientMsgId)
    {
        _gate.Wait();
        try
        {
            var record = _persistent.Messages.GetValueOrDefault($"client:{clientMsgId}");
            return record is null ? null : CloneRecord(record);
        }
        finally { _gate.Release(); }
    }

    public void Clear()
    {
        _gate.Wait();
        // Does nothing before the engine is bound, because no file exists for an unknown device.
        try { if (_deviceId is not null) _store.Clear(_deviceId); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// PendingEnvelopes gets a new list, so adding to or removing from the clone's list does not
    /// reach the stored record; the envelope objects themselves are shared.
    /// </summary>
    private static CryptoMessageRecord CloneRecord(CryptoMessageRecord record) =>
        new()
        {
            LocalId = record.LocalId,
            Id = record.Id,
            ClientMsgId = record.ClientMsgId,
            ChatId = record.ChatId,
            SenderId = record.SenderId,
            Text = record.Text,
            CreatedAt = record.CreatedAt,
            Status = record.Status,
            PendingEnvelopes = record.PendingEnvelopes.ToList()
        };

    /// <summary>
    /// Compares entries pairwise with == after checking lengths; both lists must already be sorted
    /// the same way, which ApproveDirectoryAsync ensures for the new one and for the stored one it
    /// saved earlier.
    /// </summary>
    private static bool DirectoryEquals(
        IReadOnlyList<CryptoDirectoryEntry> left,
        IReadOnlyList<CryptoDirectoryEntry> right) =>
        left.Count == right.Count && left.Zip(right).All(pair => pair.First == pair.Second);

    private void CommitIfBound()
    {
        if (_deviceId is not null) Commit();
    }

    /// <summary>
    /// Saves the whole persistent object each time, and throws if the engine is not bound.
    /// </summary>
    private void Commit() => _store.Save(RequireBound().DeviceId, _persistent);

    private (string DeviceId, string UserId, int SignalDeviceId) RequireBound()
    {
        // For example, a device id and user id with signal device id 0 still throw, because a
        // positive signal device id is required.
        if (string.IsNullOrWhiteSpace(_deviceId) || string.IsNullOrWhiteSpace(_userId) || _signalDeviceId <= 0)
            throw new InvalidOperationException("Windows E2EE device ещё не привязан к аккаунту");
        return (_deviceId, _userId, _signalDeviceId);
    }
}

internal sealed class CryptoStore
{
    private readonly string _directory;
    /// <summary>
    /// Passed to DPAPI as extra entropy on both protect and unprotect, so the file can be decrypted
    /// only with the same bytes.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("obtetix.windows.e2ee.state.v1");

    public CryptoStore()
    {
        _directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Obtetix",
            "WindowsDesktop",
            "e2ee");
    }

    public CryptoPersistentState? Load(string deviceId)
    {
        EnsureWindows();
        var path = PathFor(deviceId);
        if (!File.Exists(path)) return null;
        var plain = Unprotect(File.ReadAllBytes(path));
        // The decrypted JSON is zeroed after parsing whether or not deserialization succeeds.
        try { return JsonSerializer.Deserialize<CryptoPersistentState>(plain); }
        finally { Array.Clear(plain); }
    }

    public void Save(string deviceId, CryptoPersistentState state)
    {
        EnsureWindows();
        Directory.CreateDirectory(_directory);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(state);
        byte[] protectedBytes;
        // The plaintext JSON bytes are zeroed once encrypted, even if DPAPI fails.
        try { protectedBytes = Protect(bytes); }
        finally { Array.Clear(bytes); }
        var path = PathFor(deviceId);
        var temporary = path + ".tmp";
        // Writing to a temporary file and then moving it over the target means a failed write
        // leaves the previous file in place.
        File.WriteAllBytes(temporary, protectedBytes);
        File.Move(temporary, path, true);
    }

    public void Clear(string deviceId)
    {
        var path = PathFor(deviceId);
        if (File.Exists(path)) File.Delete(path);
    }

    private string PathFor(string deviceId)
    {
        // Dashes are removed and the rest must be hex digits, so "ab-12" maps to "ab12.bin" while
        // an empty id or one with any other character throws; path separators can never reach the
        // file name.
        var safe = deviceId.Replace("-", "", StringComparison.Ordinal);
        if (safe.Length == 0 || safe.Any(character => !Uri.IsHexDigit(character)))
            throw new InvalidOperationException("Некорректный device_id для E2EE-хранилища");
        return Path.Combine(_directory, safe + ".bin");
    }

    private static void EnsureWindows()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("E2EE Windows-клиента требует DPAPI");
    }

    private static byte[] Protect(byte[] plaintext) => Transform(plaintext, protect: true);
    private static byte[] Unprotect(byte[] ciphertext) => Transform(ciphertext, protect: false);

    private static byte[] Transform(byte[] input, bool protect)
    {
        // Pinning keeps the garbage collector from moving the arrays while DPAPI reads through the
        // raw pointers.
        var inputHandle = GCHandle.Alloc(input, GCHandleType.Pinned);
        var entropyHandle = GCHandle.Alloc(Entropy, GCHandleType.Pinned);
        var inputBlob = new DataBlob(input.Length, inputHandle.AddrOfPinnedObject());
        var entropyBlob = new DataBlob(Entropy.Length, entropyHandle.AddrOfPinnedObject());
        var output = new DataBlob();
        try
        {
            // Flags of 0 and no prompt use the default DPAPI scope, which ties the data to the
            // current Windows user.
            var ok = protect
                ? CryptProtectData(ref inputBlob, null, ref entropyBlob, nint.Zero, nint.Zero, 0, out output)
                : CryptUnprotectData(ref inputBlob, nint.Zero, ref entropyBlob, nint.Zero, nint.Zero, 0, out output);
            // GetLastWin32Error returns DPAPI's error code because both imports declare
            // SetLastError.
            if (!ok) throw new InvalidOperationException($"DPAPI не обработал E2EE-state: Win32 {Marshal.GetLastWin32Error()}");
            var bytes = new byte[output.Length];
            // DPAPI allocates the output buffer, so it is copied into a managed array before being
            // released with LocalFree.
            Marshal.Copy(output.Data, bytes, 0, bytes.Length);
            return bytes;
        }
        finally
        {
            if (output.Data != nint.Zero) LocalFree(output.Data);
            entropyHandle.Free();
            inputHandle.Free();
        }
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, ref DataBlob entropy,
        nint reserved, nint prompt, uint flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob input, nint description, ref DataBlob entropy,
        nint reserved, nint prompt, uint flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint value);

    /// <summary>
    /// Mirrors the Win32 DATA_BLOB layout: a byte count followed by a pointer to the bytes.
    /// </summary>
    private struct DataBlob
    {
        public int Length;
        public nint Data;
        public DataBlob(int length, nint data) { Length = length; Data = data; }
    }
}

/// <summary>
/// The shape written to disk by CryptoStore; Version must stay 1 for Restore to accept the file.
/// </summary>
internal sealed class CryptoPersistentState
{
    public int Version { get; set; } = 1;
    public string StateBase64 { get; set; } = "";
    /// <summary>
    /// Keyed by "client:{clientMsgId}" for messages encrypted here and "server:{messageId}" for
    /// decrypted ones.
    /// </summary>
    public Dictionary<string, CryptoMessageRecord> Messages { get; set; } = [];
    /// <summary>
    /// Per chat id, the device list last approved, sorted by user id then device id.
    /// </summary>
    public Dictionary<string, List<CryptoDirectoryEntry>> Directories { get; set; } = [];
}
