// Stand-in for an external telemetry ("ExT") device: sends the JSON DCP-config command and binary
// sample-group packets to an ExternalTelemetry car on 127.0.0.1, over UDP or TCP. Wire format:
// "DC" + compact UTF-8 JSON + '\n'; "SG" + u16 group + u16 size + payload + end mark (0xFE) + 0x0A.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Stubs;

public sealed class ExtSender : IDisposable
{
    readonly Socket Socket;

    public ExtSender(int port, bool tcp)
    {
        Socket = tcp ? new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) : new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        Socket.Connect(new IPEndPoint(IPAddress.Loopback, port));
    }

    public void SendDcpConfig(string json) => Send(Encoding.UTF8.GetBytes("DC" + json + "\n"));

    public void SendSampleGroup(ushort group, byte[] payload, byte endMark = 0xFE)
    {
        var packet = new byte[8 + payload.Length];
        Encoding.ASCII.GetBytes("SG").CopyTo(packet, 0);
        BitConverter.GetBytes(group).CopyTo(packet, 2);
        BitConverter.GetBytes((ushort)payload.Length).CopyTo(packet, 4);
        payload.CopyTo(packet, 6);
        packet[6 + payload.Length] = endMark;
        packet[7 + payload.Length] = 0x0A;
        Send(packet);
    }

    public void Send(byte[] bytes) => Socket.Send(bytes);

    public void Dispose() => Socket.Dispose();
}
