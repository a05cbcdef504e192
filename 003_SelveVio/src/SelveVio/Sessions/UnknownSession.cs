using System.Net;
using System.Net.Sockets;
using Ixdalin.Tools;

namespace SelveVio.Sessions;

/// <summary>
/// A freshly accepted TCP connection: its first packet decides the kind of session.
/// </summary>
internal class UnknownSession(Service service, TcpClient tcpClient)
{
    internal async Task RunAsync()
    {
        try
        {
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(service.StopToken);
            // The first packet must arrive within KeepAliveTimeout, or the read is cancelled and
            // the connection is dropped.
            cancel.CancelAfter(ClientSession.KeepAliveTimeout);
            var packet = await ClientSession.ReadPacketAsync(tcpClient.GetStream(), cancel.Token).ConfigureAwait(false);
            if (packet != null)
            {
                using var reader = new DataStreamReader(packet);
                if (reader.Header.Cmd is WDSCommand.WDS_ClientInfo or WDSCommand.WDS_ClientInfoV3)
                {
                    var clientInfo = new tClientInfo();
                    clientInfo.Read(reader, reader.Header.Version);

                    // Only clients the network settings permit get a session
                    var remote = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
                    var network = AppSettings.Default.Network;
                    // Either check permits the client. The host is recorded even when it is
                    // refused, with ClientEndpointValidUtc at MinValue.
                    var permitted = network.IsClientEndpointValid(remote.Address, out _) || network.IsGrantedSubnet(remote.Address);
                    var clientHost = ClientHost.Seen(clientInfo, remote, permitted);
                    if (permitted)
                    {
                        // The session disposes the TcpClient itself when it ends, so the return
                        // skips the Dispose below.
                        await new ClientSession(service, tcpClient, clientInfo, clientHost).RunAsync().ConfigureAwait(false);
                        return;
                    }
                }
                else
                    Logging.Write($"Client session: unexpected first command {reader.Header.Cmd} from {tcpClient.Client.RemoteEndPoint}", ConsoleColor.Yellow);
            }
        }
        catch (Exception ex)
        {
            Logging.Write("Client session start failed", ex, false);
        }
        // Reached for refused clients, unexpected first commands, closed connections and failures.
        tcpClient.Dispose();
    }
}
