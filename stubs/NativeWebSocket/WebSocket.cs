// Stand-in for the NativeWebSocket Unity package (2.x API), written from the client's calls and
// built over System.Net.WebSockets.ClientWebSocket. Received frames and socket events are queued
// and handed over on the caller's thread by DispatchMessageQueue().
using System.Collections.Concurrent;
using System.Net.WebSockets;

namespace NativeWebSocket
{
    public delegate void WebSocketOpenEventHandler();
    public delegate void WebSocketMessageEventHandler(byte[] data);
    public delegate void WebSocketErrorEventHandler(string errorMsg);
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    public enum WebSocketState { Connecting, Open, Closing, Closed }

    /// <summary>Close codes (RFC 6455); any other code the peer sends is kept as its number.</summary>
    public enum WebSocketCloseCode
    {
        NotSet = 0,
        Normal = 1000,
        Away = 1001,
        ProtocolError = 1002,
        Abnormal = 1006,
        PolicyViolation = 1008,
        ServerError = 1011,
    }

    public interface IWebSocket
    {
        event WebSocketOpenEventHandler OnOpen;
        event WebSocketMessageEventHandler OnMessage;
        event WebSocketErrorEventHandler OnError;
        event WebSocketCloseEventHandler OnClose;
        WebSocketState State { get; }
        Task Connect();
        Task Close(WebSocketCloseCode code = WebSocketCloseCode.Normal, string reason = null);
        Task Send(byte[] bytes);
    }

    public class WebSocket : IWebSocket
    {
        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        private readonly Uri uri;
        private readonly Dictionary<string, string> headers;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        private readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();
        private readonly TaskCompletionSource closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        private ClientWebSocket socket;

        public WebSocket(string url, Dictionary<string, string> headers = null)
        {
            // Any URL that parses is accepted here, while the NativeWebSocket constructor throws
            // ArgumentException for a scheme other than ws or wss.
            uri = new Uri(url);
            this.headers = headers ?? new Dictionary<string, string>();
        }

        public WebSocketState State
        {
            get
            {
                switch (socket?.State)
                {
                    case System.Net.WebSockets.WebSocketState.Connecting: return WebSocketState.Connecting;
                    case System.Net.WebSockets.WebSocketState.Open: return WebSocketState.Open;
                    case System.Net.WebSockets.WebSocketState.CloseSent:
                    case System.Net.WebSockets.WebSocketState.CloseReceived: return WebSocketState.Closing;
                    default: return WebSocketState.Closed;
                }
            }
        }

        /// <summary>Connects, then receives until the socket closes; the task ends with the connection.</summary>
        public async Task Connect()
        {
            var closeCode = WebSocketCloseCode.Abnormal;
            try
            {
                socket = new ClientWebSocket();
                foreach (var header in headers) socket.Options.SetRequestHeader(header.Key, header.Value);
                await socket.ConnectAsync(uri, cancellation.Token).ConfigureAwait(false);
                // OnOpen, and below it OnError and OnClose, wait in the queue like received
                // messages, so none of them fires until DispatchMessageQueue runs; NativeWebSocket
                // raises these three directly and queues only the messages.
                queue.Enqueue(() => OnOpen?.Invoke());
                closeCode = await Receive().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                var message = e is OperationCanceledException ? "connection cancelled" : e.Message;
                queue.Enqueue(() => OnError?.Invoke(message));
            }
            finally
            {
                var code = closeCode;
                queue.Enqueue(() => OnClose?.Invoke(code));
                socket?.Dispose();
                closed.TrySetResult();
            }
        }

        private async Task<WebSocketCloseCode> Receive()
        {
            var buffer = new byte[8192];
            using var frame = new MemoryStream();
            while (socket.State == System.Net.WebSockets.WebSocketState.Open
                || socket.State == System.Net.WebSockets.WebSocketState.CloseSent)
            {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellation.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure,
                            result.CloseStatusDescription, CancellationToken.None).ConfigureAwait(false);
                    return result.CloseStatus.HasValue ? (WebSocketCloseCode)(int)result.CloseStatus.Value : WebSocketCloseCode.NotSet;
                }
                frame.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                var data = frame.ToArray();
                frame.SetLength(0);
                queue.Enqueue(() => OnMessage?.Invoke(data));
            }
            return socket.CloseStatus.HasValue ? (WebSocketCloseCode)(int)socket.CloseStatus.Value : WebSocketCloseCode.Abnormal;
        }

        public async Task Send(byte[] bytes)
        {
            await sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                if (State != WebSocketState.Open) return;
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Binary, true, cancellation.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                queue.Enqueue(() => OnError?.Invoke(e.Message));
            }
            finally { sendLock.Release(); }
        }

        /// <summary>Sends the close frame and waits for the peer's answer; OnClose follows through the queue.</summary>
        public async Task Close(WebSocketCloseCode code = WebSocketCloseCode.Normal, string reason = null)
        {
            if (State != WebSocketState.Open) return;
            try
            {
                await socket.CloseOutputAsync((WebSocketCloseStatus)(int)code, reason, CancellationToken.None).ConfigureAwait(false);
                await closed.Task.ConfigureAwait(false);
            }
            catch (Exception e)
            {
                queue.Enqueue(() => OnError?.Invoke(e.Message));
            }
        }

        /// <summary>Stops a connection still being made (or a running one) without a close handshake.</summary>
        public void CancelConnection() => cancellation.Cancel();

        /// <summary>Raises the queued events on the calling thread, in the order they came.</summary>
        public void DispatchMessageQueue()
        {
            while (queue.TryDequeue(out var raise)) raise();
        }
    }
}
