using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Ixdalin.Tools;

namespace SelveVio.Sessions;

/// <summary>
/// One client's TCP session: car subscription (with the car's signature when it is protected), DCP info,
/// repeat data and channel pages on request, keep-alive. Live car data goes to its UDP endpoint.
/// </summary>
public class ClientSession
{
    // A session that receives nothing for this long is closed
    internal static TimeSpan KeepAliveTimeout = TimeSpan.FromSeconds(30);

    private readonly Service Service;

    internal IWdsCar WdsCar { get; private set; }
    public ICar Car => WdsCar;
    internal TcpClient TcpClient { get; }
    internal EndPoint UdpEndPoint { get; }
    internal EndPoint BcastEndPoint { get; }
    public string ClientName { get; }
    public ClientHost ClientHost { get; }
    public IPEndPoint TcpEndpoint { get; }

    internal ClientSession(Service service, TcpClient tcpClient, tClientInfo clientInfo, ClientHost clientHost)
    {
        Service = service;
        TcpClient = tcpClient;
        ClientName = clientInfo.ClientName;
        ClientHost = clientHost;
        TcpEndpoint = (IPEndPoint)tcpClient.Client.RemoteEndPoint;
        // Live data goes to the UDP port the client announced, at the address of its TCP peer.
        UdpEndPoint = new IPEndPoint(TcpEndpoint.Address, clientInfo.ClientUdpPort);

        // A multicasting client gets the live data on the broadcast address of the interface it connected to
        if (clientInfo.isMulticasting)
        {
            var localAddress = ((IPEndPoint)tcpClient.Client.LocalEndPoint).Address;
            // BcastEndPoint stays null when the local address of the connection is not among the
            // configured IPv4 addresses, or the client is not multicasting.
            var unicast = AppSettings.Default.Network.IPv4Addresses.FirstOrDefault(a => a.Address.Equals(localAddress));
            if (unicast != null)
                BcastEndPoint = new IPEndPoint(unicast.GetBroadcastAddress(), clientInfo.ClientUdpPort);
        }
    }

