/*
 * Builds recording blocks and channels from a DCP configuration read through DcpIniReader, then
 * pushes incoming block bytes through them. LoadDcpConfiguration runs under DcpConfigSync and
 * tries at most once per second, or at once when the resolved INI path changes. It logs at most
 * every five seconds, adds generic lap-based, statistic and distance channels, and appends a
 * 32-bit time channel to each PID block. AppendData copies raw bytes into a block, extracts
 * samples, stores the raw packet and sends it, while holding DcpConfigSync and then the block.
 * Derived classes supply the channel and block instances, packet storage and sending.
 * AddLapTrigger and AppendStatisticBlock build records for the generic blocks and feed them
 * through the same AppendData path.
 */
namespace SelveVio.Telemetry;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

public abstract class FM40CarStream : IWdsCarStream, IDisposable
{
    public bool ConfigLoaded { get; private set; }

    /// <summary>
    /// Indexed by PidBlockNr and replaced on every successful configuration load.
    /// </summary>
    private protected Block[] Blocks;

    private protected sChannelDefinition TimeChannelDef;
    private protected sChannelDefinition LapNoChannelDef;
    private protected sChannelDefinition LapFuelChannelDef;
    private protected sChannelDefinition DistChannelDef;
    private protected sChannelDefinition DistSourceChannelDef;

    private protected Ixdalin.Types.DCP.sPIDBlockDefinition LapBasedBlockDef;
    private protected Ixdalin.Types.DCP.sPIDBlockDefinition StatisticBlockDef;

    /// <summary>
    /// Third identification byte, copied from the reader only after a successful load.
    /// </summary>
    public byte DcpVersion => DcpIdent[2];
    public bool HighByteOrder { get; private set; }

    IBlock[] IWdsCarStream.Blocks => Blocks;
    sChannelDefinition IWdsCarStream.TimeChannelDef => TimeChannelDef;
    sChannelDefinition IWdsCarStream.LapNoChannelDef => LapNoChannelDef;
    sChannelDefinition IWdsCarStream.DistSourceChannelDef => DistSourceChannelDef;
    sChannelDefinition IWdsCarStream.DistChannelDef => DistChannelDef;

    protected byte[] IniFileContent { get; private set; }

    private string IniFolder;
    public string CarName { get; private set; }
    public ushort CarId { get; private set; }
    public byte CarStreamId { get; private set; }
    public byte[] DcpIdent { get; } = new byte[3];

    private protected DcpConfig DcpConfig { get; set; } = new DcpConfig();
    /// <summary>
    /// Shared by loading and appending, so a reload cannot replace DcpConfig, Blocks or Channels
    /// while a block is being appended.
    /// </summary>
    private protected readonly object DcpConfigSync = new();

    /// <summary>
    /// Keyed by channel name, ignoring case; a later channel with the same name replaces an earlier
    /// one.
    /// </summary>
    private protected Dictionary<string, Channel> Channels = new(StringComparer.InvariantCultureIgnoreCase);

    /// <summary>
    /// Start of the current five-second window in which load messages may be logged.
    /// </summary>
    private DateTime IniFileLoadTimeUtc = DateTime.MinValue;
    /// <summary>
    /// Time of the last real load attempt, used for the one-second retry throttle.
    /// </summary>
    private DateTime IniFileLoadAttemptUtc = DateTime.MinValue;

    internal FM40CarStream(string carName, ushort carId, string iniFolder, byte carStreamId)
    {
        CarName = carName;
        CarId = carId;
        IniFolder = iniFolder;
        CarStreamId = carStreamId;

    }

    ~FM40CarStream()
    {
        Dispose(false);
    }

    void IDisposable.Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {

    }

    protected string IniFile { get; private set; }

    bool IWdsCarStream.LoadDcpConfiguration(byte[] dcpIdent, byte[] iniFileContent)
    {
        lock (DcpConfigSync)
        {
            // Holds the result of the latest call only, so a throttled or failed attempt reports
            // false even though earlier Blocks stay in place.
            ConfigLoaded = LoadDcpConfiguration(dcpIdent, iniFileContent);
        }
        return ConfigLoaded;
    }

