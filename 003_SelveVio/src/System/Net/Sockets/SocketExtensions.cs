/*
 * Extension methods that stop a Windows UDP socket from failing receives with a connection reset;
 * on other platforms they do nothing.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace System.Net.Sockets
{
  using System;
  using System.Runtime.InteropServices;
  using System.Net.Sockets;

  static internal class SocketExtensions
  {
    private const int SIO_UDP_CONNRESET = unchecked((int)0x9800000C);

    public static void IgnoreConnectionReset(this UdpClient udpClient)
    {
      IgnoreConnectionReset(udpClient.Client);
    }

    public static void IgnoreConnectionReset(this Socket socket)
    {
      // A zero input value switches SIO_UDP_CONNRESET reporting off; no output buffer is
      // requested.
      if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        socket.IOControl(SIO_UDP_CONNRESET, BitConverter.GetBytes(0u), null);
    }
  }
}
