/*
 * Keeps one bearer-authenticated WebSocket to the server alive and turns its messages into
 * RealtimeEvent callbacks. Connect starts RunAsync, which repeatedly opens a socket, reports state
 * through StateChanged and runs Connected. ReceiveLoopAsync then reassembles frames and awaits
 * EventReceived for each parsed message. On failure the loop waits an exponential backoff and
 * retries; it stops on user close, on cancellation, or on a policy-violation close, which raises
 * Revoked. The send methods share _socket with the loop and serialize writes through _sendGate,
 * and CloseAsync sets _closedByUser before cancelling so that the loop exits instead of
 * reconnecting.
 */
using System.IO;
using System.Net.WebSockets;
using System.Text.Json;

namespace Obtetix.Windows;

public sealed class RealtimeClient : IAsyncDisposable
{
    private readonly string _baseUrl;
    private readonly string _token;
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private CancellationTokenSource? _cts;
    private ClientWebSocket? _socket;
    private Task? _runTask;
    private bool _closedByUser;
    /// <summary>
    /// Counts consecutive failed connects and is reset to 0 on success; it chooses between
    /// Connecting and Reconnecting and sets the backoff delay.
    /// </summary>
    private int _attempt;

    public RealtimeClient(string baseUrl, string token)
    {
        _baseUrl = baseUrl;
        _token = token;
    }

    public event Action<ConnectionState>? StateChanged;
    public event Func<RealtimeEvent, Task>? EventReceived;
    public event Action? Revoked;
    public event Func<Task>? Connected;

    /// <summary>
    /// Does nothing while a loop is still running; otherwise it replaces the cancellation source
    /// and starts a fresh loop.
    /// </summary>
    public void Connect()
    {
        if (_runTask is { IsCompleted: false })
        {
            return;
        }
        _closedByUser = false;
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        _runTask = RunAsync(_cts.Token);
    }

    /// <summary>
    /// Errors from the close handshake are swallowed. The loop is awaited so no reconnect follows,
    /// and Offline is raised even if no connection ever existed.
    /// </summary>
    public async Task CloseAsync()
    {
        _closedByUser = true;
        _cts?.Cancel();
        var socket = _socket;
        _socket = null;
        if (socket?.State == WebSocketState.Open)
        {
            try
            {
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
            }
            catch
            {
            }
        }
        socket?.Dispose();
        if (_runTask is not null)
        {
            try
            {
                await _runTask;
            }
            catch (OperationCanceledException)
            {
            }
        }
        _runTask = null;
        StateChanged?.Invoke(ConnectionState.Offline);
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        _cts?.Dispose();
        _sendGate.Dispose();
    }

    /// <summary>
    /// Anonymous-object property names become the JSON keys as written. Like the other send
    /// methods, this returns false, without queuing, when no socket is open.
    /// </summary>
    public Task<bool> SendE2EEMessageAsync(
        string chatId,
        string clientMsgId,
        IReadOnlyList<CryptoEnvelope> envelopes,
        CancellationToken cancellationToken = default)
    {
        return SendAsync(new
        {
            type = "message.e2ee",
            chat_id = chatId,
            client_msg_id = clientMsgId,
            envelopes
        }, cancellationToken);
    }

    public Task<bool> AckAsync(string messageId, CancellationToken cancellationToken = default)
    {
        return SendAsync(new { type = "ack", message_id = messageId }, cancellationToken);
    }

    public Task<bool> TypingAsync(string chatId, CancellationToken cancellationToken = default)
    {
        return SendAsync(new { type = "typing", chat_id = chatId }, cancellationToken);
    }