    protected virtual bool LoadDcpConfiguration(byte[] dcpIdent, byte[] iniFileContent)
    {
        var nowUtc = DateTime.UtcNow;
        var dcpIniReader = new DcpIniReader(IniFolder, iniFileContent, dcpIdent);
        // True when the reader resolves to a different INI path than the previous call did.
        var changed = IniFile != dcpIniReader.FilePath;
        // Example: a failed attempt at t=0 s and a call at t=0.4 s with the same path gives no
        // retry and returns false; at t=1.0 s it tries again.
        var retry = changed || nowUtc.Subtract(IniFileLoadAttemptUtc).TotalMilliseconds >= 1000;
        // Error messages are logged only on retries that fall at least 5 s after the last logged
        // window.
        var errorReport = retry && (nowUtc.Subtract(IniFileLoadTimeUtc).TotalMilliseconds >= 1000 * 5);
        if (errorReport)
        {
            IniFileLoadTimeUtc = nowUtc;
            Logging.Write($"{CarName}: Loading DCP-Configuration for {dcpIdent[1]:X2}{dcpIdent[0]:X2} Version {dcpIdent[2]:X2}", ConsoleColor.Yellow);
        }
        // Updated even when no retry happens, so the next comparison uses the latest resolved
        // path.
        IniFile = dcpIniReader.FilePath;
        if (!retry)
            return false;

        IniFileLoadAttemptUtc = nowUtc;

        if (!dcpIniReader.Load(out var errorMessage))
        {
            if (errorReport)
            {
                Logging.Write($"{CarName}: DCP-Configuration {Path.GetFileNameWithoutExtension(IniFile)} - {errorMessage}", ConsoleColor.Red);
            }
            return false;
        }
        Logging.Write(CarName + ": DCP-Configuration " + IniFile + " loaded", ConsoleColor.Green);


        IniFileContent = dcpIniReader.IniFileContent;
        DcpConfig = dcpIniReader.DcpConfig;

        TimeChannelDef = dcpIniReader.TimeChannel;
        LapNoChannelDef = dcpIniReader.LapNoChannel;
        LapFuelChannelDef = dcpIniReader.LapFuelChannel;
        DistSourceChannelDef = dcpIniReader.DistChannel;
        // The generic block and channel definitions go into DcpConfig before the loop below walks
        // its block definitions and channels.
        AddLapBasedChannels();
        AddStatisticChannels();

        // Array length is the number of block definitions while entries are indexed by PidBlockNr,
        // so block numbers must run from 0 to Count-1.
        Blocks = new Block[DcpConfig.PIDBlockDefinitions.Count];
        // Drops channels from any previous configuration before the new ones are registered.
        Channels.Clear();
        foreach (var pidBlockDef in DcpConfig.PIDBlockDefinitions)
        {
            Block block = CreateBlock();
            var iBlockId = pidBlockDef.PidBlockNr;
            // Captured before PidBlockSize is enlarged by the time channel, so Init receives the
            // original payload size.
            var blockSize = pidBlockDef.PidBlockSize;
            var dcpBlockDef = DcpConfig.DCPBlockDefinitions.find(pidBlockDef.DcpBlockId);

            // Added before the channel query below so the new xdist definition can be picked up
            // with the block's channels.
            if (DistSourceChannelDef?.RecordingPidBlockNr == pidBlockDef.Id)
            {
                AddDistChannel(pidBlockDef, DistSourceChannelDef);
            }

            var channels = new List<Channel>();
            foreach (var ch in DcpConfig.Channels.Where(c => c.RecordingPidBlockNr == iBlockId))
            {
                var channel = CreateChannel(ch);
                channels.Add(channel);
            }

            // The time stamp sits right after the payload (offset = old block size, 32 bits). Its
            // gain defaults to 0.001 when no time channel is configured. Block 0 gets the name
            // "Time-1".
            sChannelDefinition timeChannelDef = new()
            {
                Id = DcpConfig.Channels.NextId,
                Name = $"Time-{iBlockId + 1}",
                Unit = "s",
                BitCount = 32,
                RecordingPidBlockNr = iBlockId,
                RecordingOffset = pidBlockDef.PidBlockSize,
                Gain = dcpIniReader.TimeChannel?.Gain ?? 0.001,
            };
            DcpConfig.Channels.Add(timeChannelDef);
            var timeChannel = CreateChannel(timeChannelDef);
            timeChannel.IsTimeChannel = true;
            channels.Add(timeChannel);
            // Example: a 20-byte block grows to 24 bytes to hold the appended time stamp.
            pidBlockDef.PidBlockSize += (timeChannelDef.BitCount / 8);

            block.Init(pidBlockDef, dcpBlockDef, blockSize, channels.ToArray(), timeChannel);
            Blocks[iBlockId] = block;

            foreach (var channel in channels)
            {
                // Registers the block's channels, including its time channel, by name.
                Channels[channel.ChannelDef.Name] = channel;
            }
        }
        HighByteOrder = dcpIniReader.HighByteOrder;

        dcpIniReader.DcpIdent.CopyTo(this.DcpIdent, 0);
        return true;
    }

