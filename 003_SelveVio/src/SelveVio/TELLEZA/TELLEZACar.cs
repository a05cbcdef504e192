/*
 * Connects one car to the service through the ICar and IWdsCar interfaces, and passes almost all
 * of the work to its TELLEZADecoder. ICar.Start and ICar.Stop do nothing unless IsRunning is true,
 * and changing IsRunning itself runs the start or stop path. UpdateStatistics reads rates from the
 * decoder and, while a receiver exists, appends a statistic block to the current stream. Data
 * requests go to the decoder's current TELLEZAStream, and cloning builds a fresh car of the same
 * runtime type and copies its configuration across.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml.Serialization;

using Ixdalin.Tools;

using SelveVio.DirectLink;
using SelveVio.Sessions;

namespace SelveVio.TELLEZA
{
    [XmlType("TELLEZACar")]
    public partial class TELLEZACar : TraceableObject, IWdsCar
    {
        #region Public interface ...
        #region IWdsCar ...

        [XmlIgnore] public Service Service { get; set; }
        [XmlIgnore] public ushort Id { get; set; }

        CarType ICar.Type => CarType.TelemetrieV2;

        bool ICar.IsStarted => CarImpl.IsStarted;

        /// <summary>
        /// The direct-link source is exposed only when a region is set, whereas the decoder treats
        /// the car as direct-link based on the name.
        /// </summary>
        public IDirectLinkDataSource DirectLinkDataSource => !DirectLinkRegion.IsEmpty() ? (IDirectLinkDataSource)CarImpl : null;

        public int SkippedPacketsPerSecond => 0;

        object ICloneable.Clone()
        {
            // Creating the clone from the runtime type means a subclass clones to its own type,
            // and the clone's constructor gives it its own new decoder.
            IWdsCar clone = Activator.CreateInstance(this.GetType()) as IWdsCar;
            clone.CopyFrom(this);
            return clone;
        }
        public TELLEZACar Clone() => (TELLEZACar)((ICloneable)this).Clone();

        void IWdsCar.CopyFrom(IWdsCar srcCar)
        {
            TELLEZACar tellezaSrcCar = srcCar as TELLEZACar;
            this.CopyFrom(tellezaSrcCar);
            // A new clone has Id 0 and so takes the source's Id, while a car that already has an
            // Id keeps it.
            if (this.Id == 0) this.Id = tellezaSrcCar.Id;
            this.Name = tellezaSrcCar.Name;
            this.ListenOnIP = tellezaSrcCar.ListenOnIP;
            this.ListenOnPort = tellezaSrcCar.ListenOnPort;
            this.DirectLinkName = tellezaSrcCar.DirectLinkName;
            this.DirectLinkRegion = tellezaSrcCar.DirectLinkRegion;
            this.DirectLinkToken = tellezaSrcCar.DirectLinkToken;
            // The list reference is assigned, so both cars share one DistSources list.
            this.DistSources = tellezaSrcCar.DistSources;
            this.Protection = tellezaSrcCar.Protection;
            this.SetupsheetFilePath = tellezaSrcCar.SetupsheetFilePath;
            // Going through the property setter also updates the decoder's StreamConfigFolder.
            this.UserConfigFolder = tellezaSrcCar.UserConfigFolder;
        }

        void IDisposable.Dispose()
        {
            CarImpl.Dispose();
        }

        void ICar.Start()
        {
            // IsRunning starts as true, so by default Start goes ahead.
            if (!IsRunning) return;
            StartImpl();
        }

        void StartImpl()
        {
            // The protection is chosen before the start message is sent and before the decoder
            // starts.
            ActualProtection = WdsCarExtensions.SelectActualProtection(this);
            Service.SendCarMsg(null, this, eCarMsg.StreamStart);
            CarImpl.Start();
        }
        Task ICar.Stop()
        {
            if (!IsRunning) return Task.CompletedTask;
            return StopImpl();
        }

        Task StopImpl()
        {
            Service.SendCarMsg(null, this, eCarMsg.StreamStop);
            // The rate counters are reset only after the decoder's stop task has finished, in its
            // continuation.
            return CarImpl.Stop().ContinueWith(t => { BytesPerSecond = 0; PacketsPerSecond = 0; });
        }

        ICarStream ICar.CurrentStream => CarImpl.Stream?.WdsCarStream;
        /// <summary>
        /// Returns tTimestamp.Zero when there is no current stream.
        /// </summary>
        tTimestamp ICar.CurrentTimestamp => CarImpl.Stream?.CurrentTimestamp ?? tTimestamp.Zero;
        #endregion

        #region IWdsCar
        void IWdsCar.UpdateStatistics()
        {
            CarImpl.UpdateStatistics();
            BytesPerSecond = CarImpl.CurrentDatarate;
            PacketsPerSecond = CarImpl.PacketsPerSecond;
            // A statistic block is appended only while the decoder has a receiver, which is after
            // a successful open.
            if (CarImpl.ReceptionIsActive) CurrentCarStream?.AppendStatisticBlock(CarImpl);
        }
        void IWdsCar.RepeatData(ClientSession clientSession, tRepeatData repeatData)
        {
            this.CurrentCarStream.RepeatData(clientSession, repeatData);
        }

        void IWdsCar.ChannelData(DataStreamWriter stream, tChannelDataPage request)
        {
            this.CurrentCarStream.ChannelData(stream, request);
        }

        bool IWdsCar.WriteDcpInfo(DataStreamWriter stream, List<DataStreamWriter> additionalWDSPackets)
        {
            // Returns false when no stream is active, so the caller gets no DCP info.
            if (this.CurrentCarStream == null) return false;
            return this.CurrentCarStream.WriteDcpInfo(stream, additionalWDSPackets);
        }
        #endregion
        #endregion

        #region Internal members ...
        [XmlIgnore] internal TELLEZAStream CurrentCarStream => CarImpl.Stream;
        internal void OnBeginRecording()
        {
            BeginRecording?.Invoke(this, EventArgs.Empty);
        }
        #endregion

        private readonly TELLEZADecoder CarImpl;
        private int _BytesPerSecond;
        [XmlIgnore] public int BytesPerSecond { get => _BytesPerSecond; internal set => SetPropertyValue(ref _BytesPerSecond, value); }
        private int _PacketsPerSecond;
        [XmlIgnore] public int PacketsPerSecond { get => _PacketsPerSecond; set => SetPropertyValue(ref _PacketsPerSecond, value); }

        private bool _IsRunning = true;
        internal bool IsRunning
        {
            get => _IsRunning;
            set
            {
                // The start or stop path runs only when SetPropertyValue returns true.
                if (SetPropertyValue(ref _IsRunning, value))
                {
                    // These calls go straight to StartImpl and StopImpl, so they skip the
                    // IsRunning checks in ICar.Start and ICar.Stop.
                    if (_IsRunning) StartImpl(); else StopImpl();
                }
            }
        }
    }
}
