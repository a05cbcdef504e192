using System;
using SelveVio.DirectLink;
using SelveVio.DirectLink.TELLEZA;
using SelveVio.Receiver;

namespace SelveVio.TELLEZA
{
    /// <summary>
    /// Passes the chunks of a Receiver.SocketReceiver on to the decoder (SelveVio.IRawDataSink) and
    /// shows the receiver's header values as SelveVio.IRawDataSource.
    /// </summary>
    internal abstract class TELLEZAReceiver : IRawDataSource, Receiver.IRawDataSink
    {
        private protected readonly SocketReceiver Source;
        private protected IRawDataSink Sink;

        private protected TELLEZAReceiver(int maxChunkQueueSize, int receiveBufferSize)
        {
            Source = new SocketReceiver(maxChunkQueueSize, receiveBufferSize);
        }

        internal abstract bool Open(IRawDataSink rawDataSink);
        internal virtual bool IsOpened => Source.IsOpened;
        internal virtual void Close() => Source.Close();

        public ulong CurrentDCPIdent => Source.CurrentDCPIdent;
        public uint CurrentStreamIdent => Source.CurrentStreamIdent;
        public ByteOrder CurrentByteOrder => Source.CurrentByteOrder;
        public MethodKind CurrentMethod => Source.CurrentMethod;
        public uint CurrentOuting => Source.CurrentOuting;
        public uint CurrentLap => Source.CurrentLap;
        public uint LapTriggerTimeStamp => Source.LapTriggerTimeStamp;
        public uint ChunkTimeStamp => Source.ChunkTimeStamp;
        public uint CurrentUserOuting => Source.CurrentUserOuting;
        public uint CurrentUserLap => Source.CurrentUserLap;

        /// <summary>
        /// Sink is only set by Open, so chunks must not arrive before it. Byte counting comes
        /// before the chunk is handed on.
        /// </summary>
        void Receiver.IRawDataSink.ChunkReceived(Receiver.IRawDataSource source, Span<byte> chunk)
        {
            Sink.BytesReceived(chunk.Length);
            Sink.ChunkReceived(chunk);
        }

        void Receiver.IRawDataSink.BlockReceived(Receiver.IRawDataSource source, in Span<byte> data) => Sink.BlockReceived(data);

        // The flag reports lost data (a dropped datagram or an unfinished partitioned block).
        void Receiver.IRawDataSink.ChunkProcessed(Receiver.IRawDataSource source, bool packetLost) => Sink.ChunkProcessed(packetLost);
    }

    internal class TELLEZAReceiverUDP : TELLEZAReceiver
    {
        private readonly string ListenOnIP;
        private readonly ushort ListenOnPort;

        internal TELLEZAReceiverUDP(int maxChunkQueueSize, int receiveBufferSize, string listenOnIP, ushort listenOnPort) : base(maxChunkQueueSize, receiveBufferSize)
        {
            ListenOnIP = listenOnIP;
            ListenOnPort = listenOnPort;
        }

        internal override bool Open(IRawDataSink rawDataSink)
        {
            Sink = rawDataSink;
            return Source.Open(this, ListenOnIP, ListenOnPort);
        }
    }

    /// <summary>
    /// Takes the chunks from the TELLEZAStreamData messages of the car's cloud link.
    /// </summary>
    internal class TELLEZAReceiverDirectLink : TELLEZAReceiver
    {
        private readonly string Name, Region, Token;
        internal WebSocketClient WebSocketClient { get; private set; }
        internal TELLEZACarInfo CarInfo { get; private set; }

        /// <summary>
        /// The receive buffer size is 0 because the chunks come from the messages through
        /// ProcessChunk, not from a socket read here.
        /// </summary>
        internal TELLEZAReceiverDirectLink(TELLEZADecoder decoder, int maxChunkQueueSize, string name, string region, string token) : base(maxChunkQueueSize, 0)
        {
            Name = name;
            Region = region;
            Token = token;
        }

        /// <summary>
        /// Opened means Open has run and Close has not; it does not reflect the state of the web
        /// socket link.
        /// </summary>
        internal override bool IsOpened => CarInfo != null;

        internal override bool Open(IRawDataSink rawDataSink)
        {
            Sink = rawDataSink;
            // Open returns true as soon as the car's messages are subscribed; the link state is
            // not checked here.
            WebSocketClient = WebSocketClient.Start(Region, Token);
            CarInfo = WebSocketClient.UpdateCarDictionary<TELLEZACarInfo>(Name);
            CarInfo.MessageReceived += CarInfo_MessageReceived;
            return true;
        }

        internal override void Close()
        {
            // Close only detaches from the car's messages; IsOpened is false afterwards.
            if (CarInfo != null)
                CarInfo.MessageReceived -= CarInfo_MessageReceived;
            CarInfo = null;
        }

        private void CarInfo_MessageReceived(object sender, WebSocketClient.MessageEventArgs e)
        {
            // Other messages and empty payloads are ignored. The lock serialises ProcessChunk when
            // messages arrive on several threads.
            if (e.JsonObject is TELLEZAStreamData data && data.Payload != null)
                lock (this)
                    Source.ProcessChunk(this, data.Payload);
        }
    }
}