    /// <summary>
    /// Defines the 8-bit laptrig and 16-bit lapno_tele channels, whose layout must match
    /// sLapBasedDataBlock (one byte plus one ushort).
    /// </summary>
    private void AddLapBasedChannels()
    {
        sChannelDefinition[] lapBasedChannelDefs =
        [
            new sChannelDefinition() { Name = "laptrig", BitCount = 8, RecordingMask = 1,
                Format = new Ixdalin.Types.DCP.sFormat(){ Len = 5, Dec = 0, Style = Ixdalin.Types.DCP.SignalKind.Digital}, ViewMax = 1},

            new sChannelDefinition() { Name = "lapno_tele", BitCount = 16,
            Format = new Ixdalin.Types.DCP.sFormat(){ Len = 5, Dec = 0, Style = Ixdalin.Types.DCP.SignalKind.Digital}, ViewMax = 65535},
        ];

        LapBasedBlockDef = DcpConfig.CreateGenericBlockDef("Lap-based channels");
        DcpConfig.AddGenericChannels(LapBasedBlockDef, lapBasedChannelDefs);
    }

    /// <summary>
    /// Defines the 16-bit quality channel, matching the single short in sStatisticDataBlock.
    /// </summary>
    private void AddStatisticChannels()
    {
        sChannelDefinition[] statisticChannelDefs =
        [
            new sChannelDefinition() { Name = "quality", BitCount = 16, RecordingMask = 0,
                Format = new Ixdalin.Types.DCP.sFormat(){ Len = 5, Dec = 0, Style = Ixdalin.Types.DCP.SignalKind.Digital}, ViewMax = 20},
        ];

        StatisticBlockDef = DcpConfig.CreateGenericBlockDef("Statistic channels");
        DcpConfig.AddGenericChannels(StatisticBlockDef, statisticChannelDefs);
    }

    /// <summary>
    /// xdist copies the source's data type, scaling, format and view range, but widens to at least
    /// 32 bits: a 16-bit source gives 32 and a 64-bit source stays 64.
    /// </summary>
    private void AddDistChannel(Ixdalin.Types.DCP.sPIDBlockDefinition pidBlockDef, sChannelDefinition distSourceChannelDef)
    {
        DistChannelDef = new sChannelDefinition()
        {
            Name = "xdist",
            Unit = "m",
            DataType = distSourceChannelDef.DataType,
            BitCount = Math.Max(32u, distSourceChannelDef.BitCount),
            RecordingMask = 0,
            Offset = distSourceChannelDef.Offset,
            Gain = distSourceChannelDef.Gain,
            Format = distSourceChannelDef.Format,
            ViewMin = distSourceChannelDef.ViewMin,
            ViewMax = distSourceChannelDef.ViewMax,
        };

        DcpConfig.AddGenericChannels(pidBlockDef, [DistChannelDef]);
    }


	/// <summary>
	/// Pack = 1 removes padding, so the struct is exactly 3 bytes, matching the lap-based channel
	/// layout.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct sLapBasedDataBlock
    {
        public byte LapTrigger;
        public ushort LapNo;
    }

	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	struct sStatisticDataBlock
    {
        public short Quality;
    }


    void IWdsCarStream.BeginRecording()
    {
        BeginRecording();
    }

    void IWdsCarStream.EndRecording()
    {
        EndRecording();
    }

    void IWdsCarStream.AddLapTrigger(uint currTimeStamp, ulong LapNo)
    {
        AddLapTrigger(currTimeStamp, LapNo);
    }

