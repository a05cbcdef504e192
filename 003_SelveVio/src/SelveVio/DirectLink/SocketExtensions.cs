/*
 * On Windows, sets the socket's SIO_UDP_CONNRESET control to zero so that connection-reset reports
 * do not fail UDP receives. On other platforms it does nothing. The UdpClient overload forwards to
 * its socket.
 */
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace SelveVio.DirectLink
{
    internal static class SocketExtensions
    {
        public static void IgnoreConnectionReset(this UdpClient udpClient)
        {
            IgnoreConnectionReset(udpClient.Client);
        }
        public static void IgnoreConnectionReset(this Socket socket)
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                const int SIO_UDP_CONNRESET = -1744830452;
                socket.IOControl(SIO_UDP_CONNRESET, BitConverter.GetBytes((uint)0), null);
            }
        }
    }

}
