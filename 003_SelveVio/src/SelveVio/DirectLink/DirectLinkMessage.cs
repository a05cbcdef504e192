/*
 * Base types for JSON messages from the direct-link service: each names a car and handles itself
 * in OnReceived; streaming messages add a byte payload, and configuration messages share their own
 * base.
 */
using Ixdalin.Types.DCP;
using System.Net.Sockets;
using System.Text.Json.Serialization;
using SelveVio.Settings;
using static SelveVio.DirectLink.WebSocketClient;

namespace SelveVio.DirectLink
{
    internal abstract class DirectLinkMessage : IJsonObject
    {
        public string Name { get; set; }
        internal abstract void OnReceived(WebSocketClient webSocketClient, MessageEventArgs messageEventArgs);
    }

    internal abstract class DirectLinkStreamingData : DirectLinkMessage
    {
        public byte[] Payload { get; set; }
    }

    internal abstract class DirectLinkDcpConfig : DirectLinkMessage { }
}
