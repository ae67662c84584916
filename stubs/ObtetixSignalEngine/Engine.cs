// Plain stand-in for the native Signal engine: the six operations that CryptoEngine calls through
// NativeSignalEngine, with real encryption from the base class library (an ECDH P-256 identity key per
// state, HKDF-SHA256 and AES-256-GCM to each recipient's identity key) and no ratchet. State is an opaque base64 JSON blob.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ObtetixSignalEngine;

public static class Engine
{
    /// <summary>How many one-time prekeys the server should hold for this device.</summary>
    private const int PreKeyTarget = 20;

    public static JsonNode? Run(string operation, JsonObject request) => operation switch
    {
        "create_state" => Save(CreateState()),
        "local_bundle" => LocalBundle(request),
        "accept_identity" => AcceptIdentity(request),
        "needs_pre_key" => !Sessions(Load(request)).ContainsKey(Address(request, "user_id", "signal_device_id")),
        "encrypt_fanout" => EncryptFanout(request),
        "decrypt" => Decrypt(request),
        _ => throw new InvalidOperationException($"unknown operation '{operation}'")
    };

    private static JsonObject CreateState()
    {
        using var identity = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var state = new JsonObject
        {
            ["identity"] = Convert.ToBase64String(identity.ExportPkcs8PrivateKey()),
            ["registration_id"] = RandomNumberGenerator.GetInt32(1, 16380),
            ["next_key_id"] = 1,
            ["identities"] = new JsonObject(),
            ["sessions"] = new JsonObject()
        };
        state["signed_pre_key"] = SignedPreKey(state, identity);
        // This is a second P-256 ECDH key, made like the signed prekey. libsignal's Kyber prekey
        // holds a Kyber KEM key instead.
        state["kyber_pre_key"] = SignedPreKey(state, identity);
        return state;
    }

