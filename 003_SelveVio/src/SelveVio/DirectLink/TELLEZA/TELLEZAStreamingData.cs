/*
 * Handles TELLEZA messages. Streaming data is only forwarded to the car's subscribers. A
 * configuration message first stores a binary configuration and its hex identifier on the car. In
 * both cases the car record is found or created by name through UpdateCarDictionary.
 */
using System;
using System.Globalization;
using System.Text.Json.Serialization;

namespace SelveVio.DirectLink.TELLEZA
{
    internal class TELLEZAStreamData : DirectLinkStreamingData
    {
        internal override void OnReceived(WebSocketClient webSocketClient, WebSocketClient.MessageEventArgs messageEventArgs)
        {
            var carInfo = webSocketClient.UpdateCarDictionary<TELLEZACarInfo>(Name);
            carInfo.OnMessageReceived(messageEventArgs);
        }
    }

    internal class TELLEZADcpConfig : DirectLinkDcpConfig
    {
        public string DcpIdent { get; set; }
        public byte[] Payload { get; set; }

        internal override void OnReceived(WebSocketClient webSocketClient, WebSocketClient.MessageEventArgs messageEventArgs)
        {
            var car = webSocketClient.UpdateCarDictionary<TELLEZACarInfo>(Name);

            // An empty identifier or payload is only logged. The car keeps whatever configuration
            // it had, and subscribers are still notified.
            if (DcpIdent.IsEmpty() || Payload is null || Payload.Length == 0)
            {
                Logging.Write($"{car.Name} -  TELLEZADcpConfig received, but empty (Identifier {DcpIdent}, Payload: {Payload?.Length ?? -1} bytes)", ConsoleColor.Red);
            }
            else
            {
                // A non-hex identifier throws here before anything is logged.
                car.SetDcpConfig(ulong.Parse(DcpIdent, NumberStyles.HexNumber), Payload);
                Logging.Write(car.Name + " -  TELLEZADcpConfig received (Identifier: " + DcpIdent + ")", ConsoleColor.Green);
            }

            car.OnMessageReceived(messageEventArgs);
        }
    }

    internal class TELLEZACarInfo : WebSocketClient.CarInfo
    {
        private ulong DcpIdent { get; set; }
        private byte[] DcpConfig { get; set; }
        /// <summary>
        /// Returns the stored configuration only when the requested identifier equals the stored
        /// one and data exists, and null otherwise. Locking on the instance keeps the identifier
        /// and data from being read while SetDcpConfig is halfway through an update.
        /// </summary>
        public byte[] GetDcpConfig(ulong dcpIdent)
        {
            lock (this)
            {
                return (dcpIdent == DcpIdent && DcpConfig != null && DcpConfig.Length > 0) ? DcpConfig : null;
            }
        }

        public void SetDcpConfig(ulong dcpIdent, byte[] dcpConfig)
        {
            lock (this)
            {
                DcpIdent = dcpIdent;
                DcpConfig = dcpConfig;
            }
        }

        public override CarType Type => CarType.TELLEZA;
    }
}
