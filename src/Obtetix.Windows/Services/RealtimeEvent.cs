namespace Obtetix.Windows;

/// <summary>One event received on the realtime WebSocket; call.* events carry the parsed Call.</summary>
public sealed record RealtimeEvent(
    string Type,
    string? Code = null,
    string? Error = null,
    string? Status = null,
    string? ChatId = null,
    string? UserId = null,
    string? ClientMsgId = null,
    string? MessageId = null,
    string? SenderId = null,
    string? SenderDeviceId = null,
    int SenderSignalDeviceId = 0,
    string? RecipientDeviceId = null,
    int MessageType = 0,
    string? Ciphertext = null,
    string? CreatedAt = null,
    string? DeviceId = null,
    string? Change = null,
    CallEvent? Call = null);
