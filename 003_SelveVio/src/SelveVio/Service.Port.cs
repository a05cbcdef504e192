using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Ixdalin.Tools;
using SelveVio.Sessions;

namespace SelveVio;

// Server port: discovery requests and sending WDS packets (UDP and the clients' TCP sessions)
public partial class Service
{
    internal enum eCarProtocolType : ushort
    {
        VIRTUAL = 2,
    }

    // Ends the client sessions when the service stops
    internal CancellationToken StopToken => CancelSource?.Token ?? CancellationToken.None;

    private void ProcessServiceRequest(UdpClient udpClient, UdpReceiveResult message)
    {
        using (var reader = new DataStreamReader(message.Buffer))
        {
            var header = reader.Header;
            switch (header.Cmd)
            {
                case WDSCommand.WDS_ClientInfo:
                case WDSCommand.WDS_ClientInfoV3:
                {
                    var clientInfo = new tClientInfo();
                    clientInfo.Read(reader, header.Version);

                    // A client outside the permitted networks is listed as host but gets no answer
                    var permitted = IsClientEndpointPermitted(udpClient, message.RemoteEndPoint, out var serverIP);
                    ClientHost.Seen(clientInfo, message.RemoteEndPoint, permitted);
                    if (!permitted)
                        return;

                    var port = clientInfo.ClientBCastPort != 0 ? clientInfo.ClientBCastPort : message.RemoteEndPoint.Port;
                    SendServerInfo(udpClient.Client, serverIP, new IPEndPoint(message.RemoteEndPoint.Address, port));
                    break;
                }

                default:
                    Logging.Write($"Service port: unexpected command {header.Cmd} from {message.RemoteEndPoint}", ConsoleColor.Yellow);
                    break;
            }
        }
    }

    internal bool SendWDSPacket(Socket socket, EndPoint endPoint, byte[] buffer, [CallerMemberName] string callerName = "")
    {
        try
        {
            return socket.SendTo(buffer, endPoint) == buffer.Length;
        }
        catch (SocketException ex)
        {
            Logging.Write($"{callerName}: sending WDS packet to {endPoint} failed", ex, false);
            throw;
        }
    }

    internal bool SendWDSPacket(ClientSession clientSession, byte[] buffer)
    {
        try
        {
            // One packet at a time per session, so packets of several senders do not interleave
            lock (clientSession)
                return clientSession.TcpClient.Client.Send(buffer) == buffer.Length;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }
}
