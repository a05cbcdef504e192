/*
 * Describes a telemetry car that XmlSerializer can save and load, and streams its recorded data to
 * disk and to clients. FM40Car forwards most settings to a CarImpl it owns. It keeps a list of
 * data sources and, on start and stop, sends connect or disconnect messages through Service.
 * CopyFrom applies another car's settings, stopping the car only when stream settings differ,
 * reconciles the data sources, and restarts if the car was running. Each WdsFM40CarStream, created
 * through the NewCarStream callback, hands recording, DCP configuration, raw packets and lap data
 * to a WdsCarStream. Each channel buffers one page of samples in memory, writes full pages to disk
 * and reads ranges back from both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using SelveVio.Sessions;
using Ixdalin.Tools;
using TelDSTClient4.Net;
using System.Linq;
using Ixdalin.DFA;
using SelveVio.DirectLink;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;

namespace SelveVio.Telemetry
{
    [XmlType("FM40Car")]
    public class FM40Car : TraceableObject, IWdsCar, IWdsCarImplCallback
    {
        /// <summary>
        /// Created in the constructor with this car as the callback; every forwarding property
        /// below relies on it, and XmlSerializer also goes through that parameterless constructor.
        /// </summary>
        readonly CarImpl CarImpl;
        List<IDataSource> DataSources => CarImpl.DataSources;

        [XmlIgnore]
        public Service Service { get; set; }

        /// <summary>
        /// Incremented for each stream created by NewCarStream, so the first stream gets 1; as a
        /// byte it wraps around after 255 in the default unchecked context.
        /// </summary>
        byte NextCarStreamId = 1;
        [XmlIgnore]
        internal WdsFM40CarStream CurrentCarStream
            => CarImpl.CarStream as WdsFM40CarStream;

        [XmlIgnore]
        public UInt16 Id { get; set; }

        [XmlAttribute]
        public string Name
        {
            get => CarImpl.Name;
            set => CarImpl.Name = value;
        }

        [XmlAttribute]
        public string ProjectKey
        {
            // Stored as a number but serialized as four uppercase hex digits, so 0x1A2 becomes
            // "01A2"; the setter parses plain hex digits and throws on text that is not hex or is
            // too large for a UInt16.
            get => CarImpl.ProjectKey.ToString("X4");
            set => CarImpl.ProjectKey = UInt16.Parse(value, System.Globalization.NumberStyles.HexNumber);
        }

        [XmlAttribute]
        [DefaultValue(StreamType.IxdalinDataStream)]
        public StreamType StreamType { get; set; }


        /// <summary>
        /// Derived, never stored: only IxdalinDataStream maps to TelemetrieV2.
        /// </summary>
        public CarType Type => StreamType == StreamType.IxdalinDataStream ? CarType.TelemetrieV2 : CarType.Unknown;

        [XmlElement]
        [DefaultValue("")]
        public string IniFolder
        {
            get => CarImpl.IniFolder;
            set => CarImpl.IniFolder = value;
        }
        [XmlAttribute]
        [DefaultValue("")]
        public string ForwardTo
        {
            get => CarImpl.ForwardTo;
            set => CarImpl.ForwardTo = value;
        }
        [XmlAttribute("AutoINI")]
        [DefaultValue(true)]
        public bool EnableAutoIniFileContent
        {
            get => CarImpl.EnableAutoIniFileContent;
            set => CarImpl.EnableAutoIniFileContent = value;
        }

        [XmlElement("Setupsheet")]
        [DefaultValue("")]
        public string SetupsheetFilePath { get; set; } = string.Empty;


        [XmlElement]
        public AppSettings.Signature Protection { get; set; } = AppSettings.Signature.Empty;
        /// <summary>
        /// XmlSerializer's ShouldSerialize convention: the Protection element is written only while
        /// it is enabled.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public bool ShouldSerializeProtection() => Protection.Enabled;

        [XmlIgnore]
        public byte[] IniFileContent
        {
            get => CarImpl.IniFileContent;
            set => CarImpl.IniFileContent = value;
        }

        [XmlIgnore]
        public bool AutoConfigured => IniFileContent != null;

        [XmlIgnore]
        public AppSettings.Signature ActualProtection { get; private set; } = AppSettings.Signature.Empty;

        /// <summary>
        /// Bridges the data source list to XmlSerializer. The getter returns a copy of the list,
        /// and the setter replaces its contents, clearing it when given null. Cast throws if an
        /// element does not implement IDataSource.
        /// </summary>
        [XmlElement("DataSource", typeof(IDataSource))]
        public object[] XmlDataSources
        {
            get
            {
                return DataSources.ToArray();
            }
            set
            {
                DataSources.Clear();
                if (value != null)
                {
                    DataSources.AddRange(value.Cast<IDataSource>());
                }
            }
        }

        /// <summary>
        /// Starts true, so until the setter runs, IsRunning only reports whether a Service is
        /// attached.
        /// </summary>
        private bool _IsRunning = true;

        public FM40Car() : base()
        {
            CarImpl = new CarImpl(this);
        }

        internal void OnBeginRecording()
        {
            BeginRecording?.Invoke(this, EventArgs.Empty);
        }

        IWdsCarStream IWdsCarImplCallback.NewCarStream()
            => new WdsFM40CarStream(this, NextCarStreamId++);

        public event EventHandler BeginRecording;

        #region Dispose
        public void Dispose()
        {
            CarImpl.Dispose();
        }
        #endregion

        public bool IsStarted => Service != null && CarImpl.IsStarted;

        /// <summary>
        /// Guarded by IsStarted, so a second call does not send another connect message or restart
        /// CarImpl.
        /// </summary>
        public void Start()
        {
            if (IsStarted)
                return;
            StartImpl();
        }
        /// <summary>
        /// Returns a completed task when nothing is running, so callers can await either way.
        /// </summary>
        public Task Stop()
        {
            if (!IsStarted)
                return Task.CompletedTask;
            return StopImpl();
        }

        ICarStream ICar.CurrentStream => CurrentCarStream?.WdsCarStream;
        tTimestamp ICar.CurrentTimestamp => CurrentCarStream?.CurrentTimestamp ?? tTimestamp.Zero;

        /// <summary>
        /// Non-null only when there is exactly one data source and it implements
        /// IDirectLinkDataSource; zero or several sources give null.
        /// </summary>
        public IDirectLinkDataSource DirectLinkDataSource
        {
            get
            {
                if (DataSources.Count != 1) return null;
                return DataSources[0] as IDirectLinkDataSource;
            }
        }

        void StartImpl()
        {
            // ActualProtection is reselected on every start, before the connect message and before
            // CarImpl starts.
            ActualProtection = WdsCarExtensions.SelectActualProtection(this);
            Service.SendCarMsg(null, this, eCarMsg.eCarMsgConnect);
            CarImpl.Start();
        }
        Task StopImpl()
        {
            Service.SendCarMsg(null, this, eCarMsg.eCarMsgDisconnect);
            return CarImpl.Stop(false);
        }

        internal bool IsRunning
        {
            get => _IsRunning && Service != null;
            // Only a real change starts or stops the car, and it calls StartImpl or StopImpl
            // directly, bypassing the IsStarted checks in Start and Stop; the task from StopImpl
            // is not awaited.
            set
            {
                if (SetPropertyValue(ref _IsRunning, value))
                {
                    if (_IsRunning)
                        StartImpl();
                    else
                        StopImpl();
                }
            }
        }

        #region Communication with Clients
        bool IWdsCar.WriteDcpInfo(DataStreamWriter stream, List<DataStreamWriter> additionalWDSPackets)
        {
            // Reports false while no stream exists, so nothing is written for a car that has not
            // yet created one.
            if (CurrentCarStream == null)
                return false;
            return CurrentCarStream.WriteDcpInfo(stream, additionalWDSPackets);
        }
        #endregion Communication with Clients

        internal override void SetOwner(ServiceConfig serviceConfig)
        {
            base.SetOwner(serviceConfig);
            // Passes the owner to each data source, each cast to TraceableObject.
            foreach (var ds in DataSources)
                (ds as TraceableObject).SetOwner(serviceConfig);
        }

        object ICloneable.Clone()
        {
            // Builds an instance of the runtime type through its parameterless constructor and
            // fills it through IWdsCar.CopyFrom, so derived types clone as themselves.
            var retval = Activator.CreateInstance(GetType()) as IWdsCar;
            retval.CopyFrom(this);
            return retval;
        }
        public FM40Car Clone() => (FM40Car)((ICloneable)this).Clone();
        void IWdsCar.CopyFrom(IWdsCar srcCar)
        {
            FM40Car lSrcCar = srcCar as FM40Car;

            // The unqualified call resolves to an inherited CopyFrom, not to this explicit
            // interface method, so it does not recurse.
            CopyFrom(lSrcCar);

            // Captured before any Stop below, so the car can be restarted at the end.
            bool lWasRunning = IsStarted;
            // An Id already set is kept; the source's Id is adopted only when this car has none
            // (0).
            if (Id == 0)
                Id = lSrcCar.Id;
            Name = lSrcCar.Name;
            // Only stream settings force a stop; a Name change alone does not. IniFileContent is
            // compared with object.Equals, which for arrays compares references, so equal bytes in
            // a different array still count as a change.
            if (ProjectKey != lSrcCar.ProjectKey ||
                EnableAutoIniFileContent != lSrcCar.EnableAutoIniFileContent ||
                StreamType != lSrcCar.StreamType ||
                IniFolder != lSrcCar.IniFolder ||
                ForwardTo != lSrcCar.ForwardTo ||
                !object.Equals(IniFileContent, lSrcCar.IniFileContent) ||
                Protection != lSrcCar.Protection ||
                SetupsheetFilePath != lSrcCar.SetupsheetFilePath)
            {
                // Blocks until the car has fully stopped before any stream setting is overwritten.
                Stop().Wait();
                ProjectKey = lSrcCar.ProjectKey;
                EnableAutoIniFileContent = lSrcCar.EnableAutoIniFileContent;
                StreamType = lSrcCar.StreamType;
                IniFolder = lSrcCar.IniFolder;
                ForwardTo = lSrcCar.ForwardTo;
                IniFileContent = lSrcCar.IniFileContent;
                Protection = lSrcCar.Protection;
                SetupsheetFilePath = lSrcCar.SetupsheetFilePath;
            }

            // First pass: drop own sources that have no IsEqual match in the source car. The
            // decrement re-checks the same index after the list shifts down; with three sources,
            // removing index 1 makes the old index 2 the new index 1.
            for (int lMyDSIdx = 0; lMyDSIdx < DataSources.Count; lMyDSIdx++)
            {
                var lMyDataSource = DataSources[lMyDSIdx];
                var lSrcDataSource = lSrcCar.DataSources.FirstOrDefault(srcds => (lMyDataSource as TraceableObject).IsEqual(srcds));
                if (lSrcDataSource == null)
                {
                    RemoveDataSourceImpl(lMyDataSource);
                    lMyDSIdx--;
                }
            }

            // Second pass: AddDataSource updates matching sources in place and creates copies of
            // the rest.
            foreach (var lDataSource in lSrcCar.DataSources)
            {
                AddDataSource(lDataSource);
            }

            // Restarts only if the car was running before and the settings change above left it
            // stopped.
            if (lWasRunning && !IsStarted)
                ((ICar)this).Start();
        }

        #region Data Sources
        public void AddDataSource(IFM40DataSource srcDataSource)
        {
            AddDataSource(srcDataSource as IDataSource);
        }

        public void RemoveDataSource(IFM40DataSource dataSource)
        {
            // Matches by IsEqual rather than by reference; when nothing matches, the call does
            // nothing.
            var lDataSource = DataSources.FirstOrDefault(dstds => (dstds as TraceableObject).IsEqual(dataSource));
            if (lDataSource != null)
                RemoveDataSourceImpl(lDataSource);
        }

        private void AddDataSource(IDataSource srcDataSource)
        {
            // ist dieser schon vorhanden?
            var lDataSource = DataSources.FirstOrDefault(dstds => (dstds as TraceableObject).IsEqual(srcDataSource));
            // Update path: copy the settings into the existing object, and restart it only if the
            // copy stopped it while the car itself is started.
            if (lDataSource != null)
            {
                // update
                bool lWasRunning = lDataSource.IsStarted;
                lDataSource.CopyFrom(srcDataSource);
                if (lWasRunning && !lDataSource.IsStarted && IsStarted)
                    lDataSource.Start(CarImpl);
            }
            else
            {
                // New path: a fresh instance of the source's runtime type is filled from it, so
                // the car never holds the caller's object. Its owner is the service config, or
                // null without a service. It starts only if the car is started.
                lDataSource = Activator.CreateInstance(srcDataSource.GetType()) as IDataSource;
                lDataSource.CopyFrom(srcDataSource);
                (lDataSource as TraceableObject).SetOwner(Service?.Config);
                DataSources.Add(lDataSource);

                if (IsStarted)
                    CarImpl.Start(lDataSource);
            }
        }

        private void RemoveDataSourceImpl(IDataSource dataSource)
        {
            // Remove returns false for a source not in the list, so only owned sources are stopped
            // and detached; Wait blocks until that source has stopped.
            if (DataSources.Remove(dataSource))
            {
                CarImpl.Stop(dataSource).Wait();
                (dataSource as TraceableObject).SetOwner(null);
            }
        }

        #endregion Data Sources

        void IWdsCar.RepeatData(ClientSession clientSession, tRepeatData repeatData)
        {
            CurrentCarStream?.RepeatData(clientSession, repeatData);
        }
        void IWdsCar.ChannelData(DataStreamWriter stream, tChannelDataPage request)
        {
            CurrentCarStream?.ChannelData(stream, request);
        }
        void IWdsCar.UpdateStatistics()
        {
            // Statistics are refreshed on every call, but a statistics block reaches the stream
            // only while reception is active and a stream exists.
            CarImpl.UpdateStatistics();

            if (CarImpl.ReceptionIsActive)
                CurrentCarStream?.AppendStatisticBlock(CarImpl);
        }
        public int PacketsPerSecond => CarImpl.BlocksPerSec;

        public int BytesPerSecond => CarImpl.BytesPerSecond;

        public int SkippedPacketsPerSecond => CarImpl.SkippedBlocksPerSec;
    }

    /// <summary>
    /// Connects the FM40 stream hooks to a WdsCarStream, which handles file storage and client
    /// traffic, and tracks the fuel value of the lap that just ended.
    /// </summary>
    internal class WdsFM40CarStream : FM40CarStream
    {
        #region Locked WdsCarStream
        /// <summary>
        /// Access goes through a SingleLock. Dispose sets it to null, and only AppendData,
        /// LoadDcpConfiguration and ChannelData check for that.
        /// </summary>
        internal WdsCarStream WdsCarStream
        {
            get => WdsCarStreamLocker.Item;
            set => WdsCarStreamLocker.Attach(value);
        }
        SingleLock<WdsCarStream> WdsCarStreamLocker = new SingleLock<WdsCarStream>();
        #endregion Locked WdsCarStream

        FM40Car Car;

        DcpConfig DcpConfigExport = new DcpConfig();
        string FailedIniFile = "";
        DataStreamWriter CarDataBufferStream;

        /// <summary>
        /// Pack = 1 removes padding, so the struct is three bytes: one for the trigger and two for
        /// the lap number.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct sLapBasedDataBlock
        {
            public byte LapTrigger;
            public ushort LapNo;
        }
        const byte PrevLapValueCount = 2;
        WdsCarStream.sPreviousLap PreviousLap = new(PrevLapValueCount);

        /// <summary>
        /// Name, Id and IniFolder are read from the car when the stream is built. The serialized
        /// DCP config is produced only when WdsCarStream asks for it, after syncing DcpConfigExport
        /// from the live DcpConfig.
        /// </summary>
        internal WdsFM40CarStream(FM40Car car, byte carStreamId) : base(car.Name, car.Id, car.IniFolder, carStreamId)
        {
            Car = car;
            WdsCarStream = new WdsCarStream(car);
            WdsCarStream.GetSerializedDcpConfig = () =>
                DcpConfigExport.SynchronizeAndSerialize(DcpConfig, DcpConfigSync);

            WdsCarStream.WriteHeaderInfo = (fileData, header) =>
            {
                header.Write(fileData, "DcpIdent", DcpIdent);
                header.Write(fileData, "DcpIni", IniFileContent);
                header.Write(fileData, "TimeFactor", TimeChannelGain);
            };
        }

        protected override void Dispose(bool disposing)
        {
            WdsCarStream = null;
        }

        private protected override Channel CreateChannel(sChannelDefinition channelDef)
            => new WdsFM40Channel(WdsCarStream, channelDef);
        private protected override Block CreateBlock()
            => new WdsFM40Block();

        /// <summary>
        /// The base recording starts first. WdsCarStream then opens its recording with the current
        /// block list, and the car's BeginRecording event fires last.
        /// </summary>
        protected override void BeginRecording()
        {
            base.BeginRecording();

            WdsCarStream.BeginRecording(CarStreamId, DcpVersion, Blocks);
            Car.OnBeginRecording();
        }
        /// <summary>
        /// Mirrors BeginRecording in reverse: WdsCarStream closes before the base ends.
        /// </summary>
        protected override void EndRecording()
        {
            WdsCarStream.EndRecording();
            base.EndRecording();
        }

        protected override bool LoadDcpConfiguration(byte[] dcpIdent, byte[] iniFileContent)
        {
            var retval = base.LoadDcpConfiguration(dcpIdent, iniFileContent);
            // After a successful load the exported config copy is refreshed; a failed load leaves
            // the last good export in place.
            if (retval)
                DcpConfigExport.CopyFrom(DcpConfig);

            // On failure, the INI content is dumped to "<FilePathBase>_dcp.tmp" once per IniFile.
            // FailedIniFile is set only after a successful write, so a failed dump is tried again
            // next time. Empty content copies the file on disk; otherwise the received bytes are
            // written. Any exception is swallowed, so the dump never changes the result.
            if (!retval &&
                WdsCarStream != null &&
                FailedIniFile != IniFile)
            {
                try
                {
                    if (iniFileContent.Length == 0)
                        File.Copy(IniFile, WdsCarStream.FilePathBase + "_dcp.tmp");
                    else
                        File.WriteAllBytes(WdsCarStream.FilePathBase + "_dcp.tmp", iniFileContent);
                    FailedIniFile = IniFile;
                }
                catch { }
            }

            return retval;
        }

        private protected override uint StoreRawPacket(uint timestamp, UInt64 distance, IBlock block)
            => WdsCarStream.StoreRawPacket(timestamp, distance, block);

        public tTimestamp CurrentTimestamp { get; set; }

        private protected override void AppendData(uint currTimeStamp, UInt64 currDistance, Block block, ReadOnlySpan<byte> blockData)
        {
            // Skips all processing once the stream has been detached by Dispose.
            if (WdsCarStream == null)
                return;

            base.AppendData(currTimeStamp, currDistance, block, blockData);

            // Converts the raw timestamp with the time channel's gain.
            CurrentTimestamp = new tTimestamp(currTimeStamp, TimeChannelGain);

            // LapData complete? => Send
            if (PreviousLap.LapData != null)
            {
                // Every Block change can affect the packet content
                // Individual block members (i.e. Consumption) are updated individually, then PreviousLap.SendIfComplete is called.

                var doSend = false;
                // While the previous lap still waits for its fuel value, a block carrying the lap
                // fuel channel supplies Consumption and lowers the wait count by one; only such an
                // update triggers SendIfComplete.
                if (PreviousLap.WaitingForLapFuel != 0 &&
                    LapFuelChannelDef != null &&
                    block.Id == LapFuelChannelDef.RecordingPidBlockNr)
                {
                    PreviousLap.LapData.Consumption = ChannelBase.GetPhysicalValue(blockData, LapFuelChannelDef);
                    PreviousLap.WaitingForLapFuel--;
                    doSend = true;
                }
                if (doSend)
                    PreviousLap.SendIfComplete(Car.Service, Car, WdsCarStream);
            }
        }

        /// <summary>
        /// Falls back to 0.001 when no time channel is defined.
        /// </summary>
        double TimeChannelGain => TimeChannelDef?.Gain ?? 0.001;

        /// <summary>
        /// Dem Auswerteprogramm eine Schwungscheibenrunde signalisieren
        /// </summary>
        protected override void AddLapTrigger(uint currTimeStamp, UInt64 LapNo)
        {
            // PreviousLap is passed by ref so WdsCarStream can replace the lap data. The callback
            // clears the fuel wait when no lap fuel channel exists, since AppendData could then
            // never supply it. The base trigger runs after the storage side.
            WdsCarStream.AddLapTrigger(
                new tTimestamp(currTimeStamp, TimeChannelGain),
                ref PreviousLap,
                0, LapNo, true,
                () =>
                {
                    if (LapFuelChannelDef == null)
                        PreviousLap.WaitingForLapFuel = 0;
                });

            base.AddLapTrigger(currTimeStamp, LapNo);
        }

        /// <summary>
        /// The buffer stream is passed by ref so WdsCarStream can create or replace it and keep it
        /// between calls.
        /// </summary>
        private protected override bool SendCarData(uint packetIndex, IBlock block, ReadOnlySpan<byte> data, SampleIndexType sampleIndex)
            => WdsCarStream.SendCarData(ref CarDataBufferStream, packetIndex, block, data, sampleIndex);

        internal bool WriteDcpInfo(DataStreamWriter stream, List<DataStreamWriter> additionalWDSPackets)
            => WdsCarStream.WriteDcpInfo(stream, additionalWDSPackets);

        internal void RepeatData(ClientSession clientSession, tRepeatData repeatData)
            => WdsCarStream.RepeatData(clientSession, repeatData);

        /// <summary>
        /// Unlike WriteDcpInfo and RepeatData, this checks for a detached stream and then returns
        /// false.
        /// </summary>
        internal bool ChannelData(DataStreamWriter stream, tChannelDataPage request)
            => WdsCarStream?.ChannelData(stream, request) ?? false;
    }

    internal class WdsFM40Block : Block
    {
        internal override SampleIndexType AppendChannelData()
        {
            // Before the base processes the block, each channel, cast to WdsFM40Channel, stores
            // its value for the current sample index from the block's buffer.
            foreach (var channel in Channels.Cast<WdsFM40Channel>())
                channel.AppendData(Samples, Buffer);

            return base.AppendChannelData();
        }
    }

    /// <summary>
    /// Keeps the newest page of samples in memory. FirstSampleInBuffer is the sample index held in
    /// slot 0, and ChannelDef.Clusters lists the disk page written for each earlier full page, in
    /// order.
    /// </summary>
    internal class WdsFM40Channel : Channel, IWdsChannel
    {
        WdsCarStream CarStream;
        RawDataBuffer Buffer;
        SampleIndexType FirstSampleInBuffer;

        internal WdsFM40Channel(WdsCarStream carStream, sChannelDefinition channelDef)
            : base(channelDef)
        {
            CarStream = carStream;
            // 8, 16, 32 and 64 bits use typed arrays, and any other width is bit-packed into
            // bytes; every buffer spans one BinaryDataPageSize.
            if (BitSize == 8)
                Buffer = new RawDataBufferByte();
            else if (BitSize == 16)
                Buffer = new RawDataBufferUInt16();
            else if (BitSize == 32)
                Buffer = new RawDataBufferUInt32();
            else if (BitSize == 64)
                Buffer = new RawDataBufferUInt64();
            else
                Buffer = new RawDataBufferBits((int)BitSize);
            FirstSampleInBuffer = 0;
        }

        internal virtual void AppendData(SampleIndexType sample, Span<byte> data)
            => AppendData(sample, GetRawData(data));
        protected void AppendData(SampleIndexType sample, UInt64 rawData)
        {
            // The slot is the sample index relative to the buffer start. With 16-bit samples and a
            // page of P bytes, samples 0 to P/2-1 fill the first page, the flush happens at sample
            // P/2-1, and the next page starts at P/2. The buffer is not cleared, because later
            // samples overwrite each slot.
            Buffer.SetValue(sample - (int)FirstSampleInBuffer, rawData);
            ChannelDef.Samples++;

            if (sample - (int)FirstSampleInBuffer == Buffer.MaxSamples - 1)
            {
                var page = CarStream.WritePageToDisk(Buffer.Span);

                // Clusters is read under the same lock in CopyDataTo. The new page number, the
                // buffer start and the index file are updated together inside it.
                lock (ChannelDef.Clusters)
                {
                    ChannelDef.Clusters.Add(page);
                    FirstSampleInBuffer = sample + 1;
                    CarStream.WriteIndexFile();
                }
            }
        }

        string IWdsChannel.UniqueName => ChannelDef.UniqueName;
        /// <summary>
        /// Writes the raw bytes of each chunk to the stream without any framing.
        /// </summary>
        bool IWdsChannel.SendChannelPage(BinaryWriter stream, int localStart, int localEnd)
            => ((IWdsChannel)this).CopyDataTo(localStart, localEnd, (sampleFirst, sampleCount, sampleData) => stream.Write(sampleData));
        bool IWdsChannel.CopyDataTo(SampleIndexType localStart, SampleIndexType localEnd, IWdsChannel.CopyDataToFunc copyDataTo)
        {
            // An empty or reversed range copies nothing and still reports success.
            if (localStart >= localEnd)
                return true;

            Span<byte> readBuffer = stackalloc byte[WdsCarStream.BinaryDataPageSize];

            long localStartByte = (long)ChannelBase.OffsetForSample(this.BitSize, localStart);
            // End byte = offset of the last sample plus its width rounded up to whole bytes: 12
            // bits take 2 bytes and 1 bit takes 1.
            long localEndByte = (long)ChannelBase.OffsetForSample(this.BitSize, localEnd - 1) + (long)((BitSize + 7) / 8);

            // Bytes before this offset live in disk pages; bytes from here on are in the in-memory
            // buffer.
            long cacheStart = (long)ChannelBase.OffsetForSample(this.BitSize, FirstSampleInBuffer);

            long seek = localStartByte;
            while (seek < localEndByte)
            {
                if (cacheStart <= seek)
                {
                    int cacheReadStart = (int)(seek - cacheStart);
                    // Reads from the buffer up to the range end, capped at one page.
                    int cacheReadLen = Math.Min(WdsCarStream.BinaryDataPageSize, (int)(localEndByte - cacheStart)) - cacheReadStart;

                    copyDataTo(
                        ChannelBase.SampleFromOffset(this.BitSize, seek),
                        ChannelBase.SampleFromOffset(this.BitSize, cacheReadLen),
                        Buffer.Span.Slice(cacheReadStart, cacheReadLen));

                    seek += cacheReadLen;
                }
                else
                {
                    uint absolutePage;
                    // The page index is the byte offset divided by the page size. An offset 2.5
                    // pages in maps to Clusters[2], starting half a page in.
                    long cluster = seek / WdsCarStream.BinaryDataPageSize;
                    long clusterStart = cluster * WdsCarStream.BinaryDataPageSize;
                    lock (ChannelDef.Clusters)
                    {
                        absolutePage = ChannelDef.Clusters[(int)cluster];
                    }
                    // The page is read from disk again on every pass through this branch.
                    CarStream.ReadPageFromDisk(absolutePage, readBuffer);
                    int clusterReadStart = (int)(seek - clusterStart);
                    // Reads to the end of this page or of the range, whichever comes first.
                    int clusterReadLen = Math.Min(WdsCarStream.BinaryDataPageSize - clusterReadStart, (int)(localEndByte - seek));

                    copyDataTo(
                        ChannelBase.SampleFromOffset(this.BitSize, seek),
                        ChannelBase.SampleFromOffset(this.BitSize, clusterReadLen),
                        readBuffer.Slice(clusterReadStart, clusterReadLen));

                    seek += clusterReadLen;
                }
            }
            return true;
        }
    }
    /// <summary>
    /// Each typed buffer holds one page. MaxSamples is the page size divided by the element size,
    /// and Span reinterprets the array as bytes in machine byte order without copying.
    /// </summary>
    sealed internal class RawDataBufferByte : RawDataBuffer
    {
        byte[] Data = new byte[WdsCarStream.BinaryDataPageSize];

        public int MaxSamples => Data.Length;

        public ReadOnlySpan<byte> Span => Data;

        public void SetValue(SampleIndexType sample, ulong data) => Data[sample] = (byte)data;
    }
    class RawDataBufferUInt16 : RawDataBuffer
    {
        ushort[] Data = new ushort[WdsCarStream.BinaryDataPageSize / sizeof(ushort)];

        public int MaxSamples => Data.Length;

        public ReadOnlySpan<byte> Span => MemoryMarshal.Cast<ushort, byte>(Data);

        public void SetValue(SampleIndexType sample, ulong data) => Data[sample] = (ushort)data;
    }
    class RawDataBufferUInt32 : RawDataBuffer
    {
        uint[] Data = new uint[WdsCarStream.BinaryDataPageSize / sizeof(uint)];

        public int MaxSamples => Data.Length;

        public ReadOnlySpan<byte> Span => MemoryMarshal.Cast<uint, byte>(Data);

        public void SetValue(SampleIndexType sample, ulong data) => Data[sample] = (uint)data;
    }
    class RawDataBufferUInt64 : RawDataBuffer
    {
        ulong[] Data = new ulong[WdsCarStream.BinaryDataPageSize / sizeof(ulong)];

        public int MaxSamples => Data.Length;

        public ReadOnlySpan<byte> Span => MemoryMarshal.Cast<ulong, byte>(Data);

        public void SetValue(SampleIndexType sample, ulong data) => Data[sample] = data;
    }
    class RawDataBufferBits : RawDataBuffer
    {
        byte[] Data = new byte[WdsCarStream.BinaryDataPageSize];
        byte BitCount, ValuesPerByte, BitMask;

        public RawDataBufferBits(int bitCount)
        {
            BitCount = (byte)bitCount;
            // Integer division: 3 bits give 2 values per byte with 2 bits unused, and a mask of 7.
            ValuesPerByte = (byte)(8 / bitCount);
            BitMask = (byte)((1 << bitCount) - 1);
        }

        public int MaxSamples => Data.Length * ValuesPerByte;

        public ReadOnlySpan<byte> Span => Data;

        public void SetValue(SampleIndexType sample, ulong data)
        {
            // With 2-bit values, sample 5 gives byte 1 and slot 1, a shift of 2. Bits 2 and 3 are
            // cleared and then set from the low two bits of data. Lower samples take the low bits
            // of each byte.
            int idx = Math.DivRem(sample, ValuesPerByte, out var s);
            s *= BitCount;

            Data[idx] = (byte)((Data[idx] & ~(BitMask << s)) | (((byte)data & BitMask) << s));
        }
    }
}
