/*
 * Decodes one logger stream from the raw blocks a data source delivers. On each block it picks a
 * header layout by transmission method. Until a DCP configuration is loaded, it tries to load one
 * (saving an embedded copy first) and drops the block. After that, block ids 1 to the block count
 * go to DLSBlock.Convert. Id 255 carries embedded status data, car info, lap trigger time or
 * end-of-lap stamps. CheckForNextLap compares the source's outing and lap with the static current
 * and previous states. On a new lap it shifts static and dynamic state together and raises end and
 * begin events. DynamicPrevious notifications are batched until ChunkProcessed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using System.Xml.Serialization;
using Ixdalin.Types;
using Ixdalin.Types.DCP;
using Ixdalin.Types.DLS;
using Ixdalin.Types.MSB;

namespace SelveVio.DLS
{
  public class DLSStream : DecodedStream, IRawDataSink
  {
    /// <summary>
    /// Only SetCurrentState raises change notifications; Dispose writes this field directly, so
    /// resetting to Idle notifies nobody.
    /// </summary>
    private DecoderState _CurrentState;
    private ulong DCPIdent;
    /// <summary>
    /// Both header objects are reused for every block; BlockReceived picks one per block from the
    /// source's current method.
    /// </summary>
    private sBlockHeader BlockHeaderV1 = new sBlockHeader();
    private sBlockHeaderV5 BlockHeaderV5 = new sBlockHeaderV5();
    /// <summary>
    /// Raw configuration bytes from the decoder; SetDcpConfiguration both deserializes them and
    /// reads the signature from them.
    /// </summary>
    internal byte[] DcpInfo;
    /// <summary>
    /// Recomputed at the end of every CheckForNextLap: true when the source's outing and lap equal
    /// StaticPrevious (IsPreviousLap) or StaticCurrent (IsCurrentLap). Data for any other lap is
    /// dropped.
    /// </summary>
    private bool IsPreviousLap;
    private bool IsCurrentLap;
    /// <summary>
    /// Set by SetDynamicStatusBlockData and cleared in ChunkProcessed, so DynamicPrevious is
    /// notified at most once per chunk, however many status blocks changed it.
    /// </summary>
    private bool DynamicPreviousChanged;
    internal DLSChannel TimeChannel;
    /// <summary>
    /// _Blocks holds every block GetBlock created, status blocks included; _MeasBlocks holds only
    /// measurement blocks, and each one's Index is its position there.
    /// </summary>
    private List<DLSBlock> _Blocks = new List<DLSBlock>(255);
    private List<DLSBlock> _MeasBlocks = new List<DLSBlock>(255);
    private List<DLSChannel> _Channels = new List<DLSChannel>();
    /// <summary>
    /// Scaled time of the last lap trigger; OnLapTriggerReceived subtracts it to get the lap
    /// duration.
    /// </summary>
    private double PrevLapTriggerTime = 0;
    private List<Property> _Properties = new List<Property>();
    /// <summary>
    /// Highest block time stamp seen so far. A nonzero value lets Dispose close the open lap, and
    /// CheckForNextLap only triggers a lap once data has reached the trigger time.
    /// </summary>
    private uint LastTimeStamp;
    private DLSProperty CarInfoProperty;

    /// <summary>
    /// An Outing or AbsoluteLap of -1 means no lap is held, and OnLapTriggerReceived raises no lap
    /// event for such a state.
    /// </summary>
    private DLSStatusBlockProperty DynamicPrevious = new DLSStatusBlockProperty() { Name = "StateDataDynamicPrevious", Outing = -1, AbsoluteLap = -1 };
    private DLSStatusBlockProperty DynamicCurrent = new DLSStatusBlockProperty() { Name = "StateDataDynamicCurrent", Outing = -1, AbsoluteLap = -1 };

    private DLSStatusBlockProperty StaticPrevious = new DLSStatusBlockProperty() { Name = "StateDataStaticPrevious", Outing = -1, AbsoluteLap = -1 };
    private DLSStatusBlockProperty StaticCurrent = new DLSStatusBlockProperty() { Name = "StateDataStaticCurrent", Outing = -1, AbsoluteLap = -1 };

    /// <summary>
    /// uint.MaxValue means no lap trigger time has arrived in an embedded type 4 block.
    /// </summary>
    public uint            LapTriggerTimeData { get; set; } = uint.MaxValue;

    private SignatureStruct Signature;

    internal event ChunkReceivedDelegate ChunkReceived;

    internal DLSStream(DLSDecoder decoder, uint streamIdent, ulong dcpIdent) : base(streamIdent, dcpIdent)
    {
      Decoder = decoder;
    }

    internal DLSDecoder Decoder { get; private set; }

    private IRawDataSource RawDataSource { get { return Decoder.RawDataSource; } }


    internal DcpConfig DcpConfig { get; private set; }
    private string CardInfo { get { return DcpConfig.CardInfo; } }

    internal override void Dispose()
    {
      // Blocks were received, so a final trigger at the last time stamp lets the lap still open be
      // reported as ended before the base class is disposed.
      if (LastTimeStamp != 0)
      {
        OnLapTriggerReceived(LastTimeStamp, -1, -1, -1, -1);
      }
      base.Dispose();

      _MeasBlocks.Clear();
      _Blocks.Clear();
      _Channels.Clear();
      _Properties.Clear();

      _CurrentState = DecoderState.Idle;
      DynamicCurrent.StatusBlock = null;
      DynamicPrevious.StatusBlock = null;

      StaticCurrent.StatusBlock = null;
      StaticPrevious.StatusBlock = null;
    }

    public override Block[] Blocks
    {
      get
      {
        // Returns a copy holding only measurement blocks; status blocks appear as property
        // children instead.
        return _MeasBlocks.ToArray();
      }
    }

    public override Channel[] Channels
    {
      get
      {
        return _Channels.ToArray();
      }
    }

    public override Property[] Properties
    {
      get
      {
        return _Properties.ToArray();
      }
    }

    public override double TimeStampResolution
    {
      get
      {
        // Depends on TimeChannel, which SetDcpConfiguration sets only when a channel is recorded
        // in block 0xFFFFFFFF.
        return TimeChannel.Info.Gain;
      }
    }

    public override DecoderState CurrentState
    {
      get
      {
        return _CurrentState;
      }
    }

    private void SetCurrentState(DecoderState state)
    {
      // Notifies stream and decoder only on a real change, so repeated calls per block (as with
      // Data) cost nothing.
      if (_CurrentState == state) return;
      _CurrentState = state;

      RaiseNotify("CurrentState");
      Decoder.RaiseNotify("CurrentState");
    }

    private uint LastAddedLapTriggerTime = 0; 

    private void OnLapTriggerReceived(uint lapTriggerTime, int outing, int absoluteLap, int userOuting, int userLap)
    {
      try
      {
        // Read before MoveTo so the end stamp belongs to the lap that is ending. An end-of-lap
        // stamp from an embedded type 5 block wins over the trigger time. Example: resolution
        // 0.001, previous trigger 10.0, trigger 95000 with no end stamp gives lTime 95.0, lDiff
        // 85.0, and the next PrevLapTriggerTime 95.0.
        double lTime = (StaticCurrent.EndOfLapTimeStamp ?? lapTriggerTime) * TimeStampResolution;
        double lNewPrev = (TimeStampResolution * lapTriggerTime);
        double lDiff = lTime - PrevLapTriggerTime;

        // Static and dynamic state shift together, so the end-of-lap event carries a matching
        // previous pair.
        StaticCurrent.MoveTo(outing, absoluteLap, userOuting, userLap, StaticPrevious);
        DynamicCurrent.MoveTo(outing, absoluteLap, userOuting, userLap, DynamicPrevious);

        if (StaticPrevious.Outing != -1 && StaticPrevious.AbsoluteLap != -1)
        {
          RaiseEndOfLap(StaticPrevious.Outing, StaticPrevious.AbsoluteLap, StaticPrevious.UserOuting, StaticPrevious.UserLap, lTime, lDiff, new Property[] { StaticPrevious, DynamicPrevious });
        }

        PrevLapTriggerTime = lNewPrev;

        if (StaticCurrent.Outing != -1 && StaticCurrent.AbsoluteLap != -1)
        {
          RaiseBeginOfLap(StaticCurrent.Outing, StaticCurrent.AbsoluteLap, StaticCurrent.UserOuting, StaticCurrent.UserLap, lNewPrev, 0);
        }
      }
      catch (Exception lEx)
      {
        Logging.Write("DLSStream.OnLapTriggerReceived", lEx);
        throw;
      }
    }

    /// <summary>
    /// Byte counts are not used by this stream.
    /// </summary>
    void IRawDataSink.BytesReceived(int bytes)
    {
    }

    void IRawDataSink.ChunkReceived(Span<byte> data)
    {
      // Forwards the raw chunk to internal subscribers before any block of it is decoded.
      ChunkReceived?.Invoke(data);
    }

    void IRawDataSink.BlockReceived(Span<byte> data)
    {
      IRawDataSource lDataSource = RawDataSource;
      try
      {
        IBlockHeader lHeader;
        // RLE-compressed transfers use the V5 header layout; every other method uses V1.
        if (lDataSource.CurrentMethod == Receiver.MethodKind.RLECompressed)
        {
          lHeader = BlockHeaderV5;
        }
        else
        {
          lHeader = BlockHeaderV1;
        }
        lHeader.Set((byte)lDataSource.CurrentMethod, data);
        // Before a configuration is loaded, each block is a load attempt. An embedded block with
        // id 255 and type 1 holds compressed DCP info, which is saved in the decoder before
        // loading. The lap reset makes the next lap seen count as new.
        if (CurrentState < DecoderState.DcpLoaded)
        {
          // Without a DCP ident nothing can be loaded, so the block is dropped.
          if (lDataSource.CurrentDCPIdent == 0) return;

          ref sEmbeddedData lEmbedded = ref data.AsRef<sEmbeddedData>();
          if (lEmbedded.blockId == 255 && lEmbedded.blockType == 1)
          {
            Span<byte> lCompressedInfo = data.Slice(sEmbeddedData.StructSize, (int)lEmbedded.blockSize);
            ulong lDcpIdent = lDataSource.CurrentDCPIdent;
            Decoder.SaveDcpConfig(lDcpIdent, lCompressedInfo);
          }
          LoadDCPConfig(lDataSource.CurrentDCPIdent);
          StaticCurrent.Outing = -1;
          StaticCurrent.AbsoluteLap = -1;
        }
        // Still not loaded (failed, or waiting out LoadDCPConfig's one-second retry pause): the
        // block is dropped.
        if (CurrentState < DecoderState.DcpLoaded) return;

        // The first byte is the block id: id N maps to _Blocks[N-1] and Convert gets the bytes
        // after the header. 255 is embedded data; 0 and larger ids are ignored.
        if (data[0] > 0 && data[0] <= _Blocks.Count)
        {
          SetCurrentState(DecoderState.Data);
          try
          {
            _Blocks[lHeader.BlockId - 1].Convert(lHeader, data.Slice(lHeader.GetSize()));
          }
          catch (Exception lEx)
          {
            Logging.Write(string.Format("DLSStream.BlockReceived - Block #{0}", lHeader.BlockId), lEx);
            throw;
          }
        }
        else if (data[0] == 255)
        {
          int lBlockType = -1;
          try
          {
            ref sEmbeddedData lEmbedded = ref data.AsRef<sEmbeddedData>();
            Span<byte> lData = data.Slice(sEmbeddedData.StructSize);
            lBlockType = lEmbedded.blockType;

            switch (lBlockType)
            {
              case 2:
                sHeaderStatusBlock lStatusHeader;
                lData.ToObject<sHeaderStatusBlock>(0, lData.Length, out lStatusHeader);
                // Only blocks whose header ident matches are state data; other type 2 blocks are
                // skipped.
                if (lStatusHeader.ident == "StateData V")
                {
                  int lHeaderLen = Marshal.SizeOf(lStatusHeader);
                  int lBlockSize = (int)lEmbedded.blockSize;
                  // The size must cover the header and fit in the received bytes, or the copy
                  // below would read past the data.
                  if (lBlockSize < lHeaderLen || lBlockSize > data.Length - sEmbeddedData.StructSize)
                  {
                    throw new InvalidDataException(string.Format("Invalid state data block size: {0}", lBlockSize));
                  }
                  // Both static buffers are reallocated when the payload size changes. Example:
                  // blockSize 140 with a 12-byte header gives two 128-byte buffers.
                  if (StaticCurrent.StatusBlock == null || lEmbedded.blockSize != StaticCurrent.StatusBlock.Length + lHeaderLen)
                  {
                    StaticCurrent.StatusBlock = new byte[lEmbedded.blockSize - lHeaderLen];
                    StaticPrevious.StatusBlock = new byte[lEmbedded.blockSize - lHeaderLen];
                  }

                  // Run first so the data goes to the lap the source is in now. Only updates to
                  // the previous lap are notified here.
                  CheckForNextLap();
                  if (IsPreviousLap || IsCurrentLap)
                  {
                    DLSStatusBlockProperty lStatusBlockProperty = IsPreviousLap ? StaticPrevious : StaticCurrent;

                    data.Slice(sEmbeddedData.StructSize + lHeaderLen, lStatusBlockProperty.StatusBlock.Length).CopyTo(lStatusBlockProperty.StatusBlock);
                    if (IsPreviousLap)
                    {
                      RaiseNotify(StaticPrevious);
                    }
                  }
                }
                break;
              case 3:
                sDataLoggerInfo lLoggerInfo;
                lData.ToObject<sDataLoggerInfo>(0, lData.Length, out lLoggerInfo);
                // CarInfoProperty exists here because DcpLoaded is only reached after
                // SetDcpConfiguration created it.
                CarInfoProperty.Value = lLoggerInfo.Car;
                break;
              case 4:
                // Stored before CheckForNextLap, which uses it when the source's own trigger stamp
                // is 0 or uint.MaxValue.
                LapTriggerTimeData = lData.ToUInt32BigEndian();
                CheckForNextLap();
                break;
              case 5:
                CheckForNextLap();
                if (IsPreviousLap || IsCurrentLap)
                {
                  (IsPreviousLap ? StaticPrevious : StaticCurrent).EndOfLapTimeStamp = (uint)lData.AsRef<uint32>();
                }
                break;
            }
          }
          catch (Exception lEx)
          {
            Logging.Write(string.Format("DLSStream.BlockReceived - EmbeddedData BlockType: {0}", lBlockType), lEx);
            throw;
          }
        }
      }
      catch (Exception lEx)
      {
        Logging.Write("DLSStream.BlockReceived", lEx);
        throw;
      }
    }

    internal void CheckForNextLap()
    {
      try
      {
        // The trigger stamp falls back to the embedded type 4 time, then to the chunk time when it
        // is 0 or not newer than the last trigger used. A lap is triggered only with a valid
        // stamp, when LastTimeStamp has reached it or BlockCount is 1, and when the source's
        // outing and lap match neither static state. Example: current (2,5), previous (2,4); the
        // source reports (2,6) and a trigger follows, while (2,4) makes IsPreviousLap true for
        // late data.
        IRawDataSource lDataSource = RawDataSource;
        uint lTimeStamp = lDataSource.LapTriggerTimeStamp;
        if (LapTriggerTimeData != uint.MaxValue)
        {
          if (lTimeStamp == 0 || RawDataSource.LapTriggerTimeStamp == uint.MaxValue)
          {
            lTimeStamp = LapTriggerTimeData;
          }
        }
        if (lTimeStamp == 0 || lTimeStamp <= LastAddedLapTriggerTime)
        {
          lTimeStamp = lDataSource.ChunkTimeStamp;
        }
        if (lTimeStamp != uint.MaxValue)
        {
          if (lTimeStamp <= LastTimeStamp || BlockCount == 1)
          {
            if (StaticCurrent.Outing != lDataSource.CurrentOuting || StaticCurrent.AbsoluteLap != lDataSource.CurrentLap)
            {
              if (StaticPrevious.Outing != lDataSource.CurrentOuting || StaticPrevious.AbsoluteLap != lDataSource.CurrentLap)
              {
                // Recorded before the call so a repeated stamp from the source falls back to the
                // chunk time next time.
                LastAddedLapTriggerTime = lTimeStamp;
                OnLapTriggerReceived(lTimeStamp, (int)lDataSource.CurrentOuting, (int)lDataSource.CurrentLap, (int)lDataSource.CurrentUserOuting, (int)lDataSource.CurrentUserLap);
              }
            }
          }
        }

        IsPreviousLap = StaticPrevious.Outing == lDataSource.CurrentOuting && StaticPrevious.AbsoluteLap == lDataSource.CurrentLap;
        IsCurrentLap = StaticCurrent.Outing == lDataSource.CurrentOuting && StaticCurrent.AbsoluteLap == lDataSource.CurrentLap;
      }
      catch (Exception lEx)
      {
        Logging.Write("DLSStream.CheckForNextLap", lEx);
        throw;
      }
    }

    /// <summary>
    /// Stores a status block's data (without its 4-byte time stamp) at the block's offset in the
    /// dynamic state of the lap the data source is in; other laps are dropped.
    /// </summary>
    internal void SetDynamicStatusBlockData(DLSBlock block, Span<byte> data)
    {
      CheckForNextLap();
      if (!IsPreviousLap && !IsCurrentLap) return;
      DLSStatusBlockProperty lStatusBlockProperty = IsPreviousLap ? DynamicPrevious : DynamicCurrent;
      // The copy is clamped to StatusDataSize and lands at the block's offset in the shared
      // buffer. Example: offset 16, size 8, 12 bytes of data: 8 bytes go to positions 16 to 23.
      data.Slice(0, Math.Min((int)block.StatusDataSize, data.Length)).CopyTo(lStatusBlockProperty.StatusBlock.AsSpan((int)block.StatusDataOffset));
      // OR keeps the flag set until ChunkProcessed clears it.
      DynamicPreviousChanged |= IsPreviousLap;
    }

    void IRawDataSink.ChunkProcessed(bool packetLost)
    {
      try
      {
        // Batches DynamicPrevious notifications to one per chunk.
        if (DynamicPreviousChanged)
        {
          DynamicPreviousChanged = false;
          RaiseNotify(DynamicPrevious);
        }
      }
      catch (Exception lEx)
      {
        Logging.Write("DLSStream.ChunkProcessed", lEx);
        throw;
      }
    }

    internal void RaiseBlockReceived(DLSBlock block, DLSBlockData[] blockDataArray)
    {
      try
      {
        // The last element carries the newest stamp. BeforeLastTimeStamp only takes the old value
        // when time advances, and LastTimeStamp never decreases.
        if (LastTimeStamp < blockDataArray[blockDataArray.Length - 1].InternalTimeStamp)
        {
          BeforeLastTimeStamp = LastTimeStamp;
          LastTimeStamp = blockDataArray[blockDataArray.Length - 1].InternalTimeStamp;
        }

        LastTimeStamp = Math.Max(LastTimeStamp, blockDataArray[blockDataArray.Length - 1].InternalTimeStamp);

        base.RaiseBlockReceived(block, blockDataArray);
      }
      catch (Exception lEx)
      {
        Logging.Write("DLSStream.RaiseBlockReceived", lEx);
        throw;
      }
    }

    private uint BeforeLastTimeStamp = 0;

    private ulong DCPIdentLoadAttempt;
    private DateTime DCPIdentLoadAttemptTimeUtc = DateTime.UtcNow;

    private void LoadDCPConfig(ulong dcpIdent)
    {
      // A failed ident is not retried within 1000 ms; a failure at t=0 makes blocks at t=400 ms
      // return here.
      if (DCPIdentLoadAttempt == dcpIdent)
      {
        if (DateTime.UtcNow.Subtract(DCPIdentLoadAttemptTimeUtc).TotalMilliseconds < 1000.0)
        {
          return;
        }
      }

      try
      {
        // The same ident already loaded needs no reload; a different ident rebuilds the whole
        // configuration.
        if (CurrentState >= DecoderState.DcpLoaded && DCPIdent == dcpIdent) return;
        DCPIdent = dcpIdent;
        DcpInfo = Decoder.GetDcpConfig(dcpIdent);

        SetDcpConfiguration();

        // A signature carrying a password holds the stream in PasswordRequired until the decoder's
        // handler accepts it. A refusal throws into the catch below.
        if (SignatureExtension.Decode(in Signature, out string lHint, out SecureString lPassword))
        {
          if (!lPassword.IsNullOrEmpty())
          {
            SetCurrentState(DecoderState.PasswordRequired);
            if (!Decoder.RaisePasswordRequired(lHint, lPassword))
              throw new InvalidDataException(string.Format("The password isn't correct!\r\n\r\nHint: {0}", lHint));
          }
        }
        SetCurrentState(DecoderState.DcpLoaded);
        Decoder.SetActiveStream(this);
      }
      catch (Exception lEx)
      {
        // Errors are logged, not rethrown, so BlockReceived carries on and drops blocks until a
        // later retry succeeds.
        SetCurrentState(DecoderState.DcpNotAvailable);
        DCPIdentLoadAttempt = dcpIdent;
        DCPIdentLoadAttemptTimeUtc = DateTime.UtcNow;
        Logging.Write("DLSStream.LoadDCPConfig", lEx, false);
      }
    }

    private DLSBlock GetBlock(int blockId)
    {
      // Fills gaps with empty blocks so any id is addressable. Example: count 1, id 3 adds three
      // blocks, giving count 4.
      while (blockId >= _Blocks.Count)
      {
        _Blocks.Add(new DLSBlock(this));
      }
      return _Blocks[blockId];
    }

    private void SetDcpConfiguration()
    {
      try
      {
        // A retried load starts again from empty lists, so nothing is added twice.
        _Blocks.Clear();
        _MeasBlocks.Clear();
        _Properties.Clear();
        // The four lap-state properties always come first, then CarInfo.
        _Properties.Add(StaticPrevious);
        _Properties.Add(StaticCurrent);
        _Properties.Add(DynamicPrevious);
        _Properties.Add(DynamicCurrent);

        DcpConfig = new DcpConfig();
        DcpConfig.Deserialize(DcpInfo);

        foreach (var item in DcpConfig.PIDBlockDefinitions)
        {
          var lBlock = GetBlock((int)item.PidBlockNr);
          lBlock.PIDBlockDef = item;
          if (item.StatusDataSize != 0)
          {
            lBlock.IsStatusBlock = true;
            lBlock.IncludeInConvert = true;
            lBlock.StatusDataOffset = item.StatusDataOffset;
            lBlock.StatusDataSize = item.StatusDataSize;
            // Status block payload is its status data plus a 4-byte time stamp.
            lBlock.Size = (int)lBlock.StatusDataSize + 4;
          }
          else
          {
            sDCPBlockDefinition lDCPBlockDef;
            lDCPBlockDef = DcpConfig.DCPBlockDefinitions.find(item.DcpBlockId);
            long lMeasTimeResolution = sRasterStruct.RasterToTimeResolution(lDCPBlockDef.MeasRaster) * (int)lDCPBlockDef.MeasFactor;
            long lConditionedTimeResolution = sRasterStruct.RasterToTimeResolution(lDCPBlockDef.ConditionRaster) * (int)lDCPBlockDef.ConditionFactor;

            lBlock.Index = _MeasBlocks.Count;
            // Frequency is the time base divided by a period. Min uses the longer period and Max
            // the shorter, unless no condition raster applies. Example: measuring 10, conditioned
            // 40 gives Min R/40 and Max R/10.
            lBlock.MinFrequency = tTimestamp.ResolutionDbl / ((lDCPBlockDef.ConditionFactor == 0) || (lConditionedTimeResolution == 0) ? lMeasTimeResolution : Math.Max(lMeasTimeResolution, lConditionedTimeResolution));
            lBlock.MaxFrequency = tTimestamp.ResolutionDbl / ((lDCPBlockDef.ConditionFactor == 0) || (lConditionedTimeResolution == 0) ? lMeasTimeResolution : Math.Min(lMeasTimeResolution, lConditionedTimeResolution));
            if (item.IsHighspeedBlock)
            {
              lBlock.TimestampFrequency = 1.0 / item.TimestampFrequency / item.SampleFrequency;
            }
            _MeasBlocks.Add(lBlock);
          }
        }

        var lDynamicPreviousProperties = new List<Property>();
        var lDynamicCurrentProperties = new List<Property>();
        _Channels.Clear();

        foreach (var item in DcpConfig.Channels)
        {
          // Channels wider than 64 bits are skipped entirely.
          if (item.BitCount > 64)
          {
            continue;
          }
          // Block 0xFFFFFFFF marks the time channel: it becomes TimeChannel and is kept out of
          // _Channels.
          if (item.RecordingPidBlockNr == 4294967295U)
          {
            item.Name = Constants.xTime;
            item.RecordingPidBlockNr = 0xFFFFFFFF;
            item.RecordingMask = 0xFFFFFFFF;
            item.RecordingOffset = 0x00000000;
            TimeChannel = new DLSChannel(null, -1, -1, DcpConfig, item);
            continue;
          }
          var lBlock = GetBlock((int)item.RecordingPidBlockNr);
          if (lBlock.IsStatusBlock)
          {
            // Rebases the offset from the block's payload (after its 4-byte stamp) to the shared
            // status buffer. Example: StatusDataOffset 32 and RecordingOffset 6 give 34.
            item.RecordingOffset += lBlock.StatusDataOffset - 4;
            item.Flags |= sChannelDefinition.sFlags.StatusblockChannel;
            lDynamicPreviousProperties.Add(new DLSDynamicProperty(DynamicPrevious, item));
            lDynamicCurrentProperties.Add(new DLSDynamicProperty(DynamicCurrent, item));
          }
          else
          {
            _Channels.Add(lBlock.CreateChannel(_Channels.Count, DcpConfig, item));
          }
        }
        DynamicPrevious.Children = lDynamicPreviousProperties.ToArray();
        DynamicCurrent.Children = lDynamicCurrentProperties.ToArray();

        // The dynamic buffers end where the furthest status block ends. Example: blocks at (0,16)
        // and (16,8) give 24 bytes.
        uint lStatusSize = 0;
        foreach (var lItem in _Blocks)
        {
          if (lItem.IsStatusBlock)
          {
            lStatusSize = Math.Max(lStatusSize, lItem.StatusDataOffset + lItem.StatusDataSize);
          }
        }
        DynamicPrevious.StatusBlock = new byte[(int)lStatusSize];
        DynamicCurrent.StatusBlock = new byte[(int)lStatusSize];

        DcpConfig.GetSignature(DcpInfo, out Signature);

        CarInfoProperty = new DLSProperty(this, PropertyType.Stream, "CarInfo", string.Empty);
        _Properties.Capacity++;
        _Properties.Add(CarInfoProperty);
        CreateStaticProperties();
      }
      catch (Exception lEx)
      {
        Logging.Write("DLSStream.SetDcpConfiguration", lEx);
        // A partly filled configuration is replaced by an empty one. The exception reaches
        // LoadDCPConfig, which marks the DCP as not available.
        DcpConfig = new DcpConfig();
        throw new ConverterException(ConverterExceptionCode.InvalidDcpVersion);
      }
    }

    /// <summary>
    /// Root element type for the static state data descriptor file read by CreateStaticProperties.
    /// </summary>
    [ComVisible(false)]
    [XmlType("StaticFields")]
    public class DLSStaticPropertiesRoot : List<DLSStaticProperty>
    {
      public DLSStaticPropertiesRoot() : base() { }
    }

    internal delegate void ChunkReceivedDelegate(Span<byte> data);

    private void CreateStaticProperties()
    {
      // The descriptor file is optional; without it the static states have no children.
      if (!File.Exists(Decoder.StaticStateDataDescriptorFile)) return;

      try
      {
        DLSStatusBlockProperty[] lStatusProperties = [StaticPrevious, StaticCurrent];
        byte[] lData = File.ReadAllBytes(Decoder.StaticStateDataDescriptorFile);
        XmlSerializer xmlSerializer = new XmlSerializer(typeof(DLSStaticPropertiesRoot));

        foreach (DLSStatusBlockProperty lStatusProperty in lStatusProperties)
        {
          using MemoryStream lStream = new MemoryStream(lData);
          // Deserialized once per state so each gets its own elements, each bound to its own
          // status block; shared elements would end up pointing at StaticCurrent.
          DLSStaticPropertiesRoot lRoot = (DLSStaticPropertiesRoot)xmlSerializer.Deserialize(lStream);
          lStatusProperty.Children = new Property[lRoot.Count];
          for (int i = 0; i < lRoot.Count; i++)
          {
            DLSStaticProperty lElement = lRoot[i];
            lElement.StatusBlockProperty = lStatusProperty;
            lStatusProperty.Children[i] = lElement;
          }
        }
      }
      catch (Exception lEx)
      {
        // Errors are logged only, so a bad descriptor does not stop the configuration load.
        Logging.Write("DLSStream.CreateStaticProperties", lEx);
      }

    }
  }
}