    private static JsonObject LocalBundle(JsonObject request)
    {
        var state = Load(request);
        using var identity = Identity(state);
        var serverCount = Required(request, "server_pre_key_count").GetValue<int>();
        var oneTime = new JsonArray();
        for (var count = serverCount; count < PreKeyTarget; count++)
        {
            using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            oneTime.Add((JsonNode)new JsonObject { ["key_id"] = NextKeyId(state), ["public_key"] = PublicKey(key) });
        }

        var identityKey = PublicKey(identity);
        return Operation(state, new JsonObject
        {
            ["version"] = 1,
            ["registration_id"] = state["registration_id"]!.GetValue<int>(),
            ["identity_key"] = identityKey,
            ["identity_fingerprint"] = Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(identityKey))).ToLowerInvariant(),
            ["signed_pre_key"] = state["signed_pre_key"]!.DeepClone(),
            ["kyber_pre_key"] = state["kyber_pre_key"]!.DeepClone(),
            ["one_time_pre_keys"] = oneTime
        });
    }

    private static string AcceptIdentity(JsonObject request)
    {
        var state = Load(request);
        var address = Address(request, "user_id", "signal_device_id");
        var identityKey = Text(request, "identity_key");
        if ((string?)state["identities"]![address] != identityKey)
        {
            // A new identity starts a new session.
            state["identities"]![address] = identityKey;
            Sessions(state).Remove(address);
        }
        return Save(state);
    }

    private static JsonObject EncryptFanout(JsonObject request)
    {
        var state = Load(request);
        using var identity = Identity(state);
        var sender = $"{Text(request, "local_user_id")}:{Required(request, "local_signal_device_id")}";
        var plaintext = Encoding.UTF8.GetBytes(Text(request, "plaintext"));
        var envelopes = new JsonArray();
        foreach (var device in Required(request, "remote_devices").AsArray().OfType<JsonObject>())
        {
            var address = Address(device, "user_id", "signal_device_id");
            var identityKey = Text(device, "identity_key");
            Trust(state, address, identityKey);
            var recipientDeviceId = Text(device, "device_id");
            var opensSession = !Sessions(state).ContainsKey(address);
            var sealedMessage = Seal(identity, identityKey, $"{sender}>{recipientDeviceId}", plaintext);
            if (opensSession)
            {
                sealedMessage["identity_key"] = PublicKey(identity);
                sealedMessage["pre_key_id"] = device["one_time_pre_key"]?["key_id"]?.DeepClone();
                Sessions(state)[address] = true;
            }
            envelopes.Add((JsonNode)new JsonObject
            {
                ["recipient_device_id"] = recipientDeviceId,
                ["message_type"] = opensSession ? 3 : 2,
                ["ciphertext"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(sealedMessage.ToJsonString()))
            });
        }
        return Operation(state, new JsonObject { ["envelopes"] = envelopes });
    }

    private static JsonObject Decrypt(JsonObject request)
    {
        var state = Load(request);
        using var identity = Identity(state);
        var envelope = Required(request, "envelope").AsObject();
        var address = Address(envelope, "sender_id", "sender_signal_device_id");
        var sealedMessage = JsonNode.Parse(Convert.FromBase64String(Text(envelope, "ciphertext")))!.AsObject();
        string identityKey;
        if (Required(envelope, "message_type").GetValue<int>() == 3)
        {
            identityKey = Text(sealedMessage, "identity_key");
            Trust(state, address, identityKey);
            // This stub stores no one-time prekeys, so the pre_key_id in the message is never
            // looked up or removed. libsignal removes that prekey once a prekey message decrypts.
            Sessions(state)[address] = true;
        }
        else
        {
            identityKey = (string?)state["identities"]![address]
                ?? throw new InvalidOperationException($"no session with {address}");
        }

        var payload = Open(identity, identityKey, $"{address}>{Text(envelope, "recipient_device_id")}", sealedMessage);
        var message = JsonNode.Parse(payload)!.AsObject();
        return Operation(state, new JsonObject
        {
            ["text"] = Text(message, "text"),
            ["client_msg_id"] = (string?)message["client_msg_id"] ?? ""
        });
    }

    private static JsonObject Seal(ECDiffieHellman identity, string remoteIdentityKey, string context, byte[] plaintext)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = new byte[plaintext.Length + 16];
        using (var aes = new AesGcm(MessageKey(identity, remoteIdentityKey, context), 16))
        {
            aes.Encrypt(nonce, plaintext, data.AsSpan(0, plaintext.Length), data.AsSpan(plaintext.Length),
                Encoding.UTF8.GetBytes(context));
        }
        return new JsonObject { ["v"] = 1, ["nonce"] = Convert.ToBase64String(nonce), ["data"] = Convert.ToBase64String(data) };
    }

    private static byte[] Open(ECDiffieHellman identity, string remoteIdentityKey, string context, JsonObject sealedMessage)
    {
        var nonce = Convert.FromBase64String(Text(sealedMessage, "nonce"));
        var data = Convert.FromBase64String(Text(sealedMessage, "data"));
        if (data.Length < 16) throw new InvalidOperationException("ciphertext is too short");
        var plaintext = new byte[data.Length - 16];
        using var aes = new AesGcm(MessageKey(identity, remoteIdentityKey, context), 16);
        aes.Decrypt(nonce, data.AsSpan(0, plaintext.Length), data.AsSpan(plaintext.Length), plaintext,
            Encoding.UTF8.GetBytes(context));
        return plaintext;
    }

    /// <summary>HKDF-SHA256 of the two identity keys' ECDH secret, bound to sender and recipient.</summary>
    private static byte[] MessageKey(ECDiffieHellman identity, string remoteIdentityKey, string context)
    {
        using var remote = ECDiffieHellman.Create();
        remote.ImportSubjectPublicKeyInfo(Convert.FromBase64String(remoteIdentityKey), out _);
        var secret = identity.DeriveRawSecretAgreement(remote.PublicKey);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 32, info: Encoding.UTF8.GetBytes(context));
    }

    private static void Trust(JsonObject state, string address, string identityKey)
    {
        var known = (string?)state["identities"]![address];
        if (known is not null && known != identityKey)
        {
            throw new InvalidOperationException($"identity key of {address} changed and was not accepted");
        }
        state["identities"]![address] = identityKey;
    }

    private static JsonObject SignedPreKey(JsonObject state, ECDiffieHellman identity)
    {
        using var key = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        using var signer = ECDsa.Create(identity.ExportParameters(true));
        var publicKey = PublicKey(key);
        return new JsonObject
        {
            ["key_id"] = NextKeyId(state),
            ["public_key"] = publicKey,
            ["signature"] = Convert.ToBase64String(signer.SignData(Convert.FromBase64String(publicKey), HashAlgorithmName.SHA256))
        };
    }

    private static int NextKeyId(JsonObject state)
    {
        var id = state["next_key_id"]!.GetValue<int>();
        state["next_key_id"] = id + 1;
        return id;
    }

    private static ECDiffieHellman Identity(JsonObject state)
    {
        var identity = ECDiffieHellman.Create();
        identity.ImportPkcs8PrivateKey(Convert.FromBase64String(Text(state, "identity")), out _);
        return identity;
    }

    private static string PublicKey(ECDiffieHellman key) => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    private static JsonObject Sessions(JsonObject state) => state["sessions"]!.AsObject();

    private static string Address(JsonObject value, string user, string device) => $"{Text(value, user)}:{Required(value, device)}";

    private static JsonNode Required(JsonObject value, string name) =>
        value[name] ?? throw new InvalidOperationException($"'{name}' is required");

    private static string Text(JsonObject value, string name) =>
        (string?)Required(value, name) ?? throw new InvalidOperationException($"'{name}' is required");

    private static JsonObject Load(JsonObject request)
    {
        try
        {
            return JsonNode.Parse(Convert.FromBase64String(Text(request, "state")))!.AsObject();
        }
        catch (FormatException)
        {
            throw new InvalidOperationException("state is not a state of this engine");
        }
    }

    private static string Save(JsonObject state) => Convert.ToBase64String(Encoding.UTF8.GetBytes(state.ToJsonString()));

    private static JsonObject Operation(JsonObject state, JsonNode value) =>
        new() { ["state_base64"] = Save(state), ["value"] = value };
}
