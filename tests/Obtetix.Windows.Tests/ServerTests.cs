/*
 * Exercises the client library end to end against the in-process server shared by the class. It
 * covers QR linking, contact sync and chats, encrypted envelopes with receipts, a full call
 * between two sockets with a busy third party, and device revocation. Most tests link fresh
 * random-phone users, so their chats and call histories start empty. Socket checks wait with
 * Eventually.True because events arrive asynchronously.
 */
namespace Obtetix.Windows.Tests;

public sealed class ServerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Syncs the other user as a contact, then creates the chat with them and returns its id.
    /// </summary>
    private static async Task<string> ChatAsync(Linked from, Linked to)
    {
        await from.Api.SyncContactAsync(from.Token, to.User.Phone, "Собеседник");
        return await from.Api.CreateChatAsync(from.Token, to.User.Id);
    }

    /// <summary>Proves that both sockets are registered: typing from one reaches the other.</summary>
    private static async Task PingAsync(Peer from, Peer to, string chatId)
    {
        // Used before placing calls, so no call signal is sent before the receiving socket is
        // known to the server.
        await from.Realtime.TypingAsync(chatId);
        await Eventually.True(() => to.Received("typing").Any(item => item.ChatId == chatId && item.UserId == from.Device.User.Id), "typing");
    }

    /// <summary>
    /// Linking twice with the same phone joins the same user and gives the new device the next
    /// Signal device id; the first device starts with a stock of one-time prekeys.
    /// </summary>
    [Fact]
    public async Task QrLoginApprovedByPhoneGivesSessionForMeAndCryptoDevice()
    {
        var device = await server.LinkAsync("+79990001111", "Анна");

        Assert.Equal(("+79990001111", "Анна"), (device.User.Phone, device.User.Name));
        Assert.Equal(device.User, await device.Api.MeAsync(device.Token));
        var crypto = await device.Api.CryptoDeviceAsync(device.Token);
        Assert.Equal((device.DeviceId, device.SignalDeviceId), (crypto.DeviceId, crypto.SignalDeviceId));
        Assert.True(crypto.OneTimePreKeyCount > 0);

        var second = await server.LinkAsync("+79990001111");
        Assert.Equal(device.User.Id, second.User.Id);
        Assert.Equal(device.SignalDeviceId + 1, second.SignalDeviceId);
    }

    /// <summary>
    /// A phone with no account lists as an unregistered contact. Creating the chat from the other
    /// side returns the same chat id. A new chat lists with no last message and an empty first page
    /// with no cursor.
    /// </summary>
    [Fact]
    public async Task ContactSyncedByPhoneOpensChatThatIsListedWithEmptyPage()
    {
        var anna = await server.LinkAsync();
        var boris = await server.LinkAsync(name: "Борис");
        await anna.Api.SyncContactAsync(anna.Token, "+70000000000", "Нет в сети");
        var chatId = await ChatAsync(anna, boris);

        var contacts = await anna.Api.ContactsAsync(anna.Token);
        var registered = Assert.Single(contacts, contact => contact.Phone == boris.User.Phone);
        Assert.Equal((true, boris.User.Id, "Собеседник"), (registered.IsRegistered, registered.UserId, registered.Name));
        Assert.False(Assert.Single(contacts, contact => contact.Phone == "+70000000000").IsRegistered);

        Assert.Equal(chatId, await boris.Api.CreateChatAsync(boris.Token, anna.User.Id));
        var chat = Assert.Single(await anna.Api.ChatsAsync(anna.Token));
        Assert.Equal((chatId, boris.User.Id, "Борис"), (chat.ChatId, chat.OtherUser.Id, chat.OtherUser.Name));
        Assert.Null(chat.LastMessage);
        // An empty cursor asks for the first page.
        var page = await anna.Api.MessagesAsync(anna.Token, chatId, "");
        Assert.Equal((0, null), (page.Messages.Length, page.NextCursor));
    }

    [Fact]
    public async Task EnvelopeReachesRecipientAckDeliversAndStaleDeviceSetIsRefused()
    {
        var anna = await server.LinkAsync();
        var boris = await server.LinkAsync();
        var chatId = await ChatAsync(anna, boris);
        await using var annaSocket = await Peer.ConnectAsync(anna);
        await using var borisSocket = await Peer.ConnectAsync(boris);

        // As LoadEncryptionBundlesAsync asks: the directory, then a reserved prekey for a new session.
        var keysBefore = (await boris.Api.CryptoDeviceAsync(boris.Token)).OneTimePreKeyCount;
        // With no device ids, the bundle directory lists the recipient device without handing out
        // a one-time prekey. Naming the device reserves one, which lowers the recipient's count by
        // exactly one.
        Assert.Null(Assert.Single(await anna.Api.CryptoBundlesAsync(anna.Token, chatId, [])).OneTimePreKey);
        var bundle = Assert.Single(await anna.Api.CryptoBundlesAsync(anna.Token, chatId, [boris.DeviceId]));
        Assert.Equal((boris.DeviceId, boris.SignalDeviceId), (bundle.DeviceId, bundle.SignalDeviceId));
        Assert.NotNull(bundle.OneTimePreKey);
        Assert.Equal(keysBefore - 1, (await boris.Api.CryptoDeviceAsync(boris.Token)).OneTimePreKeyCount);

        // The envelope targets the recipient device with message type 3 and an opaque ciphertext;
        // the recipient receives these values unchanged along with the sender's user and device
        // identity.
        Assert.True(await annaSocket.Realtime.SendE2EEMessageAsync(chatId, "m-1", [new CryptoEnvelope(bundle.DeviceId, 3, "c2VhbGVk")]));
        await Eventually.True(() => borisSocket.Received("message.e2ee").Length == 1, "message.e2ee");
        var message = borisSocket.Received("message.e2ee")[0];
        Assert.Equal((chatId, "m-1", anna.User.Id, anna.DeviceId, anna.SignalDeviceId, boris.DeviceId, 3, "c2VhbGVk"),
            (message.ChatId, message.ClientMsgId, message.SenderId, message.SenderDeviceId, message.SenderSignalDeviceId,
                message.RecipientDeviceId, message.MessageType, message.Ciphertext));
        // The sender gets a sent receipt pairing the server message id with its own client id. The
        // recipient's ack then produces a second, delivered receipt and marks the stored message
        // delivered.
        var sent = Assert.Single(annaSocket.Received("receipt"));
        Assert.Equal(("sent", message.MessageId, "m-1"), (sent.Status, sent.MessageId, sent.ClientMsgId));

        await borisSocket.Realtime.AckAsync(message.MessageId!);
        await Eventually.True(() => annaSocket.Received("receipt").Length == 2, "delivered receipt");
        Assert.Equal(("delivered", message.MessageId), (annaSocket.Received("receipt")[1].Status, annaSocket.Received("receipt")[1].MessageId));
        var stored = Assert.Single((await boris.Api.MessagesAsync(boris.Token, chatId, "")).Messages);
        Assert.Equal((message.MessageId, "m-1"), (stored.Id, stored.ClientMsgId));
        Assert.NotNull(stored.DeliveredAt);

        // Addressing the sender's own device instead of the recipient's current set is refused
        // with recipient_devices_changed, tied to the chat and client id. Nothing new is stored.
        await annaSocket.Realtime.SendE2EEMessageAsync(chatId, "m-2", [new CryptoEnvelope(anna.DeviceId, 3, "c2VhbGVk")]);
        await Eventually.True(() => annaSocket.Received("error").Length == 1, "error");
        var error = annaSocket.Received("error")[0];
        Assert.Equal(("recipient_devices_changed", chatId, "m-2"), (error.Code, error.ChatId, error.ClientMsgId));
        Assert.Single((await anna.Api.MessagesAsync(anna.Token, chatId, "")).Messages);
    }

    /// <summary>
    /// The third user shares a chat only with the callee and is used to call while the callee is
    /// busy.
    /// </summary>
    [Fact]
    public async Task CallPlacedAcceptedConnectedAndHungUpIsInBothHistories()
    {
        var anna = await server.LinkAsync(name: "Анна");
        var boris = await server.LinkAsync(name: "Борис");
        var vera = await server.LinkAsync(name: "Вера");
        var chatId = await ChatAsync(anna, boris);
        var busyChatId = await ChatAsync(vera, boris);
        await using var caller = await Peer.ConnectAsync(anna);
        await using var callee = await Peer.ConnectAsync(boris);
        await using var third = await Peer.ConnectAsync(vera);
        // Pinging both ways, and from the callee to the third user, confirms all three sockets are
        // registered before any call signal is sent.
        await PingAsync(caller, callee, chatId);
        await PingAsync(callee, caller, chatId);
        await PingAsync(callee, third, busyChatId);

        Assert.True(await caller.Calls.StartCallAsync(chatId, boris.User.Id, "Борис"));
        await Eventually.True(() => callee.Calls.State.Phase == CallPhase.Incoming, "incoming call");
        Assert.Equal("Анна", callee.Calls.State.PeerName);
        await Eventually.True(() => caller.Calls.State.StatusText == "Абоненту поступает вызов...", "ringing");

        // The test raises media events on each side, playing both WebRTC engines, while SDP and
        // candidates travel through the server between the two managers.
        await callee.Calls.AcceptAsync();
        await Eventually.True(() => caller.Media.Start is not null, "caller media");
        await callee.Media.Raise(CallMediaEvent.Ready(callee.Media.Start!.Key));
        await caller.Media.Raise(CallMediaEvent.Ready(caller.Media.Start!.Key));
        await caller.Media.Raise(CallMediaEvent.LocalDescription(caller.Media.Start.Key, "offer-sdp", isOffer: true));
        await Eventually.True(() => callee.Media.Calls.Contains("offer:offer-sdp"), "offer applied");
        await callee.Media.Raise(CallMediaEvent.LocalDescription(callee.Media.Start.Key, "answer-sdp", isOffer: false));
        await caller.Media.Raise(CallMediaEvent.IceCandidate(caller.Media.Start.Key, "host-candidate", "0", 0));
        await Eventually.True(() => caller.Media.Calls.Contains("answer:answer-sdp"), "answer applied");
        await Eventually.True(() => callee.Media.Calls.Contains("candidate:host-candidate"), "candidate applied");
        await caller.Media.Raise(CallMediaEvent.Connection(caller.Media.Start.Key, WebRtcConnectionState.Connected));
        await callee.Media.Raise(CallMediaEvent.Connection(callee.Media.Start.Key, WebRtcConnectionState.Connected));
        await Eventually.True(() => caller.Calls.State.Phase == CallPhase.Active && callee.Calls.State.Phase == CallPhase.Active, "both active");

        // The callee is in an active call, so the third caller gets the busy result, and that call
        // is recorded as missed in the third user's history.
        Assert.True(await third.Calls.StartCallAsync(busyChatId, boris.User.Id, "Борис"));
        await Eventually.True(() => third.Calls.State.StatusText == "Собеседник занят", "busy");

        await caller.Calls.HangupAsync();
        await Eventually.True(() => callee.Calls.State.Phase == CallPhase.Ended, "callee ended");
        Assert.Equal("Собеседник завершил звонок", callee.Calls.State.StatusText);

        // The caller sees one outgoing, completed audio call with a duration, and the callee sees
        // the same call id as incoming and completed.
        var outgoing = Assert.Single(await anna.Api.CallsAsync(anna.Token));
        var incoming = Assert.Single(await boris.Api.CallsAsync(boris.Token), call => call.CallId == outgoing.CallId);
        Assert.Equal(("outgoing", "completed", "audio", boris.User.Id), (outgoing.Direction, outgoing.Status, outgoing.MediaType, outgoing.OtherUser.Id));
        Assert.Equal(("incoming", "completed", "Анна"), (incoming.Direction, incoming.Status, incoming.OtherUser.Name));
        Assert.NotNull(outgoing.DurationSeconds);
        Assert.Equal("missed", Assert.Single(await vera.Api.CallsAsync(vera.Token)).Status);
    }

    /// <summary>
    /// Revoking a device from another device of the same user closes the revoked device's socket
    /// with the Revoked state. The revoked token then gets 401 unauthorized, and only the revoking
    /// device remains listed.
    /// </summary>
    [Fact]
    public async Task RevokedDeviceGets401AndItsSocketIsClosedAsRevoked()
    {
        var laptop = await server.LinkAsync("+79990002222");
        var desktop = await server.LinkAsync("+79990002222");
        await using var desktopSocket = await Peer.ConnectAsync(desktop);

        var devices = await laptop.Api.DevicesAsync(laptop.Token);
        Assert.Equal(2, devices.Length);
        // Only the device whose token made the request is marked current.
        Assert.True(Assert.Single(devices, device => device.Current).Id == laptop.DeviceId);

        await laptop.Api.RevokeDeviceAsync(laptop.Token, desktop.DeviceId);
        await Eventually.True(() => desktopSocket.Revoked, "revoked");
        Assert.Equal(ConnectionState.Revoked, desktopSocket.State);
        var error = await Assert.ThrowsAsync<ApiException>(() => desktop.Api.MeAsync(desktop.Token));
        Assert.Equal((401, "unauthorized"), (error.StatusCode, error.Code));
        Assert.Equal(laptop.DeviceId, Assert.Single(await laptop.Api.DevicesAsync(laptop.Token)).Id);
    }
}