    void IWdsCarStream.AppendData(uint currTimeStamp, ulong currDistance, uint blockId, ReadOnlySpan<byte> blockData)
    {
        // blockId indexes Blocks directly; an id outside the array throws.
        var block = Blocks[blockId];
        AppendData(currTimeStamp, currDistance, block, blockData);
    }


    protected virtual void BeginRecording()
    {
        foreach (var block in Blocks)
        {
            block.Initialize();
        }
    }

    protected virtual void EndRecording()
    {
        // Calls Dispose(true); the base Dispose does nothing, so any cleanup comes from derived
        // overrides.
        Dispose(true);
    }

    private protected virtual void AppendData(uint currTimeStamp, ulong currDistance, Block block, ReadOnlySpan<byte> blockData)
    {
        // Lock order is DcpConfigSync first, then the block; any other code taking both must keep
        // this order to avoid deadlock.
        lock (DcpConfigSync)
        {
            lock (block)
            {
                block.CopyToBuffer(currTimeStamp, currDistance, blockData);
                // Extracts the channel samples from the buffer just filled; the returned sample
                // index travels with the packet to SendCarData.
                var sampleIndex = block.AppendChannelData();
                var packetIndex = StoreRawPacket(currTimeStamp, currDistance, block);
                SendCarData(packetIndex, block, block.ReadOnlyBuffer, sampleIndex);
            }
        }
    }

    private protected abstract Channel CreateChannel(sChannelDefinition channelDef);
    private protected abstract Block CreateBlock();
    private protected abstract uint StoreRawPacket(uint timestamp, ulong distance, IBlock block);
    private protected abstract bool SendCarData(uint packetIndex, IBlock block, ReadOnlySpan<byte> data, Ixdalin.DFA.SampleIndexType sampleIndex);

    /// <summary>
    /// Writes two records, trigger 1 at the time stamp and trigger 0 at time stamp + 1, giving a
    /// one-tick pulse with distance 0.
    /// </summary>
    protected virtual void AddLapTrigger(uint currTimeStamp, ulong LapNo)
    {
        var lapBasedBlock = Blocks[LapBasedBlockDef.Id];
        Span<sLapBasedDataBlock> lapBasedDataBlocks = stackalloc sLapBasedDataBlock[1];
        lapBasedDataBlocks[0].LapTrigger = 1;
        // Converts the lap number into the 16-bit LapNo field through AssignTo.
        LapNo.AssignTo(out lapBasedDataBlocks[0].LapNo);
        AppendData(currTimeStamp, 0, lapBasedBlock, lapBasedDataBlocks.AsBytes());

        lapBasedDataBlocks[0].LapTrigger = 0;
        AppendData(currTimeStamp + 1, 0, lapBasedBlock, lapBasedDataBlocks.AsBytes());
    }

    private DateTime StatisticBlockDateTimeUtc = DateTime.UtcNow;
    internal void AppendStatisticBlock(CarImpl carImpl)
    {
        var nowUtc = DateTime.UtcNow;

        // Emits at most one statistic record per second.
        if (nowUtc.Subtract(StatisticBlockDateTimeUtc).TotalMilliseconds < 1000)
            return;

        if (!ConfigLoaded)
            return;

        lock (carImpl.SyncAppendData)
        {
            // Extrapolates from the car's last time stamp: 0.25 s of elapsed real time at gain
            // 0.001 adds 250 ticks.
            var currTimeStamp = carImpl.CurrTimeStamp
                + (uint)(nowUtc.Subtract(carImpl.CurrTimeStampRealTimeUtc).TotalSeconds / (TimeChannelDef?.Gain ?? 0.001));
            var statisticBlock = Blocks[StatisticBlockDef.Id];
            Span<sStatisticDataBlock> statisticDataBlocks = stackalloc sStatisticDataBlock[1];
            carImpl.BlocksPerSec.AssignTo(out statisticDataBlocks[0].Quality);
            
            AppendData(currTimeStamp, 0, statisticBlock, statisticDataBlocks.AsBytes());
            // Moved only after a record is appended, so calls skipped because no configuration is
            // loaded do not restart the one-second wait.
            StatisticBlockDateTimeUtc = nowUtc;
        }
    }
}
