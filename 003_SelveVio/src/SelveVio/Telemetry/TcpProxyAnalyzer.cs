using System;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace SelveVio.Telemetry
{
    class TcpProxyAnalyzer : IStreamAnalyzer
    {
        private CarImpl CarImpl;
        private TcpClient TcpClient;
        private CancellationTokenSource CancelSource = new CancellationTokenSource();
        private string Hostname;
        private int Port;
        private Task ReceiveTask;

        public TcpProxyAnalyzer(CarImpl carImpl)
        {
            CarImpl = carImpl;
            var match = Regex.Match(CarImpl.IniFolder, @"^tcp://(?<hostname>[^:]*):(?<port>\d{1,5})$");
            // Without a match no loop starts, TcpClient stays null, and AppendBytes forwards
            // nothing.
            if (match.Success)
            {
                Hostname = match.Groups["hostname"].Value;
                Port = int.Parse(match.Groups["port"].Value);
                ReceiveTask = ReceiveLoop(CancelSource.Token);
            }
        }

        public void Dispose()
        {
            // Disposing the client first breaks any pending connect or read before the loop is
            // cancelled and awaited.
            TcpClient?.Dispose();
            CancelSource.Cancel();
            ReceiveTask?.Wait();
            TcpClient = null;
        }


        private async Task ReceiveLoop(CancellationToken cancelToken)
        {
            byte[] buffer = new byte[2048];
            while (!cancelToken.IsCancellationRequested)
            {
                try
                {
                    using var tcpClient = new TcpClient();
                    {
                        // A failed attempt throws into the catch below, which logs it; the outer
                        // loop then tries again with a new client.
                        while (!tcpClient.Connected)
                            await tcpClient.ConnectAsync(Hostname, Port).ConfigureAwait(false);

                        TcpClient = tcpClient;
                        while (TcpClient.Connected)
                        {
                            var bytesRead = await TcpClient.GetStream().ReadAsync(buffer, 0, buffer.Length, cancelToken).ConfigureAwait(false);
                            // Zero bytes means the server closed the connection; the outer loop
                            // then reconnects.
                            if (bytesRead == 0)
                                break;
                        }
                    }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (Exception e)
                {
                    System.Logging.Write(e);
                }
                finally
                {
                    TcpClient?.Dispose();
                    TcpClient = null;
                }
            }
        }


        // this function is only defined for an emty interface reason, because we get appended bytes via NetServer's thread
        void IStreamAnalyzer.Reset() { }

        public void AppendBytes(Span<byte> bytes)
        {
            try
            {
                TcpClient?.GetStream().Write(bytes);
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // The connection closed or was disposed under the write: the bytes are dropped too.
            }
        }
    }
}
