/*
 * Connects a decoded DLS stream to a WdsCarStream recording. The constructor copies the stream's
 * DCP configuration and normalizes channel bit sizes. It then replaces the global time channel
 * with one time channel per PID block, adds generic lap-based and statistic blocks and an optional
 * distance channel, and builds one TELLEZABlock per PID block definition. At runtime, raw chunks
 * are appended to a temporary file, and decoded blocks are byte-swapped and passed through
 * AppendData. AppendData aligns timestamps to a common start and offset before storing and sending
 * them. Lap starts and a once-per-second statistic produce synthetic blocks through the same path,
 * under the DcpConfigSync lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using SelveVio.DLS;
using SelveVio.Telemetry;
using Ixdalin.Types.MSB;
using Ixdalin.Tools;
using Ixdalin.DFA;
using SelveVio.Sessions;
using Ixdalin.Types.DCP;

namespace SelveVio.TELLEZA
{
  class TELLEZAStream
  {
    /// <summary>
    /// Pack = 1 keeps the fields unpadded. After the timestamp, the fields follow the order of the
    /// channel list in AddLapBasedChannels.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct sLapBasedDataBlock
    {
      public UInt32 Timestamp;
      public byte LapTrigger;
      public UInt16 LapNoUser;
      public UInt16 LapNoAbsolute;
      public UInt16 OutingNoUser;
      public UInt16 OutingNoAbsolute;
      public UInt16 StreamId;
      public byte DcpIdent;
    }
    /// <summary>
    /// Unpadded layout of the statistic block: timestamp, packets per second, then bytes per second
    /// of the car.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct sStatisticDataBlock
    {
      public UInt32 Timestamp;
      public UInt16 Quality;
      public UInt32 QualityBps;
    }

    IWdsCar Car;
    DLSStream Stream;
    TELLEZABlock[] Blocks;

    internal WdsCarStream WdsCarStream
    {
      get { return WdsCarStreamLocker.Item; }
      set { WdsCarStreamLocker.Attach(value); }
    }
    /// <summary>
    /// EndRecording assigns null to WdsCarStream through this holder.
    /// </summary>
    SingleLock<WdsCarStream> WdsCarStreamLocker = new SingleLock<WdsCarStream>();

    // Zeitstempel der erst paar Pakete beim Loggingstart müssen für alle Blöcke gleich sein
    uint TimestampOffset;
    /// <summary>
    /// Raw timestamp of the first decoded packet; AppendData subtracts it so stored times start at
    /// 0.
    /// </summary>
    uint TimestampFirst;
    /// <summary>
    /// Largest relative timestamp appended so far over all blocks; it only grows.
    /// </summary>
    uint TimestampLast;
    /// <summary>
    /// UTC time of the last stored append; AppendStatisticBlock extrapolates the current time from
    /// it.
    /// </summary>
    DateTime RealtimeLastUtc;
    internal tTimestamp CurrentTimestamp
    {
      get { return new tTimestamp(TimestampLast, TimeChannelDef.Gain); }
    }
    DcpConfig DcpConfig { get; } = new DcpConfig();
    /// <summary>
    /// Copy handed out by GetSerializedDcpConfig. It is synchronized with DcpConfig under
    /// DcpConfigSync, so exports do not run against a configuration being changed.
    /// </summary>
    DcpConfig DcpConfigExport { get; } = new DcpConfig();
    object DcpConfigSync { get; } = new object();

    /// <summary>
    /// Incremented atomically for each packet that passes the timestamp checks in AppendData.
    /// </summary>
    internal int PacketCount;

    sPIDBlockDefinition LapBasedBlockDef;
    sPIDBlockDefinition StatisticBlockDef;
    /// <summary>
    /// MinValue lets the first statistic block pass the one-second throttle.
    /// </summary>
    DateTime StatisticBlockDateTimeUtc = DateTime.MinValue;

    WdsCarStream.sPreviousLap PreviousLap = new WdsCarStream.sPreviousLap(0);
    sChannelDefinition TimeChannelDef;
    sChannelDefinition DistChannelDef;

    /// <summary>
    /// Static, so every BeginRecording in the process increments the same counter; its high and low
    /// bytes go to WdsCarStream.BeginRecording.
    /// </summary>
    static ushort CurrStreamIdent;
    FileStream StreamFile;
    DataStreamWriter CarDataBufferStream;


    /// <summary>
    /// The order of steps matters. Sizes are normalized, the global time channel is removed, PID
    /// block sizes are filled, and generic blocks and the distance channel are added. Only after
    /// that are the blocks built, so every added channel gets a TELLEZAChannel and DcpConfigExport
    /// copies the final configuration.
    /// </summary>
    internal TELLEZAStream(IWdsCar car, DLSStream decodedStream)
    {
      Car = car;
      Stream = decodedStream;
      Stream.ChunkReceived += Stream_ChunkReceived;
      Stream.BlockReceived += Stream_BlockReceived;
      Stream.BeginOfLap += Stream_BeginOfLap;
      Stream.EndOfLap += Stream_EndOfLap;

      WdsCarStream = new WdsCarStream(car);
      // The header writer does nothing, so WdsCarStream receives no extra header fields from this
      // class.
      WdsCarStream.GetSerializedDcpConfig = () => DcpConfigExport.SynchronizeAndSerialize(DcpConfig, DcpConfigSync);
      WdsCarStream.WriteHeaderInfo = (stream, header) => { };

      DcpConfig.CopyFrom(Stream.DcpConfig);

      // CarDataStream.SendCarData virtual laps nur erstellen, wenn die BlockDefinitions exakt mit den Channel.RecordingBits und BitCount übereinstimmen
      // also in ByteSize mit diesen übereinstimmen (bis jetzt immer mit 32er-Byte oder 64er-Bit fixen Blocklängen gearbeitet worden)
      foreach (var channelDef in DcpConfig.Channels)
      {
        // A bit count different from the size ToBitSize suggests is widened to it. If no mask was
        // set, a mask of the original width keeps only the recorded bits. Example: BitCount 12
        // with mask 0 gets 0xffffffff >> 20 = 0xFFF.
        uint suggestedBitCount = channelDef.BitCount.ToBitSize();
        if (channelDef.BitCount != suggestedBitCount)
        {
          if (channelDef.RecordingMask == 0)
            channelDef.RecordingMask = 0xffffffff >> (32 - (int)channelDef.BitCount);
          channelDef.BitCount = suggestedBitCount;
        }
      }
      // The global time channel stays in TimeChannelDef as a template for the per-block time
      // channels and for Gain lookups, but is removed from the channel list.
      TimeChannelDef = DcpConfig.Channels.Find(c => string.Compare(c.Name, Constants.xTime) == 0);
      DcpConfig.RemoveChannel(TimeChannelDef);

      foreach (var pidBlockDef in DcpConfig.PIDBlockDefinitions)
      {
        // The size the channels need is the largest offset plus byte size. Example: a 4-byte
        // channel at offset 0 and a 2-byte channel at offset 4 give 6. A PID block definition
        // without channels makes Max throw.
        uint pidBlockByteSize = DcpConfig.Channels.Where(c => c.RecordingPidBlockNr == pidBlockDef.PidBlockNr).Max(c => c.RecordingOffset + c.BitCount.ToByteSize());
        // a configured block size may differ from the size used by its channels,
        // so fix it only if 0 is set in the config file.
        if (pidBlockDef.PidBlockSize == 0)
          pidBlockDef.PidBlockSize = pidBlockByteSize;
      }

      // The generic blocks are added before the block list is built so that they also get TELLEZABlock
      // instances and Time channels.
      AddLapBasedChannels();
      AddStatisticChannels();
      // Picks the first car distance source whose name matches a configured channel, ignoring
      // case; it is null when none matches.
      var distSourceChannelDef = (Car as TELLEZACar).DistSources.Select(ds => new { ds.DistSourceKind, ChannelDef = DcpConfig.Channels.Find(c => string.Compare(c.Name, ds.Name, true) == 0) }).Where(p => p.ChannelDef != null).FirstOrDefault();

      List<TELLEZABlock> blocks = new List<TELLEZABlock>(DcpConfig.PIDBlockDefinitions.Count);
      List<TELLEZAChannel> channels = new List<TELLEZAChannel>(DcpConfig.Channels.Count);
      foreach (var pidBlockDef in DcpConfig.PIDBlockDefinitions)
      {
        TELLEZABlock block = new TELLEZABlock();
        // The channel list is reused and cleared for each block; ToArray in Init gives each block
        // its own array.
        channels.Clear();

        // The xdist channel is added before the channel loop so it is picked up as an
        // TELLEZAChannelDist of this block.
        if (distSourceChannelDef?.ChannelDef.RecordingPidBlockNr == pidBlockDef.Id)
          AddDistChannel(pidBlockDef, distSourceChannelDef?.ChannelDef);

        // Set to the TELLEZAChannel built from this block's new time channel definition, and
        // passed to Init as the block's time channel.
        TELLEZAChannel timeForTrigger = null;
        // for each pidblock add own time channel for lap based time offset handling
        sChannelDefinition timeChannelDef = new sChannelDefinition()
        {
          Id = DcpConfig.Channels.NextId,
          Name = $"Time-{pidBlockDef.PidBlockNr + 1}",
          DataSource = TimeChannelDef.DataSource,
          Unit = TimeChannelDef.Unit,
          DataType = TimeChannelDef.DataType,
          BitCount = TimeChannelDef.BitCount,
          Gain = TimeChannelDef.Gain,
          Format = TimeChannelDef.Format,
          RecordingPidBlockNr = pidBlockDef.PidBlockNr
        };
        // Added to the shared channel list so the loop below picks it up and the export includes
        // it. The name uses PidBlockNr + 1, so block 0 gets Time-1.
        DcpConfig.Channels.Add(timeChannelDef);

        foreach (var channelDef in DcpConfig.Channels)
        {
          if (channelDef.RecordingPidBlockNr == pidBlockDef.PidBlockNr)
          {
            TELLEZAChannel channel;
            // Only the channel created by AddDistChannel becomes a TELLEZAChannelDist, bound to
            // its source channel and kind.
            if (channelDef == DistChannelDef)
              channel = new TELLEZAChannelDist(block, WdsCarStream, channelDef, distSourceChannelDef.DistSourceKind, distSourceChannelDef.ChannelDef);
            else
              channel = new TELLEZAChannel(WdsCarStream, channelDef);
            channels.Add(channel);
            if (timeChannelDef == channelDef)
              timeForTrigger = channel;
          }
        }

        // get dcp block def associated with pid block
        sDCPBlockDefinition dcpBlockDef = DcpConfig.DCPBlockDefinitions.find(pidBlockDef.DcpBlockId);

        // safe channels for cyclic access to decoded raw data
        block.Init(pidBlockDef, dcpBlockDef, pidBlockDef.PidBlockSize, channels.ToArray(), timeForTrigger);

        blocks.Add(block);
      }
      // A block is created for every PID block definition, including the two generic ones, in list
      // order.
      Blocks = blocks.ToArray();
      DcpConfigExport.CopyFrom(DcpConfig);
    }

    public void Dispose()
    {
      // The handlers are removed before EndRecording disposes the file and detaches WdsCarStream,
      // so no chunk or block reaches them afterwards.
      Stream.ChunkReceived -= Stream_ChunkReceived;
      Stream.BlockReceived -= Stream_BlockReceived;
      Stream.BeginOfLap -= Stream_BeginOfLap;
      Stream.EndOfLap -= Stream_EndOfLap;
      EndRecording();
      Stream = null;
    }

    internal void BeginRecording()
    {
      // Every block is reset before WdsCarStream starts a recording over the same block array.
      foreach (var block in Blocks)
        block.Initialize();
      ++CurrStreamIdent;
      WdsCarStream.BeginRecording((byte)(CurrStreamIdent >> 8), (byte)CurrStreamIdent, Blocks);

      // CreateNew throws if the temporary file already exists. The file stays open and exclusive
      // until EndRecording.
      StreamFile = new FileStream(WdsCarStream.FilePathBase + "_LoggingStream.tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
      WdsCarStream.sHeader header = new WdsCarStream.sHeader();
      // leaveOpen true keeps StreamFile open after the header writer is disposed, because chunks
      // are appended to it later.
      using (var stream = new BinaryWriter(StreamFile, Constants.BOMEncoding, true))
      {
        header.Write(stream, "StreamType", "LoggingStream");
        header.Write(stream, "DcpIdent", Stream.DcpIdent);
        header.Write(stream, "DcpContent", Stream.DcpInfo);
        header.Write(stream, "StartOfRecording", DateTime.Now.Ticks);
        // Ende des Headers
        header.Write(stream, "", "");
      }
    }
    /// <summary>
    /// Uses StreamFile and WdsCarStream, so BeginRecording has to run before this, and before
    /// Dispose.
    /// </summary>
    internal void EndRecording()
    {
      StreamFile.Dispose();
      WdsCarStream.EndRecording();
      WdsCarStream = null;
    }

    private void Stream_ChunkReceived(System.Span<byte> chunkData)
    {
      // Each chunk record is the local time in ticks (8 bytes), the chunk length (4 bytes), then
      // the chunk bytes.
      StreamFile.Write(BitConverter.GetBytes(DateTime.Now.Ticks));
      StreamFile.Write(BitConverter.GetBytes(chunkData.Length));
      StreamFile.Write(chunkData);
    }

    private void Stream_BlockReceived(object sender, DecodedStream.BlockReceivedEventArgs e)
    {
      // DcpConfigSync serializes block appends with config export and the synthesized lap and
      // statistic blocks. The per-block lock serializes appends to this block.
      lock (DcpConfigSync)
      {
        TELLEZABlock block = Blocks[e.Block.Id];
        lock (block)
        {
          // Distance is always passed as 0 from here.
          uint currTimestamp = 0;
          uint currDistance = 0;
          foreach (var blockData in e.Data)
          {
            // The payload is copied before swapping so the source buffer stays unchanged. After
            // the swap, the first four bytes are read as the raw timestamp.
            byte[] data = blockData.PayloadData.ToArray();
            ChangeByteOrder(block, data);
            currTimestamp = BitConverter.ToUInt32(data, 0);
            AppendData(currTimestamp, currDistance, false, block, data);
          }
          // calculate current ms timestamp since start
          WdsCarStream.SetCurrentLapTime(new tTimestamp(TimestampLast, block.TimeChannel.ChannelDef.Gain));
        }
      }
    }

    /// <summary>
    /// Shared path for decoded and generic blocks. It adds the offset, handles backward jumps,
    /// drops packets earlier than TimestampFirst, makes the time relative to TimestampFirst, and
    /// then stores and sends the packet. Generic blocks neither set TimestampFirst nor trigger lap
    /// checks.
    /// </summary>
    private void AppendData(uint currTimestamp, uint currDistance, bool genericBlock, TELLEZABlock block, ReadOnlySpan<byte> blockData)
    {
      // TimestampFirst is taken only from real packets, while fewer than two raw packets exist and
      // it is still 0 or 1.
      if (!genericBlock && WdsCarStream.RawDataCount < 2 && TimestampFirst <= 1)
        TimestampFirst = currTimestamp;
      currTimestamp += TimestampOffset; // für alle Zeitstempel eines Paketes übernehmen

      DateTime datetimeNow = DateTime.UtcNow; // needed for correct detection of startup time (datatimer goes up in linux eventhough no messages arrrive)

      // erst mal eigene Zeit seit letztem Paket auf Sprung prüfen
      if (currTimestamp < block.TimestampLast)
      {
        // A backward step smaller than 1 / Gain ticks is dropped as out of order. Example: with
        // Gain 0.001, any step under 1000 ticks.
        double diff = block.TimestampLast - currTimestamp;
        if (diff < 1.0 / block.TimeChannel.ChannelDef.Gain)
        {
          System.Logging.Write($"{Car.Name} - Info - Out of order data skipped. (Time: {currTimestamp * block.TimeChannel.ChannelDef.Gain:0.0000} Previous: {block.TimestampLast * block.TimeChannel.ChannelDef.Gain:0.0000})", false);
          return;
        }
        // Larger backward steps raise the shared TimestampOffset by offsetIncrease, computed from
        // TimestampFirst, TimestampLast, the block's last period and this timestamp. The same
        // increase is applied to this packet, and later packets of all blocks inherit it.
        uint blockPeriod = block.TimestampLast - block.TimestampPrev; // Übertragungsgeschwindigkeit
        uint offsetIncrease = TimestampFirst + TimestampLast + blockPeriod - currTimestamp; // Zeitdifferenz zwischen letztem-letztem und aktuellem Datenpacket
        TimestampOffset += offsetIncrease;
        currTimestamp += offsetIncrease;
        System.Logging.Write($"{Car.Name} - Warning - Time Offset changed From: {(TimestampOffset - offsetIncrease) * block.TimeChannel.ChannelDef.Gain:0.0000} Now: {TimestampOffset * block.TimeChannel.ChannelDef.Gain:0.0000}", false);
      }
      // Per-block times are updated before the early check, so a packet dropped below still moves
      // them.
      block.TimestampPrev = block.TimestampLast;
      block.TimestampLast = currTimestamp;
      block.RealtimeLastUtc = datetimeNow;

      // dann andere Offset Werte berücksichtigen:
      if (currTimestamp < TimestampFirst) // Rückwärtssprung durch andere Offsetinkonsistenz
      {
        // Packets before TimestampFirst are logged and not stored.
        System.Logging.Write($"{Car.Name} - Early time stamp: {currTimestamp * block.TimeChannel.ChannelDef.Gain:0.0000} First: {(TimestampFirst + TimestampOffset) * block.TimeChannel.ChannelDef.Gain:0.0000}", false);
        return;
      }

      if (!genericBlock)
        Stream.CheckForNextLap();

      Interlocked.Increment(ref PacketCount);
      // Example: TimestampFirst 5000 and an offset timestamp 7500 give relative time 2500.
      currTimestamp -= TimestampFirst; // macht erste Timstamp als Logstart mit 0.000s im Rohdatenstrom

      // Only a newer relative time replaces TimestampLast, so a lagging block cannot move the
      // global time back.
      if (TimestampLast < currTimestamp)
        TimestampLast = currTimestamp; // letzen der Dekodierung bekannten Zeitstempel merken
      RealtimeLastUtc = datetimeNow;

      // The block's buffer is filled first, because the sample index and raw position come from
      // the block state these calls update.
      block.CopyToBuffer(currTimestamp, currDistance, blockData);
      var sampleIndex = block.AppendChannelData();

      // append packet to messbuffer
      uint rawDataPosition = WdsCarStream.StoreRawPacket(currTimestamp, currDistance, block);
      WdsCarStream.SendCarData(ref CarDataBufferStream, rawDataPosition, block, block.ReadOnlyBuffer, sampleIndex);

      // While a block still has data for the previous lap, its samples count toward that lap. Once
      // a packet reaches the lap's end time, that lap's PID block count is decremented once and
      // the link is cleared. Until then, the newest lap's begin index for this block follows the
      // sample count.
      if (block.PreviousLapData != null)
      {
        if (new tTimestamp(currTimestamp, block.TimeChannel.ChannelDef.Gain) >= block.PreviousLapData.TimeEnd)
        {
          // lap in previous lap is complete
          block.PreviousLapData.DecrementPidBlocksInLap();
          block.PreviousLapData = null;
        }
        else
        {
          WdsCarStream.Laps.Last().PidBlockSampleBegin[block.Id] = block.Samples;
        }
      }
    }

    /// <summary>
    /// Reverses the bytes of each channel field in place, using RecordingOffset and BitCount.
    /// </summary>
    private void ChangeByteOrder(TELLEZABlock block, byte[] data)
    {
      // Reads come from a copy, so reversing in place never reads bytes that are already
      // overwritten.
      byte[] original = data.ToArray();
      foreach (var channel in block.Channels)
      {
        var channelDef = channel.ChannelDef;
        // Only channels of 16 to 64 bits are reversed, and only if their offset lies inside the
        // data.
        if (channelDef.BitCount < 16 || channelDef.BitCount > 64)
          continue;
        if (channel.ChannelDef.RecordingOffset >= data.Length)
          continue;
        // Example: a 16-bit channel at offset 4 has size 2, so bytes 4 and 5 swap. A 24-bit
        // channel has size 3, so bytes 4 to 6 are reversed.
        int size = (int)(channelDef.BitCount + 7) / 8;
        int src = (int)channelDef.RecordingOffset;
        int dst = (int)channelDef.RecordingOffset + size - 1;
        for (int i = 0; i < size; ++i, --dst, ++src)
          data[dst] = original[src];
      }
    }

    /// <summary>
    /// Adds a value table whose single entry maps 0 to the stream's DcpIdent in hex.
    /// Stream_BeginOfLap always writes 0 into dcpident_tele, which uses this table.
    /// </summary>
    private void AddLapBasedChannels()
    {
      // The table id is one more than the current number of tables.
      uint dcpIdentVTab = (uint)(DcpConfig.VTabs.Count + 1);
      sVTab vtab = new sVTab() { Id = dcpIdentVTab, Name = "DcpIdent", Version = 2 };
      vtab.ValueTextPair.Add(new sVTabEntry() { Value = 0.0, Text = Stream.DcpIdent.ToString("X") });
      DcpConfig.VTabs.Add(vtab);

      sChannelDefinition[] lapBasedChannelDefs =
      {
        new sChannelDefinition() { Name = "laptrig", BitCount = 8, RecordingMask = 0x01, Format = new sFormat() { Len = 1, Dec = 0, Style = SignalKind.Digital }, ViewMax = 1 },
        new sChannelDefinition() { Name = "lapno_tele", BitCount = 16, Format = new sFormat() { Len = 5, Dec = 0, Style = SignalKind.Digital }, ViewMax = 65535 },
        new sChannelDefinition() { Name = "lapnoabs_tele", BitCount = 16, Format = new sFormat() { Len = 5, Dec = 0, Style = SignalKind.Digital }, ViewMax = 65535 },
        new sChannelDefinition() { Name = "outingno_tele", BitCount = 16, Format = new sFormat() { Len = 5, Dec = 0, Style = SignalKind.Digital }, ViewMax = 65535 },
        new sChannelDefinition() { Name = "outingnoabs_tele", BitCount = 16, Format = new sFormat() { Len = 5, Dec = 0, Style = SignalKind.Digital }, ViewMax = 65535 },
        new sChannelDefinition() { Name = "streamid_tele", BitCount = 16, Format = new sFormat() { Len = 5, Dec = 0, Style = SignalKind.Digital }, ViewMax = 65535 },
        new sChannelDefinition() { Name = "dcpident_tele", BitCount = 8, Format = new sFormat() { Len = 1, Dec = 0, Style = SignalKind.Digital }, ViewMax = 1, VTabId = dcpIdentVTab }
      };

      LapBasedBlockDef = DcpConfig.CreateGenericBlockDef("Lap-based channels");
      // The block size starts at the time channel's byte size before the lap channels are added.
      LapBasedBlockDef.PidBlockSize = TimeChannelDef.BitCount.ToByteSize();
      DcpConfig.AddGenericChannels(LapBasedBlockDef, lapBasedChannelDefs);
    }

    private void AddStatisticChannels()
    {
      sChannelDefinition[] statisticChannelDefs =
      {
        new sChannelDefinition() { Name = "quality", Unit = "blocks/s", BitCount = 16, RecordingMask = 0, Format = new sFormat() { Len = 5, Dec = 0, Style = SignalKind.Digital }, ViewMax = 20 },
        new sChannelDefinition() { Name = "quality_Bps", Unit = "Bps", BitCount = 32, RecordingMask = 0, Format = new sFormat() { Len = 5, Dec = 0, Style = SignalKind.Digital }, ViewMax = 20 }
      };
      StatisticBlockDef = DcpConfig.CreateGenericBlockDef("Statistic channels");
      // Like the lap block, the size starts at the time channel's byte size.
      StatisticBlockDef.PidBlockSize = TimeChannelDef.BitCount.ToByteSize();
      DcpConfig.AddGenericChannels(StatisticBlockDef, statisticChannelDefs);
    }

    /// <summary>
    /// Defines xdist with at least 32 bits and gain 0.01, using the source channel's data type. It
    /// is kept in DistChannelDef so the constructor loop recognizes it and builds a
    /// TELLEZAChannelDist.
    /// </summary>
    private void AddDistChannel(sPIDBlockDefinition pidBlockDef, sChannelDefinition distSourceChannelDef)
    {
      DistChannelDef = new sChannelDefinition()
      {
        Name = Constants.xDist,
        Unit = "m",
        DataType = distSourceChannelDef.DataType,
        BitCount = Math.Max(32, distSourceChannelDef.BitCount),
        RecordingMask = 0,
        Offset = 0,
        Gain = 0.01,
        Format = new sFormat()
        {
          Len = 9,
          Dec = 1,
          Style = SignalKind.Analoge
        },
        ViewMin = 0,
        ViewMax = 1e5
      };

      DcpConfig.AddGenericChannels(pidBlockDef, new sChannelDefinition[] { DistChannelDef });
    }

    /// <summary>
    /// Builds one lap-based sample on the stack with lap, outing and stream numbers, then appends
    /// it with a raw timestamp.
    /// </summary>
    private void Stream_BeginOfLap(object sender, DecodedStream.LapEventArgs e)
    {
      Span<sLapBasedDataBlock> lapBasedDataBlock = stackalloc sLapBasedDataBlock[1];
      ref sLapBasedDataBlock dataBlock = ref lapBasedDataBlock[0];
      Const.AssignTo(e.Lap, out dataBlock.LapNoAbsolute);
      Const.AssignTo(e.UserLap, out dataBlock.LapNoUser);
      Const.AssignTo(e.Outing, out dataBlock.OutingNoAbsolute);
      Const.AssignTo(e.UserOuting, out dataBlock.OutingNoUser);
      Const.AssignTo((Stream.Decoder as TELLEZADecoder).Receiver.CurrentStreamIdent, out dataBlock.StreamId);
      dataBlock.DcpIdent = 0;

      TELLEZABlock block = Blocks[(int)LapBasedBlockDef.Id];
      // No samples in the lap block yet means this is the first lap.
      bool isFirstLap = block.Samples == 0;
      uint timestamp;
      // The first lap uses TimestampFirst. Without a trigger time, the current raw time is rebuilt
      // from TimestampLast. Otherwise LapTriggerTime / Gain gives ticks; example: 12.5 with Gain
      // 0.001 gives 12500.
      if (isFirstLap)
        timestamp = TimestampFirst;
      else if (e.LapTriggerTime == 0)
        timestamp = TimestampLast - TimestampOffset + TimestampFirst;
      else
        timestamp = (uint)(e.LapTriggerTime / block.TimeChannel.ChannelDef.Gain);
      // Converts back to the relative base used by WdsCarStream by adding the offset and removing
      // the start.
      uint offsetTimestamp = timestamp + TimestampOffset - TimestampFirst;

      WdsCarStream.AddLapTrigger(new tTimestamp(offsetTimestamp, block.TimeChannel.ChannelDef.Gain), ref PreviousLap, (uint)e.UserOuting, (uint)e.UserLap, true, null);
      lock (DcpConfigSync)
      {
        // Except on the first lap, LapTrigger 1 is written, then LapTrigger 0 one tick later,
        // forming a one-tick pulse.
        if (!isFirstLap)
        {
          Const.AssignTo(timestamp, out dataBlock.Timestamp);
          dataBlock.LapTrigger = 1;
          AppendData(timestamp, 0, true, block, lapBasedDataBlock.AsBytes());
          ++timestamp;
        }
        Const.AssignTo(timestamp, out dataBlock.Timestamp);
        dataBlock.LapTrigger = 0;
        AppendData(timestamp, 0, true, block, lapBasedDataBlock.AsBytes());
      }
    }

    private void Stream_EndOfLap(object sender, DecodedStream.LapEventArgs e)
    {
    }

    internal void AppendStatisticBlock(TELLEZADecoder tellezaDecoder)
    {
      // Skipped until the recording has raw data, and throttled to one block per second of wall
      // time.
      if (StatisticBlockDef == null)
        return;
      if (WdsCarStream == null || WdsCarStream.RawDataCount == 0)
        return;
      DateTime datetimeNow = DateTime.UtcNow;
      if (datetimeNow.Subtract(StatisticBlockDateTimeUtc).TotalMilliseconds < 1000)
        return;

      lock (DcpConfigSync)
      {
        // The relative TimestampLast is mapped back to raw ticks, and the wall time since the last
        // append is added in ticks. Example: 2 s elapsed with Gain 0.001 adds 2000.
        uint timestamp = TimestampLast + TimestampFirst - TimestampOffset + (uint)(DateTime.UtcNow.Subtract(RealtimeLastUtc).TotalSeconds / TimeChannelDef.Gain);

        TELLEZABlock block = Blocks[(int)StatisticBlockDef.Id];
        Span<sStatisticDataBlock> statisticDataBlock = stackalloc sStatisticDataBlock[1];
        ref sStatisticDataBlock dataBlock = ref statisticDataBlock[0];

        Const.AssignTo(timestamp, out dataBlock.Timestamp);
        Const.AssignTo(Car.PacketsPerSecond, out dataBlock.Quality);
        Const.AssignTo(Car.BytesPerSecond, out dataBlock.QualityBps);

        AppendData(timestamp, 0, true, block, statisticDataBlock.AsBytes());
        // The throttle restarts only after a block was appended.
        StatisticBlockDateTimeUtc = datetimeNow;
      }
    }

    /// <summary>
    /// Repeat, channel-page and DCP-info requests are all handled by the current WdsCarStream.
    /// </summary>
    internal void RepeatData(ClientSession clientSession, tRepeatData repeatData)
    {
      WdsCarStream.RepeatData(clientSession, repeatData);
    }

    internal void ChannelData(DataStreamWriter stream, tChannelDataPage request)
    {
      WdsCarStream.ChannelData(stream, request);
    }

    internal bool WriteDcpInfo(DataStreamWriter stream, List<DataStreamWriter> additionalWDSPackets)
    {
      return WdsCarStream.WriteDcpInfo(stream, additionalWDSPackets);
    }
  }
}
