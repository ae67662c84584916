/*
 * Exercises the native signal engine through NativeSignalEngine.Call, which takes an operation
 * name and an anonymous argument object and returns a typed result. Engine state is an opaque
 * base64 string. Operations that change it return a new StateBase64, which the test must carry
 * into later calls so that sessions and used keys persist. One test uses CryptoEngine.Provisional
 * to check pre-key top-up.
 */
namespace Obtetix.Windows.Tests;

public sealed class SignalEngineTests
{
    private readonly NativeSignalEngine _native = new();

    [Fact]
    public async Task ProvisionalEngineGivesBundleAndTopsUpOnlyMissingPreKeys()
    {
        // As StartQrAsync calls it.
        var engine = CryptoEngine.Provisional();
        var bundle = await engine.LocalBundleAsync(0);

        Assert.NotEmpty(bundle.IdentityKey);
        Assert.NotEmpty(bundle.IdentityFingerprint);
        Assert.NotEmpty(bundle.SignedPreKey.Signature);
        Assert.NotEmpty(bundle.KyberPreKey.PublicKey);
        Assert.NotEmpty(bundle.OneTimePreKeys);
        Assert.Equal(bundle.OneTimePreKeys.Length, bundle.OneTimePreKeys.Select(key => key.KeyId).Distinct().Count());

        // The argument is how many one-time pre-keys the server already holds, so only the
        // shortfall is returned: with N keys, asking with N gives none and with N-1 gives exactly
        // one, while the identity key stays the same.
        var full = await engine.LocalBundleAsync(bundle.OneTimePreKeys.Length);
        Assert.Empty(full.OneTimePreKeys);
        Assert.Equal(bundle.IdentityKey, full.IdentityKey);
        Assert.Single((await engine.LocalBundleAsync(bundle.OneTimePreKeys.Length - 1)).OneTimePreKeys);
    }

    [Fact]
    public void RefusedOperationBecomesInvalidOperationWithEngineText()
    {
        // The engine's refusal text becomes the exception message unchanged.
        var error = Assert.Throws<InvalidOperationException>(() => _native.Call<string>("no_such_operation", new { }));
        Assert.Equal("unknown operation 'no_such_operation'", error.Message);
    }

    [Fact]
    public void FanoutOpensSessionThenUsesItAndRecipientReadsPayload()
    {
        var alice = _native.Call<string>("create_state", new { });
        var bob = _native.Call<string>("create_state", new { });
        var bobBundle = _native.Call<StateOperation<LocalPublicBundle>>("local_bundle", new { state = bob, serverPreKeyCount = 0 });
        // local_bundle returns updated state, and keeping it lets bob's later decrypt find the
        // pre-keys it generated.
        bob = bobBundle.StateBase64;
        var remote = new RemotePublicBundle(1, "bob", "bob-device", 1, bobBundle.Value.RegistrationId, bobBundle.Value.IdentityKey,
            bobBundle.Value.SignedPreKey, bobBundle.Value.KyberPreKey, bobBundle.Value.OneTimePreKeys[0]);

        Assert.True(_native.Call<bool>("needs_pre_key", new { state = alice, userId = "bob", signalDeviceId = 1 }));
        // These local functions capture alice and bob and reassign them after each call, so every
        // send and read builds on the state left by the previous one.
        CryptoEnvelope Send(string text)
        {
            var fanout = _native.Call<StateOperation<FanoutValue>>("encrypt_fanout", new
            {
                state = alice, localUserId = "alice", localSignalDeviceId = 2, remoteDevices = new[] { remote },
                plaintext = $$"""{"v":1,"client_msg_id":"m-{{text}}","text":"{{text}}"}"""
            });
            alice = fanout.StateBase64;
            return Assert.Single(fanout.Value.Envelopes);
        }
        DecryptedValue Read(CryptoEnvelope envelope, string recipientDeviceId = "bob-device")
        {
            var read = _native.Call<StateOperation<DecryptedValue>>("decrypt", new
            {
                state = bob, localUserId = "bob", localSignalDeviceId = 1,
                envelope = new
                {
                    senderId = "alice", senderSignalDeviceId = 2, senderDeviceId = "alice-device", recipientDeviceId,
                    chatId = "chat", messageType = envelope.MessageType, ciphertext = envelope.Ciphertext
                }
            });
            bob = read.StateBase64;
            return read.Value;
        }

        var first = Send("hello");
        // The first message sets up the session, so its type differs from the type 2 used once
        // needs_pre_key turns false.
        Assert.Equal((3, "bob-device"), (first.MessageType, first.RecipientDeviceId));
        Assert.False(_native.Call<bool>("needs_pre_key", new { state = alice, userId = "bob", signalDeviceId = 1 }));
        Assert.Equal(new DecryptedValue("hello", "m-hello"), Read(first));

        var second = Send("again");
        Assert.Equal(2, second.MessageType);
        // Read throws before reassigning bob, so the next Read with the right device still uses
        // unchanged state.
        Assert.Throws<InvalidOperationException>(() => Read(second, "other-device"));
        Assert.Equal("again", Read(second).Text);
    }
}
