using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelveVio.Telemetry
{
    /// <summary>
    /// The FM40 car's data sources and decoding: blocks from the analyzers go to the current car stream.
    /// </summary>
    internal sealed class CarImpl : IDataSourceOwner, IDisposable
    {
        readonly IWdsCarImplCallback Callback;
        internal CarImpl(IWdsCarImplCallback callback) => Callback = callback;

        public string Name { get; set; }
        public ushort ProjectKey { get; set; }
        public string IniFolder { get; set; } = "";
        public string ForwardTo { get; set; } = "";
        public bool EnableAutoIniFileContent { get; set; } = true;
        public byte[] IniFileContent { get; set; }
        internal List<IDataSource> DataSources { get; } = new();
        internal IWdsCarStream CarStream { get; private set; }
        internal bool IsStarted { get; private set; }

        internal readonly object SyncAppendData = new();
        internal uint CurrTimeStamp { get; private set; }
        internal DateTime CurrTimeStampRealTimeUtc { get; private set; }
        ulong CurrDistance;
        ulong? LapNo;

        int BlockCount, SkippedBlockCount;
        DateTime StatisticsTimeUtc = DateTime.UtcNow;
        internal int BlocksPerSec { get; private set; }
        internal int SkippedBlocksPerSec { get; private set; }
        internal int BytesPerSecond { get; private set; }
        /// <summary>
        /// Active means the last appended block's DateTimeUtc is less than 2 s old.
        /// </summary>
        internal bool ReceptionIsActive => DateTime.UtcNow.Subtract(CurrTimeStampRealTimeUtc).TotalSeconds < 2;

        public IStreamAnalyzer CreateStreamAnalyzer(IDataSource dataSource)
        {
            if (Callback.StreamType == StreamType.IxdalinDataStream)
                return new StreamAnalyzer(this);
            // Proxies: an IniFolder "tcp://host:port" is served over TCP, otherwise the data goes to ForwardTo over UDP.
            return (IniFolder ?? "").StartsWith("tcp://", StringComparison.OrdinalIgnoreCase) ? new TcpProxyAnalyzer(this) : new UdpProxyAnalyzer(this);
        }

        internal void Start()
        {
            IsStarted = true;
            // Iterates over a copy so the list can be changed while sources start.
            foreach (var dataSource in DataSources.ToArray())
                Start(dataSource);
        }

        internal void Start(IDataSource dataSource)
        {
            // Detaching first keeps a repeated Start from attaching the handlers twice.
            dataSource.DataReceived -= DataSource_DataReceived;
            dataSource.Restart -= DataSource_Restart;
            dataSource.DataReceived += DataSource_DataReceived;
            dataSource.Restart += DataSource_Restart;
            dataSource.Start(this);
        }

        internal async Task Stop(bool disposing)
        {
            // Cleared before the sources stop so blocks still arriving are skipped. The stream is
            // then ended under the lock so it cannot race with DataSource_DataReceived.
            IsStarted = false;
            await Task.WhenAll(DataSources.ToArray().Select(Stop)).ConfigureAwait(false);
            lock (SyncAppendData)
                EndCarStream();
            // On dispose the last rates are kept; a normal stop shows zero.
            if (!disposing)
                BlocksPerSec = SkippedBlocksPerSec = BytesPerSecond = 0;
        }

        internal Task Stop(IDataSource dataSource)
        {
            dataSource.DataReceived -= DataSource_DataReceived;
            dataSource.Restart -= DataSource_Restart;
            return dataSource.Stop();
        }

        public void Dispose() => Stop(true).Wait();

        internal void UpdateStatistics()
        {
            var bytes = 0;
            foreach (var dataSource in DataSources.ToArray())
            {
                dataSource.UpdateStatistics();
                bytes += dataSource.BytesPerSecond;
            }
            BytesPerSecond = bytes;
            var nowUtc = DateTime.UtcNow;
            var seconds = nowUtc.Subtract(StatisticsTimeUtc).TotalSeconds;
            // Rates are recomputed at most once a second while the counts keep accumulating, e.g.
            // 250 blocks over 1.25 s give 200 per second. BytesPerSecond is refreshed on every
            // call.
            if (seconds < 1)
                return;
            BlocksPerSec = (int)Math.Round(Interlocked.Exchange(ref BlockCount, 0) / seconds);
            SkippedBlocksPerSec = (int)Math.Round(Interlocked.Exchange(ref SkippedBlockCount, 0) / seconds);
            StatisticsTimeUtc = nowUtc;
        }

        void EndCarStream()
        {
            if (CarStream == null)
                return;
            if (CarStream.ConfigLoaded)
                CarStream.EndRecording();
            CarStream.Dispose();
            CarStream = null;
            // Clearing LapNo makes the first lap number of the next stream start a lap.
            LapNo = null;
        }

        private void DataSource_Restart(object sender, EventArgs e)
        {
            lock (SyncAppendData)
                EndCarStream();
        }

        private void DataSource_DataReceived(object sender, DataReceivedEventArgs e)
        {
            lock (SyncAppendData)
            {
                if (e.IsDummy || !IsStarted)
                {
                    Interlocked.Increment(ref SkippedBlockCount);
                    return;
                }
                // The first three header bytes are the DCP ident.
                var dcpIdent = e.Header.Slice(0, 3);
                // A new DCP ident (other version) ends the recording; the next one starts with the new configuration.
                if (CarStream != null && CarStream.ConfigLoaded && !dcpIdent.SequenceEqual(CarStream.DcpIdent))
                    EndCarStream();
                // A new stream is created on the first block after the previous one ended.
                CarStream ??= Callback.NewCarStream();
                if (!CarStream.ConfigLoaded)
                {
                    // A failed load keeps the unconfigured stream, so every following block
                    // retries the load and is skipped until it succeeds.
                    if (!CarStream.LoadDcpConfiguration(dcpIdent.ToArray(), IniFileContent ?? Array.Empty<byte>()))
                    {
                        Interlocked.Increment(ref SkippedBlockCount);
                        return;
                    }
                    CarStream.BeginRecording();
                }

                var timeStamp = CarStream.HighByteOrder ? e.Timestamp.Swap() : e.Timestamp;
                CurrTimeStamp = timeStamp;
                CurrTimeStampRealTimeUtc = e.DateTimeUtc;
                // The hi data is always block 0; lo data is appended at LoIndex only when LoLen >
                // 0. A failing lo block counts the whole block as skipped even though the hi data
                // was already appended.
                if (!AppendBlock(timeStamp, 0, e.HiData) || (e.LoLen > 0 && !AppendBlock(timeStamp, e.LoIndex, e.LoData)))
                {
                    Interlocked.Increment(ref SkippedBlockCount);
                    return;
                }
                Interlocked.Increment(ref BlockCount);
            }
        }

        private bool AppendBlock(uint timeStamp, uint blockId, ReadOnlySpan<byte> data)
        {
            var blocks = CarStream.Blocks;
            // Block ids without a definition in the configuration are rejected.
            if (blockId >= blocks.Length || blocks[blockId] == null)
                return false;
            var distDef = CarStream.DistSourceChannelDef;
            // The distance is read before appending, so its own block already carries the new
            // value; other blocks carry the latest one.
            if (distDef != null && distDef.RecordingPidBlockNr == blockId)
                CurrDistance = ChannelBase.GetRawData(data, distDef);

            // The first lap number starts the first lap, a change of it ends the lap; the block
            // then belongs to the new lap.
            var lapNoDef = CarStream.LapNoChannelDef;
            if (lapNoDef != null && lapNoDef.RecordingPidBlockNr == blockId)
            {
                var lapNo = ChannelBase.GetRawData(data, lapNoDef);
                // LapNo is null at a stream's start, so the first lap number always adds a
                // trigger.
                if (LapNo != lapNo)
                    CarStream.AddLapTrigger(timeStamp, lapNo);
                LapNo = lapNo;
            }
            CarStream.AppendData(timeStamp, CurrDistance, blockId, data);
            return true;
        }
    }
}
