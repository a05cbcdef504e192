// Stand-in for the DirectLink cloud (a relay server elsewhere): a loopback WebSocket server at
// {Url}/api/{Token}/client_connect that greets, sends the JSON messages given for the token, forwards later
// messages and closes a second connection with the same token (TokenInUse).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class DirectLinkCloudStandIn : IDisposable
    {
        readonly TcpListener Listener = new(IPAddress.Loopback, 0);
        readonly CancellationTokenSource Cancel = new();
        readonly ConcurrentDictionary<string, WebSocket> Connections = new();
        readonly ConcurrentDictionary<string, List<string>> Messages = new();
        readonly SemaphoreSlim SendLock = new(1);
        public string Url { get; }
        public int ConnectCount;

        public DirectLinkCloudStandIn()
        {
            Listener.Start();
            Url = $"ws://127.0.0.1:{((IPEndPoint)Listener.LocalEndpoint).Port}";
            _ = AcceptLoop();
        }

        /// <summary>Messages sent after the greeting on every connection of the token.</summary>
        public void AddMessages(string token, params string[] messages) => Messages.GetOrAdd(token, _ => new()).AddRange(messages);

        public static string TelemetryStreamingData(string name, byte[] payload) => Json("TelemetryStreamingData", new { Name = name, Payload = payload });
        public static string IniFileTransfer(string name, string ini) => Json("IniFileTransfer", new { Name = name, Payload = ini });
        public static string TELLEZAStreamData(string name, byte[] payload) => Json("TELLEZAStreamData", new { Name = name, Payload = payload });
        public static string TELLEZADcpConfig(string name, ulong dcpIdent, byte[] payload) => Json("TELLEZADcpConfig", new { Name = name, DcpIdent = dcpIdent.ToString("X"), Payload = payload });
        static string Json(string type, object value) => JsonSerializer.Serialize(new Dictionary<string, object> { [type] = value });

        public bool IsConnected(string token) => Connections.TryGetValue(token, out var ws) && ws.State == WebSocketState.Open;

        public async Task SendAsync(string token, string message)
        {
            if (!Connections.TryGetValue(token, out var ws))
                return;
            await SendLock.WaitAsync();
            try { await ws.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, Cancel.Token); }
            finally { SendLock.Release(); }
        }

        /// <summary>Drops the token's connection without a close handshake (a lost connection).</summary>
        public void Abort(string token)
        {
            if (Connections.TryRemove(token, out var ws))
                ws.Abort();
        }

        async Task AcceptLoop()
        {
            while (!Cancel.IsCancellationRequested)
            {
                try { _ = Serve(await Listener.AcceptTcpClientAsync(Cancel.Token)); }
                catch { return; }
            }
        }

        async Task Serve(TcpClient tcp)
        {
            using var _ = tcp;
            var stream = tcp.GetStream();
            var request = new StringBuilder();
            var one = new byte[1];
            while (!request.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, Cancel.Token) == 1)
                request.Append((char)one[0]);
            var path = Regex.Match(request.ToString(), @"^GET /api/(?<token>[^/ ]+)/client_connect ");
            var key = Regex.Match(request.ToString(), @"Sec-WebSocket-Key:\s*(\S+)", RegexOptions.IgnoreCase).Groups[1].Value;
            if (!path.Success)
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            using var ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
            var token = path.Groups["token"].Value;
            Interlocked.Increment(ref ConnectCount);
            if (IsConnected(token))
            {
                // The token is in use by another client.
                await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "Token in use", Cancel.Token);
                await Task.Delay(500);
                return;
            }
            Connections[token] = ws;
            try
            {
                await SendAsync(token, "Welcome to the server");
                foreach (var message in Messages.GetValueOrDefault(token, new()).ToArray())
                    await SendAsync(token, message);
                var buffer = new byte[4096];
                while (ws.State == WebSocketState.Open)
                    if ((await ws.ReceiveAsync(buffer, Cancel.Token)).MessageType == WebSocketMessageType.Close)
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, Cancel.Token);
            }
            catch { }
            finally { Connections.TryRemove(new KeyValuePair<string, WebSocket>(token, ws)); }
        }

        public void Dispose()
        {
            Cancel.Cancel();
            Listener.Stop();
            foreach (var ws in Connections.Values) ws.Abort();
        }
    }
}
