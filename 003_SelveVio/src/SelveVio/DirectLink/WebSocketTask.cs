/*
 * Keeps one WebSocket client connected in a background loop. RunClient starts RunClientAsync on
 * the thread pool. The loop connects, joins frames into whole messages and raises MessageReceived,
 * then waits ReconnectPeriod and tries again. Every state change goes through SetState, which
 * raises StateChanged only when the value changes. Stop cancels the shared token, and the loop
 * then leaves without changing the state again.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace SelveVio.DirectLink
{
    /// <summary>
    /// Runs one WebSocket client connection and connects again ReconnectPeriod ms after it is lost, until Stop.
    /// </summary>
    internal sealed class WebSocketTask
    {
        public enum eState { Stopped, Diconnected, DiconnectedByService, Connecting, Connected }

        public delegate void MessageReceivedHandler(WebSocketTask webSocketTask, ReadOnlySpan<byte> messageData);

        public string Name { get; set; }
        public int ReconnectPeriod { get; set; } = 5000;
        public eState State { get; private set; }
        public event EventHandler StateChanged;
        public event MessageReceivedHandler MessageReceived;

        private readonly CancellationTokenSource CancelSource = new();

        private void SetState(eState state)
        {
            if (State == state)
                return;
            State = state;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The task is not awaited. The loop ends only through CancelSource, so the same instance
        /// has no way to restart once Stop has run.
        /// </summary>
        public void RunClient(Uri uri) => _ = Task.Run(() => RunClientAsync(uri, CancelSource.Token));

        public void Stop()
        {
            CancelSource.Cancel();
            SetState(eState.Stopped);
        }

        private async Task RunClientAsync(Uri uri, CancellationToken cancelToken)
        {
            // The 64 KiB buffer is reused for every receive. A message larger than that arrives in
            // several parts, which are joined in the message stream below.
            var buffer = new byte[64 * 1024];
            while (!cancelToken.IsCancellationRequested)
            {
                // This is the state reported after the connection ends. It becomes
                // DiconnectedByService only when the server sends a Close frame.
                var state = eState.Diconnected;
                try
                {
                    using var webSocket = new ClientWebSocket();
                    SetState(eState.Connecting);
                    await webSocket.ConnectAsync(uri, cancelToken).ConfigureAwait(false);
                    SetState(eState.Connected);
                    Logging.Write($"DirectLink {Name}: connected", ConsoleColor.Green);
                    using var message = new MemoryStream();
                    while (webSocket.State == WebSocketState.Open)
                    {
                        var result = await webSocket.ReceiveAsync(buffer, cancelToken).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            state = eState.DiconnectedByService;
                            await webSocket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, cancelToken).ConfigureAwait(false);
                            break;
                        }
                        message.Write(buffer, 0, result.Count);
                        if (!result.EndOfMessage)
                            continue;
                        // The span points into the stream's internal buffer, which is cleared on
                        // the next line, so a handler must copy any bytes it keeps.
                        MessageReceived?.Invoke(this, message.GetBuffer().AsSpan(0, (int)message.Length));
                        message.SetLength(0);
                    }
                }
                catch (Exception ex) when (!cancelToken.IsCancellationRequested)
                {
                    Logging.Write($"DirectLink {Name}: {ex.Message}", ConsoleColor.Yellow);
                }
                catch (Exception) { }
                // After Stop this exits before SetState, so the Stopped state is not overwritten
                // by Diconnected.
                if (cancelToken.IsCancellationRequested)
                    break;
                SetState(state);
                try
                {
                    // If the delay is cancelled, the exception is swallowed and the while
                    // condition ends the loop.
                    await Task.Delay(ReconnectPeriod, cancelToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
            }
        }
    }
}
