/*
 * Receives telemetry through either a UDP receiver or a direct-link receiver, chosen each time the
 * decoder starts, and feeds it to the DLSDecoder base. Whenever the base reports a new active
 * stream, it replaces the TELLEZAStream, starts recording and notifies the car. ChunkProcessed
 * counts processed and lost packets, and UpdateStatistics turns each stream's packet counter into
 * a rolling per-second average. Changing the listen address or port while started stops and
 * restarts the receiver.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using System;

using Ixdalin.Tools;

using SelveVio.DirectLink;
using SelveVio.DLS;
using SelveVio.Receiver;
using System.Threading;

namespace SelveVio.TELLEZA
{
    internal class TELLEZADecoder : DLSDecoder, IDirectLinkDataSource
    {
        public TELLEZADecoder(TELLEZACar car)
        {
            this.Car = car;
            this.ListenOnIP = "0.0.0.0"; // ANY
            this._StreamTimeout = TimeSpan.Zero; // Disabled
        }

        private TELLEZACar Car;
        internal TELLEZAStream Stream;

        #region External control
        internal void Start()
        {
            IsStarted = true;
            OnStart();
        }

        internal Task Stop()
        {
            // The stop work runs on the thread pool, and IsStarted is cleared only after OnStop
            // has finished.
            return Task.Run(() =>
            {
                OnStop();
                IsStarted = false;
                CurrentDatarate = 0;
                PacketAverage.Clear();
            });
        }

        internal void Dispose()
        {
        }
        #endregion

        #region Internal interface
        internal bool IsStarted { get; private set; }
        internal bool ReceptionIsActive => Receiver != null;
        private RollingAverage PacketAverage = new RollingAverage(5 /*rollingSeconds*/);
        internal int PacketsPerSecond => this.PacketAverage.AveragePerSec;

        internal void UpdateStatistics()
        {
            var stream = Stream;
            // Interlocked.Exchange reads the stream's counter and resets it to 0 in one atomic
            // step, so each push holds only the packets counted since the previous call. When
            // there is no stream, 0 is pushed.
            var packetCntInSec = stream == null ? 0 : Interlocked.Exchange(ref stream.PacketCount, 0);
            this.PacketAverage.Push(packetCntInSec);
        }

        internal override IRawDataSource RawDataSource => this.Receiver;
        internal TELLEZAReceiver Receiver { get; private set; }
        internal ushort ListenOnPort { get => _ListenOnPort; set => ApplyPropertyValue(ref _ListenOnPort, value); }
        internal string ListenOnIP { get => _ListenOnIP; set => ApplyPropertyValue(ref _ListenOnIP, value); }

        internal int UdpPacketCount;
        internal int UdpPacketLostCount;

        private ushort _ListenOnPort;
        private string _ListenOnIP = "0.0.0.0";

        /// <summary>
        /// A null or empty value, or none set, selects a StreamConfigs folder under the system temp path instead.
        /// </summary>
        internal string StreamConfigFolder { get => string.IsNullOrEmpty(_StreamConfigFolder) ? Path.Combine(Path.GetTempPath(), "StreamConfigs") : _StreamConfigFolder; set => _StreamConfigFolder = value; }
        private string _StreamConfigFolder;
        #endregion

        #region override
        private protected override bool OnStart()
        {
            this.UdpPacketCount = 0;
            this.UdpPacketLostCount = 0;

            // Direct link is chosen whenever DirectLink_Name is not empty. The UDP receiver is
            // given a 1 MiB size argument along with the listen address.
            if (IsDirectLink) this.Receiver = new TELLEZAReceiverDirectLink(this, 500, DirectLink_Name, DirectLink_Region, DirectLink_Token);
            else this.Receiver = new TELLEZAReceiverUDP(500, 1024 * 1024, ListenOnIP, ListenOnPort);
            // If the receiver fails to open, it is dropped and the base start is skipped, so
            // ReceptionIsActive stays false.
            if (!this.Receiver.Open(this))
            {
                this.Receiver = null;
                return false;
            }
            return base.OnStart();
        }

        private protected override void OnStop()
        {
            if (this.Receiver != null)
            {
                // Close is called only on a receiver that is open, and the receiver is dropped
                // either way.
                if (this.Receiver.IsOpened) this.Receiver.Close();
                this.Receiver = null;
            }

            System.Logging.Write($"Decoder statistics - UDP packets processed: {this.UdpPacketCount}", false);
            System.Logging.Write($"Decoder statistics - UDP packets lost:      {this.UdpPacketLostCount}", false);
            base.OnStop();
            // The stream is disposed after the base stop, and clearing it makes
            // StreamDcpIdent-style lookups through Stream return nothing.
            this.Stream?.Dispose();
            this.Stream = null;
        }

        protected override DecodedStream GetStream(uint streamIdent, ulong dcpIdent) //override this part to fix the stream ident
        { return base.GetStream(1, dcpIdent); }


        private protected override void AfterActiveStreamChanged(DecodedStream prevStream)
        {
            base.AfterActiveStreamChanged(prevStream);
            if (ActiveStream != null)
            {
                // The recording of a previous stream ends before the new one replaces it.
                this.Stream?.Dispose();
                // The old stream is disposed before the new one is created. Recording begins
                // before the car raises its BeginRecording event.
                this.Stream = new TELLEZAStream(this.Car, ActiveStream as DLSStream);
                this.Stream.BeginRecording();
                this.Car.OnBeginRecording();
            }
        }

        /// <summary>
        /// The DCP identifier is written in uppercase hex, so 0x1A2B gives "1A2B.bmsdcp" inside the
        /// stream config folder.
        /// </summary>
        internal override string GetDcpFilename(ulong dcpIdent) { return Path.Combine(StreamConfigFolder, $"{dcpIdent:X}.bmsdcp"); }

        internal override byte[] GetDcpConfig(ulong dcpIdent)
        {
            if (Receiver is TELLEZAReceiverDirectLink directRec)
            {
                // A configuration from the direct-link car info is preferred, and a null result
                // falls back to the base lookup.
                byte[] config = directRec?.CarInfo.GetDcpConfig(dcpIdent);
                if (config != null) return config;
            }

            return base.GetDcpConfig(dcpIdent);
        }
        #endregion

        #region IDirectLinkDataSource
        WebSocketClient IDirectLinkDataSource.WebSocketClient => (Receiver as TELLEZAReceiverDirectLink)?.WebSocketClient;

        string IDirectLinkDataSource.Name { get => DirectLink_Name; set => DirectLink_Name = value; }
        string IDirectLinkDataSource.Region { get => DirectLink_Region; set => DirectLink_Region = value; }
        string IDirectLinkDataSource.Token { get => DirectLink_Token; set => DirectLink_Token = value; }
        int IDirectLinkDataSource.BytesPerSecond => CurrentDatarate;
        #endregion
        #region direct link
        internal string DirectLink_Name {  get; set; }
        internal string DirectLink_Region { get; set; }
        internal string DirectLink_Token {  get; set; }
        #endregion

        private void ApplyPropertyValue<T>(ref T member, T value)
        {
            // Setting a value equal to the current one does nothing, not even a restart.
            if (member.Equals(value)) return;
            // While started, changing the value restarts the receiver so the new address is used.
            if (IsStarted == false) { member = value; return; }
            // The receiver is stopped before the new value is stored and started again afterwards,
            // so it never runs with a mix of old and new settings.
            OnStop();
            member = value;
            OnStart();
        }

        internal bool IsDirectLink => !DirectLink_Name.IsEmpty();

        internal ulong StreamDcpIdent => CurrentStream?.DcpIdent ?? 0;
        /// <summary>
        /// Reports Idle when there is no current stream.
        /// </summary>
        internal DecoderState StreamState => CurrentStream?.CurrentState ?? DecoderState.Idle;

        internal override void ChunkProcessed(bool packetLost)
        {
            // Interlocked keeps both counters correct if chunks are reported from more than one
            // thread.
            if (packetLost)
                Interlocked.Increment(ref this.UdpPacketLostCount);
            else
                Interlocked.Increment(ref this.UdpPacketCount);
                
        }
    }
}