    internal async Task RunAsync()
    {
        lock (Service.ClientSessions)
            Service.ClientSessions.Add(this);
        // ClientHost.ClientSessions is guarded by the ClientHosts lock, the same one Cleanup holds
        // while IsOffline reads the session count.
        lock (ClientHost.ClientHosts)
            ClientHost.ClientSessions.Add(this);
        Logging.Write($"Client session started: {ClientName} ({ClientHost.FullAppName}) {TcpEndpoint}", ConsoleColor.Green);
        try
        {
            using var cancel = CancellationTokenSource.CreateLinkedTokenSource(Service.StopToken);
            var stream = TcpClient.GetStream();
            while (true)
            {
                // CancelAfter restarts the timer on every packet, so the timeout applies to each
                // gap between packets, not to the whole session. Stopping the service cancels
                // through the linked token.
                cancel.CancelAfter(KeepAliveTimeout);
                var packet = await ReadPacketAsync(stream, cancel.Token).ConfigureAwait(false);
                if (packet == null)
                    break;
                // Every packet counts as a sign of life, keeping the host online while the session
                // runs.
                ClientHost.Touch();
                Process(packet);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or IOException or SocketException or ObjectDisposedException)
        { }
        catch (Exception ex)
        {
            // Cancellation, timeout, I/O and socket errors and disposal end the session silently;
            // only other exceptions are logged.
            Logging.Write($"Client session {ClientName} {TcpEndpoint}", ex, false);
        }
        finally
        {
            // Removal and disposal run on every way out, including timeouts and failed packets.
            lock (Service.ClientSessions)
                Service.ClientSessions.Remove(this);
            lock (ClientHost.ClientHosts)
                ClientHost.ClientSessions.Remove(this);
            TcpClient.Dispose();
            Logging.Write($"Client session ended: {ClientName} {TcpEndpoint}", ConsoleColor.Yellow);
        }
    }

    private void Process(byte[] packet)
    {
        using var reader = new DataStreamReader(packet);
        var header = reader.Header;
        // Unknown commands are ignored. Of the car messages, only Subscribe is acted on.
        switch (header.Cmd)
        {
            case WDSCommand.WDS_CarMsg:
            {
                var carMsg = new tCarMsg();
                carMsg.Read(reader, header.Version);
                if (carMsg.Msg == eCarMsg.Subscribe)
                    Subscribe(carMsg.CarId, reader);
                break;
            }

            case WDSCommand.WDS_DCPInfo:
            {
                var dcpInfo = new tDcpInfo();
                dcpInfo.Read(reader, header.Version);
                Service.SendDcpInfo(GetCar(dcpInfo.CarId), dcpInfo.CarId, this);
                break;
            }

            case WDSCommand.WDS_RepeatData:
            {
                var repeatData = new tRepeatData();
                repeatData.Read(reader, header.Version);
                // Requests for an unknown car id are ignored, as are channel pages below.
                GetCar(repeatData.CarId)?.RepeatData(this, repeatData);
                break;
            }

            case WDSCommand.WDS_ChannelDataPage:
            {
                var request = new tChannelDataPage();
                request.Read(reader, header.Version);
                var car = GetCar(request.CarId);
                if (car == null)
                    break;
                // Answer: the request followed by the channel's raw samples LocalStart..LocalEnd
                using var stream = new DataStreamWriter(car.ActualProtection);
                request.Write(stream);
                car.ChannelData(stream, request);
                Service.SendWDSPacket(this, stream.GetBuffer());
                break;
            }
        }
    }

    private IWdsCar GetCar(ushort carId) => Service.Config.Cars.GetCar(carId);

    /// <summary>
    /// Selects the car to stream (an unknown id ends streaming). A protected car needs its signature
    /// after the message (length, data), answered by SignatureAccepted or SignatureRejected.
    /// </summary>
    private void Subscribe(ushort carId, DataStreamReader reader)
    {
        var car = GetCar(carId);
        if (car?.ActualProtection?.Enabled == true)
        {
            var stream = reader.BaseStream;
            // The signature is an Int32 length followed by that many bytes. With fewer than four
            // bytes left it is empty. It must match the car's protection data byte for byte.
            var signature = stream.Length - stream.Position >= sizeof(int) ? reader.ReadBytes(reader.ReadInt32()) : [];
            var accepted = signature.AsSpan().SequenceEqual(car.ActualProtection.Data);
            Service.SendCarMsg(this, car, accepted ? eCarMsg.SignatureAccepted : eCarMsg.SignatureRejected);
            // A rejected signature returns before WdsCar is set, so an earlier subscription keeps
            // streaming.
            if (!accepted)
                return;
        }
        // An unknown id leaves WdsCar null, which ends the streaming.
        WdsCar = car;
        Service.SendDcpInfo(car, carId, this);
    }

    /// <summary>
    /// Reads one packet (tPacketHeader and payload); null when the connection was closed.
    /// </summary>
    internal static async Task<byte[]> ReadPacketAsync(Stream stream, CancellationToken cancelToken)
    {
        var header = new byte[tPacketHeader.StructSize];
        // With throwOnEndOfStream false, a stream closed before a full header yields fewer bytes,
        // and this is reported as null rather than thrown.
        if (await stream.ReadAtLeastAsync(header, header.Length, false, cancelToken).ConfigureAwait(false) < header.Length)
            return null;
        // The header's Size includes the header. Max keeps the buffer at least header-sized: a
        // Size of 0 gives a header-only packet and an empty payload read.
        var packet = new byte[Math.Max(MemoryMarshal.Read<tPacketHeader>(header).Size, (uint)header.Length)];
        header.CopyTo(packet, 0);
        // A stream closed mid-payload throws EndOfStreamException, an IOException, which RunAsync
        // treats as an ordinary end.
        await stream.ReadExactlyAsync(packet.AsMemory(header.Length), cancelToken).ConfigureAwait(false);
        return packet;
    }
}