    public Task<bool> SendCallAsync(CallSignal signal, CancellationToken cancellationToken = default)
    {
        return SendAsync(CallWireCodec.Object(signal), cancellationToken);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!_closedByUser && !cancellationToken.IsCancellationRequested)
        {
            StateChanged?.Invoke(_attempt == 0 ? ConnectionState.Connecting : ConnectionState.Reconnecting);
            using var socket = new ClientWebSocket();
            socket.Options.SetRequestHeader("Authorization", "Bearer " + _token);
            // Publishing the socket before connecting lets CloseAsync and the send methods see the
            // current socket; sends are refused until it is Open.
            _socket = socket;
            try
            {
                await socket.ConnectAsync(BuildWsUri(), cancellationToken);

                _attempt = 0;
                StateChanged?.Invoke(ConnectionState.Online);
                if (Connected is not null)
                {
                    await Connected.Invoke();
                }
                // An exception from a Connected or EventReceived handler, or from receiving, lands
                // in the bare catch below and leads to a backoff and a new socket.
                await ReceiveLoopAsync(socket, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
            }
            finally
            {
                // CloseAsync may already have cleared or replaced _socket, so it is cleared only
                // if it is still this one.
                if (ReferenceEquals(_socket, socket))
                {
                    _socket = null;
                }
            }

            if (_closedByUser || cancellationToken.IsCancellationRequested)
            {
                break;
            }
            // A server close with status PolicyViolation is reported as Revoked and ends the loop
            // without retrying.
            if (socket.CloseStatus == WebSocketCloseStatus.PolicyViolation)
            {
                StateChanged?.Invoke(ConnectionState.Revoked);
                Revoked?.Invoke();
                break;
            }

            StateChanged?.Invoke(ConnectionState.Reconnecting);
            try
            {
                // Because of the post-increment, delays run 1, 2, 4, 8 and 16 seconds, then 30
                // seconds for every later attempt.
                await Task.Delay(BackoffDelay(_attempt++), cancellationToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        // Frames are read in 8 KiB chunks and gathered until EndOfMessage. A message over 2 MiB
        // throws, which RunAsync treats as a failure and reconnects.
        const int maxMessageBytes = 2 * 1024 * 1024;
        var buffer = new byte[8192];
        using var messageBuffer = new MemoryStream();
        while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
        {
            var result = await socket.ReceiveAsync(buffer, cancellationToken);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                break;
            }

            messageBuffer.Write(buffer, 0, result.Count);
            if (messageBuffer.Length > maxMessageBytes)
            {
                throw new InvalidDataException("WebSocket-событие превышает лимит 2 MiB");
            }

            if (!result.EndOfMessage)
            {
                continue;
            }

            // GetBuffer reads the stream without copying, and SetLength(0) resets it for the next
            // message. The handler is awaited before the next receive, so events are handled one
            // at a time in arrival order.
            var payload = System.Text.Encoding.UTF8.GetString(
                messageBuffer.GetBuffer(), 0, checked((int)messageBuffer.Length));
            messageBuffer.SetLength(0);
            if (EventReceived is not null)
            {
                await EventReceived.Invoke(ParseEvent(payload));
            }
        }
    }

    private async Task<bool> SendAsync(object payload, CancellationToken cancellationToken)
    {
        var socket = _socket;
        if (socket?.State != WebSocketState.Open)
        {
            return false;
        }

        // Serialization happens outside the gate. After the gate is acquired, the socket is
        // checked again because it may have been replaced or closed while waiting. ClientWebSocket
        // allows only one send in flight, and the gate guarantees that.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await _sendGate.WaitAsync(cancellationToken);
        try
        {
            if (!ReferenceEquals(socket, _socket) || socket.State != WebSocketState.Open)
            {
                return false;
            }
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
            return true;
        }
        finally
        {
            _sendGate.Release();
        }
    }

    /// <summary>
    /// Keeps the host and port, switches to wss for an https base and to ws otherwise, sets the
    /// path to /ws, and drops any query.
    /// </summary>
    private Uri BuildWsUri()
    {
        var builder = new UriBuilder(_baseUrl)
        {
            Scheme = _baseUrl.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws",
            Path = "/ws",
            Query = string.Empty
        };
        return builder.Uri;
    }

    private static TimeSpan BackoffDelay(int attempt)
    {
        return TimeSpan.FromSeconds(Math.Min(30, Math.Pow(2, Math.Min(attempt, 5))));
    }

    /// <summary>
    /// JsonElement values are valid only while the document lives, so the event is built inside the
    /// using. Missing strings become null, and missing or non-integer numbers become 0. A
    /// non-string value makes GetString throw, and any failure yields a bad_message error event.
    /// </summary>
    private static RealtimeEvent ParseEvent(string payload)
    {
        try
        {
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            string? Value(string name) => root.TryGetProperty(name, out var value) ? value.GetString() : null;
            int Number(string name) => root.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : 0;

            var type = Value("type") ?? "error";
            return new RealtimeEvent(
                type, Value("code"), Value("error"), Value("status"), Value("chat_id"), Value("user_id"),
                Value("client_msg_id"), Value("message_id"), Value("sender_id"), Value("sender_device_id"),
                Number("sender_signal_device_id"), Value("recipient_device_id"), Number("message_type"),
                Value("ciphertext"), Value("created_at"), Value("device_id"), Value("change"),
                type.StartsWith("call.", StringComparison.Ordinal) ? CallWireCodec.ParseEvent(root) : null);
        }
        catch
        {
            return new RealtimeEvent("error", "bad_message", "Некорректное WS-событие");
        }
    }
}
