/*
 * Records one car's live data stream to temporary files and serves the stored data back to
 * clients. BeginRecording opens three temp files, writes a header to _Data.tmp and creates a timer
 * for index writes. StoreRawPacket then appends each block record to _Data.tmp, groups records
 * into pages of up to 32768 bytes and has WriteIndexFile persist that page table. RepeatData finds
 * the page that holds a requested packet and re-sends packets through SendCarData, which batches
 * them into packets flushed by size or after 200 ms. Lap triggers build tLapData entries that
 * drive whole-lap and time-sliced exports, a file watcher pushes setupsheet changes, and ILockable
 * reference counting disposes the files once the last lock is released.
 */
using System.Text;
using System.Diagnostics;
using Ixdalin.DFA;
using Ixdalin.DFA.DarabFile;
using Ixdalin.Tools;
using Ixdalin.Types;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SelveVio.Export;
using SelveVio.Sessions;
namespace SelveVio
{
    internal class WdsCarStream : ILockable, INotificationSource, ICarStream
    {
        /// <summary>
        /// Fixed-layout header with no padding, written first into _Data.tmp; String is marshaled
        /// as a fixed field of 26 characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct sHeader
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 26)]
            public string String;
            public uint   SelveVioVersion;
            public ushort Version;

            /// <summary>
            /// Writes one named entry as four parts: the byte length of the name, the name bytes in
            /// BOMEncoding, the data length and the data bytes. An empty name with empty data gives
            /// two zero lengths, which BeginRecording writes to end the list of entries.
            /// </summary>
            public void Write(BinaryWriter writer, string name, ReadOnlySpan<byte> data)
            {
                var nameBytes = Constants.BOMEncoding.GetBytes(name);
                writer.Write(nameBytes.Length);
                writer.Write(nameBytes);
                writer.Write(data.Length);
                writer.Write(data);
            }
            public void Write(BinaryWriter writer, string name, string data) { Write(writer, name, Constants.BOMEncoding.GetBytes(data)); }
            /// <summary>
            /// Numeric values are stored as BitConverter bytes, so they use the machine's byte
            /// order and their natural size, for example 4 bytes for an int.
            /// </summary>
            public void Write(BinaryWriter writer, string name, int data)   { Write(writer, name, BitConverter.GetBytes(data)); }
            public void Write(BinaryWriter writer, string name, uint data)  { Write(writer, name, BitConverter.GetBytes(data)); }
            public void Write(BinaryWriter writer, string name, long data)  { Write(writer, name, BitConverter.GetBytes(data)); }
            public void Write(BinaryWriter writer, string name, ulong data) { Write(writer, name, BitConverter.GetBytes(data)); }
            public void Write(BinaryWriter writer, string name, double data)  { Write(writer, name, BitConverter.GetBytes(data)); }
            /// <summary>
            /// These struct bytes come before the named entries in the data file.
            /// </summary>
            public byte[] GetBytes() => Extract.GetBytes(this);
        }

        /// <summary>
        /// Prefix of every record in _Data.tmp. With Pack = 1 it is 2 + 2 + 2 + 4 = 10 bytes. Size
        /// is computed once and is used both to step through records in RepeatData and to size them
        /// in StoreRawPacket.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct RawDataHeader
        {
            internal ushort BlockId;
            internal ushort BlockLength;
            internal ushort FM40Length;
            internal int    Sample;
            internal static int Size = Marshal.SizeOf(typeof(RawDataHeader));
        }

        internal MemoryVersion MemoryVersion => Car.MemoryVersion;
        public string Name => Car.Name;
        private IWdsCar Car;
        /// <summary>
        /// Built lazily on first read from the temp folder, the car name and the local time down to
        /// five fraction digits, then cached. Dispose clears the cache, so the next read builds a
        /// new name.
        /// </summary>
        internal string FilePathBase
        {
            get
            {
                if (string.IsNullOrEmpty(_FilePathBase))
                    _FilePathBase = Path.Combine(TempFolder, $"{Car.Name}-{DateTime.UtcNow.ToLocalTime():yyyy-MM-dd-HH-mm-ss-fffff}");
                return _FilePathBase;
            }
        }   private string _FilePathBase = "";
        private DateTime LastCarDataFlushTimeUtc = DateTime.UtcNow;
        /// <summary>
        /// A page written by WritePageToDisk occupies one cluster at cluster × 4096, so cluster 3
        /// starts at byte 12288. The same size is used as the FileStream buffer size.
        /// </summary>
        internal const int CLUSTERSIZE = 4096;
        internal const int BinaryDataPageSize = CLUSTERSIZE;
        // Raw packet pages of _Data.tmp; RepeatData reads one page into a 32768 byte buffer
        private const int RawDataPageSize = 32768;
        /// <summary>
        /// Both delegates must be set before BeginRecording, which calls them without a null check.
        /// </summary>
        internal Func<byte[]> GetSerializedDcpConfig;
        internal Action<BinaryWriter, sHeader> WriteHeaderInfo;
        internal Dictionary<string, IWdsChannel> Channels
        {
            get;
            private set;
        }

        /// <summary>
        /// Count of stored raw packets; each new packet takes the current value as its index.
        /// </summary>
        internal uint RawDataCount
        {
            get;
            private set;
        }

        internal AppSettings.Signature Protection
        {
            get;
            private set;
        }

        /// <summary>
        /// A run of consecutive records in _Data.tmp: Index is the packet index of its first
        /// record, FileOffset is that record's byte position and PageLength is the total bytes of
        /// all its records. Empty serves only as the key for the binary search in RepeatData.
        /// </summary>
        struct RawDataPage
        {
            internal uint Index;
            internal long FileOffset;
            internal int PageLength;
            public static RawDataPage Empty = new();
        }
        private List<RawDataPage> RawDataPages = new();

        private string TempFolder;
        private bool ShowNoTemplateError = true;
        private System.IO.FileStream FilePages, FileIndex, FileData;
        /// <summary>
        /// Next free cluster in _Page.tmp. It is also written into the index file.
        /// </summary>
        private uint NextCluster;
        private IWdsBlock[] Blocks;
        private byte CarStreamId, DcpVersion;
        private System.Timers.Timer WriteIndexFileTimer;
        /// <summary>
        /// Number of outstanding AddLock calls; the release that brings it to zero disposes the
        /// files.
        /// </summary>
        private int LockCount;

        internal WdsCarStream(IWdsCar car)
        {
            Car = car;
            Protection = car.ActualProtection;
            TempFolder = Car.Service.TempFolder;
        }

        /// <summary>
        /// Only counts the lock and always returns true; the cancellation token is not used.
        /// </summary>
        async Task<bool> ILockable.AddLock(CancellationToken cancelToken)
        {
            lock (this)
            {
                Interlocked.Increment(ref LockCount);
                return true;
            }
        }
        /// <summary>
        /// Decrement and Dispose run under the same monitor as AddLock, so a new lock cannot be
        /// taken in the middle of disposal.
        /// </summary>
        void ILockable.ReleaseLock()
        {
            lock (this)
            {
                if (Interlocked.Decrement(ref LockCount) == 0)
                    Dispose();
            }
        }
        bool ILockable.IsLocked => LockCount != 0;

        /// <summary>
        /// Closes the three streams, deletes the index and page temp files, and clears
        /// _FilePathBase so that FilePathBase generates a fresh name next time. With the streams
        /// null, WriteIndexFile returns early.
        /// </summary>
        private void Dispose()
        {
            FileData?.Dispose();
            FilePages?.Dispose();
            FileIndex?.Dispose();
            FileData  = null;
            FilePages = null;
            FileIndex = null;
            if (!string.IsNullOrEmpty(_FilePathBase))
            {
                File.Delete(_FilePathBase + "_Index.tmp");
                File.Delete(_FilePathBase + "_Page.tmp");
                _FilePathBase = "";
            }
            WriteIndexFileTimer?.Dispose();
            WriteIndexFileTimer = null;
            AppSettings.Default.DeleteTempFiles();
        }

        internal void BeginRecording(byte carStreamId, byte dcpVersion, IWdsBlock[] blocks)
        {
            // ToDictionary throws if two blocks expose a channel with the same UniqueName.
            Blocks  = blocks;
            
            // Copy Channels in own dictionary for faster access
            Channels = Blocks.SelectMany(b => b.WdsChannels)
                       .ToDictionary(c => c.UniqueName);

            CarStreamId = carStreamId;
            DcpVersion     = dcpVersion;

            // CreateNew throws an IOException if a file already exists. The attempt is repeated up
            // to three times with a random pause, and the exception is rethrown on the third
            // failure.
            const int tries = 3;
            for (int tryNo = 0; tryNo < tries; tryNo++)
            try
            {
                FileIndex = new System.IO.FileStream(FilePathBase + "_Index.tmp", System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, CLUSTERSIZE);
                FilePages = new System.IO.FileStream(FilePathBase + "_Page.tmp" , System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, CLUSTERSIZE);
                FileData  = new System.IO.FileStream(FilePathBase + "_Data.tmp" , System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, CLUSTERSIZE);
                break;
            }
            catch (IOException)
            {
                if (tryNo >= tries - 1)
                    throw;
                // Random.Next() is non-negative, so the pause lasts 0 to 99 ms.
                Thread.Sleep(new Random().Next() % 100);
            }

            // Data file header
            using (var fileDataWriter = new BinaryWriter(FileData, Constants.BOMEncoding, true))
            {
                // The header block is laid out as the struct bytes, a DcpConfig entry, the entries
                // added by WriteHeaderInfo and then the empty terminator. The writer leaves
                // FileData open, so raw records follow directly after the header.
                sHeader header = new()
                {
                    String = "SelveVio.Net " + Global.AppVersionString,
                    SelveVioVersion = Global.AppVersion,
                    Version = 265,
                };
                fileDataWriter.Write(header.GetBytes());
                header.Write(fileDataWriter, "DcpConfig", GetSerializedDcpConfig());
                WriteHeaderInfo(fileDataWriter, header);
                header.Write(fileDataWriter, "", default(ReadOnlySpan<byte>));//Terminate header names
            }

            // The 100 ms timer coalesces index writes: StoreRawPacket only arms it, and the
            // elapsed handler writes the index and stops it again, so a burst of packets produces
            // one write.
            WriteIndexFileTimer = new(100); WriteIndexFileTimer.Elapsed += (sender, eventArgs) =>
            {
                WriteIndexFile(true);
            };

            Setupsheet_Initialize();
        }
        public ExportFileFromStream CreateFileExport() => new ExportFileFromStream(this);
        public bool CanExport => Laps.Count > 0;
        IExportFile ICarStream.CreateFileExport() => CreateFileExport();

        internal List<tLapData> Laps = new();
        /// <summary>
        /// Writes the index at once and stops the setupsheet watcher. The last lap is exported only
        /// if some block's sample count has changed since the lap began, meaning the lap holds
        /// data.
        /// </summary>
        internal void EndRecording()
        {
            WriteIndexFile(true);

            Setupsheet_Deinitialize();

            if( Laps.Count > 0)
            {
                var pidBlockSamples = GetCurrentPidBlockSamples();
                var lap = Laps.Last();
                if (!pidBlockSamples.SequenceEqual(lap.PidBlockSampleBegin))
                    ExportLapAsync(lap);
            }
        }
        void ICarStream.UpdateStatistics() => CheckAutoExport();

        /// <summary>
        /// Returns the cluster number that a caller later passes to ReadPageFromDisk. Data longer
        /// than CLUSTERSIZE would run into the next cluster.
        /// </summary>
        internal uint WritePageToDisk(ReadOnlySpan<byte> data)
        {
            uint cluster = NextCluster;
            lock (FilePages)
            {
                FilePages.Position = cluster * CLUSTERSIZE;
                FilePages.Write(data.ToArray());
            }
            NextCluster++;
            return cluster;
        }
        /// <summary>
        /// Sets the position on every call, so reads and writes sharing the same lock can
        /// interleave freely.
        /// </summary>
        internal void ReadPageFromDisk(uint cluster, Span<byte> data)
        {
            lock (FilePages)
            {
                FilePages.Position = cluster * CLUSTERSIZE;
                int len = FilePages.Read(data);
                Debug.Assert(len == data.Length);
            }
        }
        /// <summary>
        /// With immediate false this only arms the timer. With immediate true it stops the timer
        /// and rewrites the whole index from offset 0: a uint packet count, a uint NextCluster, an
        /// int page count and 16 bytes per page. It then truncates the file, so 2 pages give a
        /// 44-byte file.
        /// </summary>
        internal void WriteIndexFile(bool immediate = false)
        {
            if (!immediate)
            {
                WriteIndexFileTimer?.Start();
                return;
            }
            WriteIndexFileTimer?.Stop();
            var file = FileIndex;
            if (file == null)
                return;
            // Index: raw packet count, used page clusters, then the raw data pages of _Data.tmp
            lock (file)
            lock (RawDataPages)
            {
                using var writer = new BinaryWriter(file, Constants.BOMEncoding, true);
                file.Position = 0;
                writer.Write(RawDataCount);
                writer.Write(NextCluster);
                writer.Write(RawDataPages.Count);
                foreach (var page in RawDataPages)
                {
                    writer.Write(page.Index);
                    writer.Write(page.FileOffset);
                    writer.Write(page.PageLength);
                }
                writer.Flush();
                file.SetLength(file.Position);
            }
        }
        /// <summary>
        /// Appends the block's record (RawDataHeader and buffer) to _Data.tmp and returns its packet index.
        /// </summary>
        internal uint StoreRawPacket(uint timestamp, ulong distance, IWdsBlock block)
        {
            // BlockId is the block's position in Blocks, which RepeatData uses as an array index.
            // A block not found in Blocks gives IndexOf -1, which is stored as 65535. Sample is
            // stored as Samples - 1.
            var data = block.ReadOnlyBuffer;
            var header = new RawDataHeader
            {
                BlockId     = (ushort)Array.IndexOf(Blocks, block),
                BlockLength = (ushort)data.Length,
                FM40Length  = (ushort)block.RawLength,
                Sample      = (int)block.Samples - 1,
            };
            // For example, a 100-byte buffer gives a 110-byte record.
            int recordLength = RawDataHeader.Size + data.Length;
            uint index;
            lock (RawDataPages)
            {
                index = RawDataCount++;
                lock (FileData)
                {
                    // A new page starts when there is none yet or when the record would push the
                    // last page past 32768 bytes. For example, a page at 32700 bytes plus a
                    // 110-byte record starts a new page at the current end of the file, with this
                    // packet's index.
                    if (RawDataPages.Count == 0 || RawDataPages[^1].PageLength + recordLength > RawDataPageSize)
                        RawDataPages.Add(new RawDataPage { Index = index, FileOffset = FileData.Position });
                    // The header is written straight from the struct's memory, so the file holds
                    // the packed layout in machine byte order.
                    FileData.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref header, 1)));
                    FileData.Write(data);
                }
                // List indexing returns a copy of the struct, so the page is copied out, changed
                // and stored back.
                var page = RawDataPages[^1];
                page.PageLength += recordLength;
                RawDataPages[^1] = page;
            }
            // Only schedules the index write; the index on disk can lag up to about 100 ms behind
            // the data.
            WriteIndexFile();
            return index;
        }
        /// <summary>
        /// Writes the dcp info of the recording followed by its serialized DCP configuration; laps and setupsheet go into additionalWDSPackets.
        /// </summary>
        internal bool WriteDcpInfo(DataStreamWriter stream, List<DataStreamWriter> additionalWDSPackets)
        {
            // Returns false before BeginRecording, since no block layout exists yet.
            if (Blocks == null)
                return false;
            var dcpInfo = new tDcpInfo
            {
                ServerId     = Car.Service.ServerId,
                CarId        = Car.Id,
                CarStreamId  = CarStreamId,
                CarIdValid   = true,
                DcpVersion   = DcpVersion,
                BlockCount   = (uint)Blocks.Length,
                ChannelCount = (uint)Channels.Count,
                CarDataCount = RawDataCount,
            };
            // The DCP configuration follows the info as an int length plus its bytes. Each lap
            // goes into its own additional packet.
            dcpInfo.Write(stream);
            var dcpConfig = GetSerializedDcpConfig();
            stream.Write(dcpConfig.Length);
            stream.Write(dcpConfig);
            foreach (var lap in Laps)
            {
                var lapStream = new DataStreamWriter(Car.ActualProtection);
                lap.Write(lapStream);
                additionalWDSPackets.Add(lapStream);
            }
            // With reload false the cached XML is used, and the file is read only while nothing is
            // cached yet.
            var setupsheet = Setupsheet_WDSPacket(reload: false);
            if (setupsheet != null)
                additionalWDSPackets.Add(setupsheet);
            return true;
        }
        internal void RepeatData(ClientSession clientSession, tRepeatData repeatData)
        {
            int start;
            lock (RawDataPages)
            {
                // The comparer rates every page with Index at or below CarDataIndexStart as lower,
                // so no match is found and the complement gives the first page that starts after
                // it. Subtracting one selects the page that contains the start. For pages at 0, 50
                // and 120 with start 70, this gives page 2 and then page 1.
                start = RawDataPages.BinarySearch(RawDataPage.Empty, new PredicateComparer<RawDataPage>(p => p.Index <= repeatData.CarDataIndexStart ? -1 : 1));
                if (start < 0)
                    start = ~start;
                start--;
                if (start < 0)
                    start = 0;
            }
            DataStreamWriter stream = null;
            try
            {
                // One buffer of the maximum page size is reused for every page.
                Span<byte> data = stackalloc byte[RawDataPageSize];
                for (bool ok = true ; ok ; start++)
                {
                    int length;
                    uint index;
                    long fileOffset;
                    // The page fields are copied under the lock because StoreRawPacket may still
                    // be extending the last page. Only the length read here is replayed.
                    lock(RawDataPages)
                    {
                        if (start >= RawDataPages.Count)
                            break;
                        var page = RawDataPages[start];
                        length     = page.PageLength;
                        index      = page.Index;
                        fileOffset = page.FileOffset;
                    }

                    var rawData = data.Slice(0, length);
                    lock (FileData)
                    {
                        // The old position is restored because StoreRawPacket appends at
                        // FileData's current position.
                        var oldPos = FileData.Position;
                        FileData.Position = fileOffset;
                        var readLength = FileData.Read(rawData);
                        Debug.Assert(readLength == rawData.Length);
                        FileData.Position = oldPos;
                    }

                    for (int pos = 0; pos < length; )
                    {
                        // The header is read in place from the buffer; pos then moves past it to
                        // the block data.
                        ref var rawHeader = ref MemoryMarshal.Cast<byte, RawDataHeader>(data.Slice( pos))[0];
                        pos += RawDataHeader.Size;

                        // Records before CarDataIndexStart in the first page are skipped but still
                        // counted, which keeps index in step with the records.
                        if (index >= repeatData.CarDataIndexStart)
                        {
                            var block = Blocks[rawHeader.BlockId];
                            // A failed send stops the whole replay. SendCarDataFlush has already
                            // nulled the stream, so the final flush does nothing.
                            if (!SendCarData( ref stream, index, block, data.Slice(pos, rawHeader.BlockLength), (SampleIndexType)rawHeader.Sample, clientSession))
                            {
                                ok = false;
                                break;
                            }
                        }
                        index++;
                        // Stops as soon as the packet after CarDataIndexEnd would be reached;
                        // later pages hold only later packets, so the outer loop ends too.
                        if (index > repeatData.CarDataIndexEnd)
                        {
                            ok = false;
                            break;
                        }
                        pos += rawHeader.BlockLength;
                    }
                }
                SendCarDataFlush(ref stream, clientSession);
            }
            finally
            {
                stream?.Dispose();
            }
        }
        /// <summary>
        /// Returns false when recording has not begun or when the channel name is unknown.
        /// </summary>
        internal bool ChannelData(DataStreamWriter stream, tChannelDataPage request)
        {
            if (Channels == null || !Channels.TryGetValue(request.Channel, out var channel))
                return false;
            return channel.SendChannelPage(stream, request.LocalStart, request.LocalEnd + 1);
        }
        /// <summary>
        /// Appends one packet to a batch and creates the stream lazily. Before appending, it sends
        /// the pending batch if adding the packet would reach Const.BufferSize or if 200 ms have
        /// passed since the last flush. It returns false only when that send fails.
        /// </summary>
        internal bool SendCarData(ref DataStreamWriter stream, uint packetIndex, IWdsBlock block, ReadOnlySpan<byte> data, SampleIndexType sampleIndex, ClientSession clientSession = null)
        {
            // BlockIndex carries block.Id, not the array position stored in RawDataHeader.BlockId.
            var carData = new tCarData
            {
                ServerId      = Car.Service.ServerId,
                CarId         = Car.Id,
                CarStreamId   = CarStreamId,
                DcpVersion       = DcpVersion,
                BlockIndex    = (byte)block.Id,
                DataLen       = (ushort)data.Length,
                CarDataIndex  = packetIndex,
                SampleLo      = sampleIndex,
            };

            if (stream == null)
                stream = new DataStreamWriter(Car.ActualProtection, AppSettings.Default.CompressRealtimeData);
            else if (stream.BaseStream.Length + tCarData.HeaderSize + data.Length >= Const.BufferSize
                  || DateTime.UtcNow.Subtract(LastCarDataFlushTimeUtc).TotalMilliseconds >= 200
                    )
            {
                if (!SendCarDataFlush(ref stream, clientSession))
                    return false;                       
                stream = new DataStreamWriter(Car.ActualProtection, AppSettings.Default.CompressRealtimeData);
            }

            // Only a fresh stream gets a header, and its command is chosen from the compression
            // and encryption settings.
            if (stream.BaseStream.Length == 0)
                stream.WriteHeader(stream.IsCompressed ? (stream.IsEncrypted ? WDSCommand.WDS_CarDataCompressedEncrypted : WDSCommand.WDS_CarDataCompressed) :
                                                         (stream.IsEncrypted ? WDSCommand.WDS_CarDataEncrypted : WDSCommand.WDS_CarData), tCarData.Version);
            carData.Write(stream);
            stream.Write(data);
            return true;
        }

        /// <summary>
        /// A null stream means nothing is pending and counts as success. The flush time is updated
        /// even when the send fails, and the caller's stream is disposed and set to null.
        /// </summary>
        internal bool SendCarDataFlush(ref DataStreamWriter stream, ClientSession clientSession)
        {
            if (stream == null)
                return true;
            var sendOk = Car.Service.SendWDSPacketTo(clientSession, Car, stream, Service.SocketKind.Udp, 6);
            LastCarDataFlushTimeUtc = DateTime.UtcNow;
            stream.Dispose();
            stream = null;
            return sendOk;
        }

        /// <summary>
        /// Guards SetupsheetFilePath, SetupsheetXml and the watcher.
        /// </summary>
        object SetupsheetSync = new();
        /// <summary>
        /// When the car's path differs from the watched one, the watcher is restarted on the new
        /// path. The event overload is then called with null arguments, which skips its path filter
        /// and sends the new sheet.
        /// </summary>
        public void Setupsheet_Changed()
        {
            // This is called multiple times
            if (this.SetupsheetFilePath == Car.SetupsheetFilePath)
                return;
            Setupsheet_Deinitialize();
            Setupsheet_Initialize();
            Setupsheet_Changed(null, null);            
        }
        void Setupsheet_Initialize()
        {
            lock (SetupsheetSync)
            {
                SetupsheetFilePath = Car.SetupsheetFilePath;
                if ( !string.IsNullOrWhiteSpace(SetupsheetFilePath))
                {
                    // Watches the file's directory, filtered to the file name, for create, rename
                    // and change events.
                    SetupsheetWatcher = new(Path.GetDirectoryName(SetupsheetFilePath), Path.GetFileName(SetupsheetFilePath));
                    SetupsheetWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
                    SetupsheetWatcher.Created += Setupsheet_Changed;
                    SetupsheetWatcher.Renamed += Setupsheet_Changed;
                    SetupsheetWatcher.Changed += Setupsheet_Changed;
                    SetupsheetWatcher.EnableRaisingEvents = true;
                }
            }
        }
        void Setupsheet_Deinitialize()
        {
            lock (SetupsheetSync)
            {
                if (SetupsheetWatcher != null)
                {
                    SetupsheetWatcher.Dispose();
                    SetupsheetWatcher = null;
                }
            }
        }
        /// <summary>
        /// Events for other paths are ignored, compared without case. The 100 ms delay lets the
        /// write finish before the file is reloaded and sent over TCP with no client session.
        /// </summary>
        void Setupsheet_Changed(object sender, FileSystemEventArgs e)
        {
            lock (SetupsheetSync)
            {
                if (e != null && SetupsheetFilePath.CompareNoCase(e.FullPath) != 0)
                    return;
            }
            Task.Delay(100).ContinueWith(t =>
            {
                var wds = Setupsheet_WDSPacket(reload: true);
                if (wds != null)
                    Car.Service.SendWDSPacketTo(null, Car, wds, Service.SocketKind.Tcp, 0);
            } );
        }
        /// <summary>
        /// Returns null when no path is set, when a reload finds unchanged content or when reading
        /// fails (the failure is logged). Returning null for unchanged content keeps repeated
        /// watcher events from resending the same sheet.
        /// </summary>
        DataStreamWriter Setupsheet_WDSPacket(bool reload)
        {
            lock (SetupsheetSync)
            {
                if ( string.IsNullOrWhiteSpace(SetupsheetFilePath) )
                    return null;
                try
                {
                    if (reload || string.IsNullOrEmpty(SetupsheetXml))
                    {
                        var data = File.ReadAllText(SetupsheetFilePath);
                        if (SetupsheetXml == data)
                            return null;
                        SetupsheetXml = data;
                        Logging.Write($"{Car.Name}: Setupsheet changed '{SetupsheetFilePath}'", ConsoleColor.Green);
                    }
                    var wds = new DataStreamWriter(Car.ActualProtection);
                    wds.WriteHeader(WDSCommand.WDS_Setupsheet, 1);
                    wds.Write(SetupsheetXml);
                    return wds;
                }
                catch (Exception ex)
                {
                    Logging.Write($"{Car.Name}: Couldn't read setupsheet file!", ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Holds a finished lap until WaitingForLapFuel reaches zero. Send sends it
        /// unconditionally, SendIfComplete sends it only at zero, and both reset the countdown to
        /// PrevLapValueCount.
        /// </summary>
        internal struct sPreviousLap
        {
            readonly byte PrevLapValueCount;
            internal tLapData LapData;
            internal byte WaitingForLapFuel;

            internal sPreviousLap(byte prevLapValueCount)
            {
                PrevLapValueCount = prevLapValueCount;
                LapData = null;
                WaitingForLapFuel = prevLapValueCount;
            }
            internal void Send(Service service, IWdsCar car)
            {
                if (LapData != null)
                    service.SendLapData(null, car, LapData);
                LapData = null;
                WaitingForLapFuel = PrevLapValueCount;
            }
            internal bool SendIfComplete(Service service, IWdsCar car, WdsCarStream carStream)
            {
                if (LapData == null || WaitingForLapFuel != 0)
                    return false;
                service.SendLapData(null, car, LapData);
                LapData = null;
                WaitingForLapFuel = PrevLapValueCount;
                return true;
            }
        }

        #region Setupsheet
        private string SetupsheetFilePath, SetupsheetXml;
        private FileSystemWatcher SetupsheetWatcher;
        #endregion

        #region Lap Timer Functions
        /// <summary>
        /// Maps each block Id to its current sample count; a duplicate Id would make ToDictionary
        /// throw.
        /// </summary>
        internal Dictionary<uint, SampleIndexType> GetCurrentPidBlockSamples() => Blocks.ToDictionary(b => b.Id, b => b.Samples);

        /// <summary>
        /// Any pending previous lap is sent first. The current last lap is then closed at
        /// currTimeStamp64 and becomes the new previous lap, and a new lap opens at the same
        /// timestamp. For example, a lap started at 100 s and closed at 160 s gets 60 s, which is
        /// 600,000,000 timestamp units.
        /// </summary>
        internal void AddLapTrigger(tTimestamp currTimeStamp64, ref sPreviousLap previousLap, ulong outingNo, ulong lapNo, bool sendIfComplete, Action initPreviousLap)
        {
            if (Laps.Count > 0)
            {
                previousLap.Send(Car.Service, Car);

                var lap = Laps.Last();
                lap.TimeEnd = currTimeStamp64;
                lap.LapTime = lap.TimeEnd - lap.TimeStart;

                previousLap.LapData = lap;
                initPreviousLap?.Invoke();
            }

            var currLap = new tLapData
            {
                ServerId      = Car.Service.ServerId,
                CarId         = Car.Id,
                TimeStart     = currTimeStamp64,
                TimeEnd       = currTimeStamp64,
                LapTime       = 0,
                Consumption   = 0,
                WdsCarStream  = this,
                PidBlockSampleBegin = GetCurrentPidBlockSamples(),
            };
            // LapIndex is the lap's position in Laps.
            Laps.Count.AssignTo(out currLap.LapIndex);
            lapNo.AssignTo(out currLap.LapNo);
            outingNo.AssignTo(out currLap.OutingNo);
            Laps.Add(currLap);
            if (previousLap.LapData != null)
            {
                // Blocks that can complete previous lap data receive both laps. Every other block
                // counts PidBlocksInLap down once straight away, starting from the full block
                // count.
                previousLap.LapData.PidBlocksInLap = Blocks.Length;
                // Blocks that can complete previous lap data receive both laps; the others count
                // down PidBlocksInLap (from the full block count) at once, the last one exports the lap.
                foreach (var block in Blocks.Select(b => b as ICompletePreviousLapData))
                {
                    if (block != null)
                        block.SetLapData(previousLap.LapData, currLap);
                    else
                        previousLap.LapData.DecrementPidBlocksInLap();
                }

                if (sendIfComplete)
                    previousLap.SendIfComplete(Car.Service, Car, this);
            }
        }

        internal void SetCurrentLapTime(tTimestamp currTimestamp)
        {
            if (Laps.Count == 0)
                return;

            var lap = Laps.Last();
            lap.TimeEnd = currTimestamp;
            lap.LapTime = lap.TimeEnd - lap.TimeStart;
        }
        #endregion

        #region Auto Export
        /// <summary>
        /// Auto-export state: the lap being sliced, plus the timestamp and block sample counts
        /// where the last fragment ended and that fragment's number.
        /// </summary>
        tLapData AutoExport_PreviousLap;
        ulong AutoExport_PreviousTimestamp;
        int AutoExport_PreviousFragment;
        Dictionary<uint, SampleIndexType> AutoExport_PreviousPIDBlockSamples;

        /// <summary>
        /// A missing template is logged once; logging is re-armed only after a template has been
        /// seen again.
        /// </summary>
        bool ExportEnabled
        {
            get
            {
                if (string.IsNullOrWhiteSpace(AppSettings.Default.Export.DefaultTemplate))
                {
                    if (ShowNoTemplateError)
                    {
                        ShowNoTemplateError = false;
                        Logging.Write($"{Name} - Export file: No filename template configured!", ConsoleColor.Red);
                    }
                    return false;
                }
                ShowNoTemplateError = true;
                return true;
            }
        }
        /// <summary>
        /// If the lap has already been exported in fragments, only the part after the last
        /// fragment, up to the lap end, is exported as one more fragment. Otherwise the whole lap
        /// is exported.
        /// </summary>
        internal Task<ExportResult> ExportLapAsync(tLapData lapData)
        {
            if (!ExportEnabled)
                return Task.FromResult(new ExportResult { Success = false, Exception = new ArgumentException("No filename template configured") });
            if (AutoExport_PreviousLap == lapData && AutoExport_PreviousTimestamp != lapData.TimeStart)
                return AutoExport(lapData, new tTimestamp(lapData.TimeEnd));

            var export = CreateFileExport();
            export.SetRangeToLap(lapData);
            return Car.Service.RunTask(export.Export);
        }
        /// <summary>
        /// Runs from UpdateStatistics and only when LapTimeLimit is positive. A new last lap resets
        /// the fragment state to the lap start. Timestamp units equal TimeSpan ticks, so the
        /// difference compares directly with the limit: with 60 s, fragments are cut at 60 s, 120 s
        /// and so on.
        /// </summary>
        private void CheckAutoExport()
        {
            if (!ExportEnabled || Laps.Count == 0)
                return;

            var exportInterval = AppSettings.Default.Export.LapTimeLimit;
            if (exportInterval <= TimeSpan.Zero)
                return;

            var lap = Laps.Last();
            if (AutoExport_PreviousLap != lap)
            {
                AutoExport_PreviousLap = lap;
                AutoExport_PreviousPIDBlockSamples = AutoExport_PreviousLap.PidBlockSampleBegin;
                AutoExport_PreviousTimestamp = lap.TimeStart;
                AutoExport_PreviousFragment = 0;
            }

            var timeNow = Car.CurrentTimestamp;
            if (timeNow - AutoExport_PreviousTimestamp < exportInterval)
                return;
            AutoExport(lap, timeNow);
        }
        /// <summary>
        /// Exports from the previous fragment's sample counts to the current ones, then stores the
        /// current counts and time as the next fragment's start. Fragment numbers start at 1.
        /// </summary>
        private Task<ExportResult> AutoExport(tLapData lapData, tTimestamp currentTimestamp)
        {
            var oldPidBlockSamples = AutoExport_PreviousPIDBlockSamples;
            var newPidBlockSamples = GetCurrentPidBlockSamples();

            AutoExport_PreviousPIDBlockSamples = newPidBlockSamples;
            AutoExport_PreviousTimestamp = currentTimestamp;
            AutoExport_PreviousFragment++;

            var export = CreateFileExport();
            export.SetRange(lapData.BeginOfRecordingUtc + (currentTimestamp - lapData.TimeStart), lapData.OutingNo, lapData.LapNo, AutoExport_PreviousFragment, oldPidBlockSamples, ref newPidBlockSamples);
            return Car.Service.RunTask(export.Export);
        }
        #endregion
    }
}
