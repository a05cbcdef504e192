/*
 * Turns externally received telemetry packets into a recording. Construction builds one Block per
 * PID block of the car's generic configuration, binds the lap, outing, lap fuel and distance
 * channels and starts recording. Each AppendData call logs the raw packet to a temporary capture
 * file and corrects its timestamp for backward jumps. The packet is then buffered in its block,
 * and it is stored and forwarded only once a first lap beacon exists and a distance is known. Lap
 * beacons are synthesized on lap or outing changes or on forced triggers, and are written as
 * rising and falling edges into the generic lap block. The append paths share the SyncAppendData
 * lock and drop data once EndRecording has cleared WdsCarStream.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Ixdalin.DFA;
using Ixdalin.Tools;
using Ixdalin.Types.DCP;
using SelveVio.Telemetry;

namespace SelveVio.ExternalTelemetry;

internal class CarStream
{
	/// <summary>
	/// Packed to 9 bytes with no padding. Field order and sizes follow the laptrig, lapno_tele,
	/// outingno_tele and time channels that DcpConfigEx defines for the lap block; only the first
	/// three fields are set here.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	private struct sLapBeaconBlock
	{
		public byte LapTrig;
		public ushort LapNo;
		public ushort OutingNo;
		public uint Timestamp;
	}

	/// <summary>
	/// Packed to 6 bytes, matching the quality and time channels of the generic quality block; only
	/// Quality is set before appending.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	private struct sQualityBlock
	{
		public ushort Quality;
		public uint Timestamp;
	}

	/// <summary>
	/// Temporary capture file. After the header, each record is a long tick count and an int kind:
	/// kind 1 carries a forced lap trigger value, and kind 2 carries a block id, a length and the
	/// packet bytes.
	/// </summary>
	private BinaryWriter StreamFile;

	private readonly SingleLock<WdsCarStream> WdsCarStreamLocker = new();

	/// <summary>
	/// Set to null by EndRecording; the append paths check for null and drop data afterwards.
	/// </summary>
	internal WdsCarStream WdsCarStream
	{
		get => WdsCarStreamLocker.Item;
		set => WdsCarStreamLocker.Attach(value);
	}

	private DataStreamWriter CarDataBufferStream;

	/// <summary>
	/// Raw trigger time without TimestampOffset; uint.MaxValue means no forced lap trigger is
	/// pending.
	/// </summary>
	private uint ForceLapTrigger = uint.MaxValue;

	private DcpConfig DcpConfig { get; set; } = new();

	private DcpConfig DcpConfigExport { get; set; } = new();

	private object DcpConfigSync { get; } = new();

	protected Car Car;

	private DateTime FirstRecordDateTime = DateTime.MinValue;

	protected uint LastRecordTimestamp;

	private DateTime LastRecordDateTime = DateTime.MinValue;

	// blocks where the car data are written to
	protected Block[] Blocks;

	// basic packet statistic
	internal uint PacketCount;

	/// <summary>
	/// NaN until the first valid distance is seen; packets are not stored while it stays NaN.
	/// </summary>
	private double LastDistance = double.NaN;

	/// <summary>
	/// Accumulated shift added to every raw packet timestamp, so recorded time keeps rising after
	/// the source jumps back.
	/// </summary>
	private uint TimestampOffset;

	/// <summary>
	/// Added to the raw distance, so recorded distance starts at zero and does not decrease.
	/// </summary>
	private double DistanceOffset;

	/// <summary>
	/// Last forward distance step, reused as the assumed step whenever the raw distance drops.
	/// </summary>
	private double LastDistanceDelta;

	internal tTimestamp CurrentTimestamp { get; private set; }

	private object SyncAppendData = new();
	/// <summary>
	/// Static, so consecutive recordings in the process get different identifiers; only its low
	/// byte is passed on.
	/// </summary>
	private static ushort CurrStreamIdent;

	/// <summary>
	/// uint.MaxValue while no lap change is pending; otherwise the beacon time waiting for both lap
	/// and outing numbers.
	/// </summary>
	private uint LapBeaconTimestamp = uint.MaxValue;
	private Channel LapNoChannel;
	private Channel OutingNoChannel;
	private Channel LapFuelChannel;
	private Channel DistanceChannel;
	private uint FirstRecordTimestamp;
	/// <summary>
	/// Stays false until the first beacon is written; until then packets only reach their block
	/// buffer.
	/// </summary>
	private bool HasFirstLapBeacon;
	private const byte PrevLapValueCount = 2;

	private WdsCarStream.sPreviousLap PreviousLap = new(PrevLapValueCount);
	private bool LapNoReceived;
	private bool OutingNoReceived;
	private ushort LapNo;
	private ushort OutingNo;

	/// <summary>
	/// WdsCarStream must exist before LoadDcpConfiguration, which builds channels on it and starts
	/// recording.
	/// </summary>
	public CarStream(Car car)
	{
		Car = car;
		WdsCarStream = new WdsCarStream(car);
		// The export copy is serialized on demand and synchronized with DcpConfig under
		// DcpConfigSync.
		WdsCarStream.GetSerializedDcpConfig = () => DcpConfigExport.SynchronizeAndSerialize(DcpConfig, DcpConfigSync);
		WdsCarStream.WriteHeaderInfo = (fileData, header) => {};

		LoadDcpConfiguration();
	}

	internal void BeginRecording()
	{
		foreach (var block in Blocks)
		{
			block.Initialize();
		}

		// The second identifier is the product truncated to a byte; for example, ident 9 gives
		// 261, which is passed as 5.
		CurrStreamIdent++;
		WdsCarStream.BeginRecording((byte)CurrStreamIdent, (byte)(CurrStreamIdent * 29), Blocks);

		Car.OnBeginRecording();

		// CreateNew throws if a capture file of that name already exists. The header holds the
		// stream type, the serialized generic configuration and the start ticks, followed by an
		// empty name and value pair before the records.
		StreamFile = new BinaryWriter(new FileStream(WdsCarStream.FilePathBase + "_TeleEmu.tmp", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None), Constants.BOMEncoding, false);
		WdsCarStream.sHeader header = default;
		header.Write(StreamFile, "StreamType", "ExternalTelemetry");
		header.Write(StreamFile, "DcpContent", Car.DcpGeneric.SerializeAsBytes(false));
		header.Write(StreamFile, "StartOfRecording", DateTime.Now.Ticks);
		header.Write(StreamFile, "", "");
	}

	/// <summary>
	/// Holds the append lock, so no packet is written to the disposed file or to a cleared stream.
	/// </summary>
	internal void EndRecording()
	{
		lock (SyncAppendData)
		{
			StreamFile.Dispose();
			WdsCarStream.EndRecording();
			WdsCarStream = null;
		}
	}

	/// <summary>
	/// The getter adds TimestampOffset to a pending trigger, so 1000 with offset 50 reads as 1050.
	/// The setter stores the raw value and logs a kind 1 record, including when ProcessLapBeacon
	/// clears it with uint.MaxValue.
	/// </summary>
	internal uint ForceLapTriggerTimestamp
	{
		get => ForceLapTrigger == uint.MaxValue ? ForceLapTrigger : ForceLapTrigger + TimestampOffset;
		set
		{
			ForceLapTrigger = value;
			StreamFile.Write(DateTime.Now.Ticks);
			StreamFile.Write(1);
			StreamFile.Write(value);
		}
	}

	private bool SendCarData(uint packetIndex, IBlock block, ReadOnlySpan<byte> data, Ixdalin.DFA.SampleIndexType sampleIndex)
	{
		return WdsCarStream.SendCarData(ref CarDataBufferStream, packetIndex, block, data, sampleIndex);
	}

	/// <summary>
	/// Kind 2 record: ticks, kind, block id, byte count, then the packet bytes.
	/// </summary>
	private void WriteDataToStreamFile(uint PIDBlockId, Span<byte> data)
	{
		StreamFile.Write(DateTime.Now.Ticks);
		StreamFile.Write(2);
		StreamFile.Write(PIDBlockId);
		StreamFile.Write(data.Length);
		StreamFile.Write(data);
	}

	/// <summary>
	/// The raw packet is captured before validation, so the file also keeps packets that are later
	/// skipped. PIDBlockId indexes Blocks directly, and PacketCount counts only packets whose
	/// timestamp passed validation.
	/// </summary>
	internal virtual void AppendData(uint PIDBlockId, Span<byte> data)
	{
		lock (SyncAppendData)
		{
			if (WdsCarStream == null)
			{
				return;
			}

			WriteDataToStreamFile(PIDBlockId, data);

			var block = Blocks[PIDBlockId];
			var timestamp = (uint)(block.TimeChannel.GetRawData(data) + TimestampOffset);
			if (!ValidateTimestamp(block, ref timestamp))
			{
				return;
			}

			Interlocked.Increment(ref PacketCount);
			AppendData(block, timestamp, data);
			ProcessLapDataStatistic(data, block);
		}
	}

	/// <summary>
	/// Gain is seconds per tick, so 1/Gain is one second in ticks; blocks with no samples accept
	/// any time. A backward step within one second drops the packet, e.g. gain 0.001, last 50000,
	/// new 49500. A larger jump shifts the offset so the packet lands one block step after the
	/// stream's latest time: latest 80000, block step 100 and raw 2000 give offset 78100 and
	/// timestamp 80100. Only the sub-second case returns false.
	/// </summary>
	private bool ValidateTimestamp(Block block, ref uint timestamp)
	{
		var currDateTime = DateTime.UtcNow;

		if (block != null)
		{
			if (timestamp < block.LastRecordTimestamp && block.Samples != 0)
			{
				// jump back
				if (timestamp >= block.LastRecordTimestamp - 1.0/block.TimeChannel.ChannelDef.Gain)
				{
					Logging.Write($"{Car.Name} - Skipping data because record is less than 1s behind.", ConsoleColor.Blue);
					return false;
				}

				var delta = block.LastRecordTimestamp - block.PrevRecordTimestamp;
				var timestampOffset = LastRecordTimestamp + delta - timestamp;
				TimestampOffset += timestampOffset;
				block.LastRecordTimestamp += timestampOffset;
				timestamp += timestampOffset;
			}

			block.LastRecordDateTime = currDateTime;
			block.PrevRecordTimestamp = block.LastRecordTimestamp;
			block.LastRecordTimestamp = timestamp;
		}

		// The first validated record fixes the stream's start time and start wall clock.
		if (FirstRecordDateTime == DateTime.MinValue)
		{
			FirstRecordDateTime = currDateTime;
			FirstRecordTimestamp = timestamp;
			LastRecordDateTime = currDateTime;
		}

		// The stream-wide latest time only moves forward; AppendQualityBlock extrapolates from it.
		if (LastRecordTimestamp < timestamp)
		{
			LastRecordDateTime = currDateTime;
			LastRecordTimestamp = timestamp;
		}

		return true;
	}

	/// <summary>
	/// After a lap trigger, each packet of the block holding the lap fuel channel stores that value
	/// as the previous lap's consumption and decrements WaitingForLapFuel. The lap is then offered
	/// to SendIfComplete.
	/// </summary>
	private void ProcessLapDataStatistic(Span<byte> data, Block block)
	{
		if (PreviousLap.LapData == null)
		{
			return;
		}

		var changed = false;
		if (PreviousLap.WaitingForLapFuel != 0 && LapFuelChannel != null && block.Id == LapFuelChannel.ChannelDef.RecordingPidBlockNr)
		{
			PreviousLap.LapData.Consumption = LapFuelChannel.GetValue(data);
			PreviousLap.WaitingForLapFuel--;
			changed = true;
		}

		if (changed)
		{
			PreviousLap.SendIfComplete(Car.Service, Car, WdsCarStream);
		}
	}

	/// <summary>
	/// The block buffer is filled with the previous distance first. Packets that arrive before the
	/// first lap beacon or before a valid distance stay only in the buffer. ProcessLapBeacon
	/// re-enters this method to write the beacon edges into the lap block, and these pass the
	/// beacon check because HasFirstLapBeacon is already true.
	/// </summary>
	private void AppendData(Block block, uint timestamp, Span<byte> data)
	{
		if (WdsCarStream == null)
		{
			return;
		}

		var distance = block.DistChannel == null
			? 0UL
			: block.DistChannel.ValueToRawData(LastDistance);
		block.CopyToBuffer(timestamp, distance, data);

		if (!ProcessLapBeacon(timestamp, block))
		{
			return;
		}

		ValidateDistance(block);
		if (double.IsNaN(LastDistance))
		{
			return;
		}

		var sampleIndex = block.AppendChannelData();
		// StoreRawPacket receives the distance computed before ValidateDistance ran; the updated
		// distance sits in the block buffer.
		var index = WdsCarStream.StoreRawPacket(timestamp, distance, block);
		SendCarData(index, block, block.ReadOnlyBuffer, sampleIndex);
		var currentTimestamp = new tTimestamp(timestamp, block.TimeChannel.ChannelDef.Gain);
		// CurrentTimestamp only advances, so an older lap-edge or quality packet does not move it
		// back.
		if ((ulong)CurrentTimestamp < (ulong)currentTimestamp)
		{
			CurrentTimestamp = currentTimestamp;
		}
	}

	/// <summary>
	/// Reads lap and outing numbers from this block when it carries their channels; a missing
	/// channel counts as received. A change is detected against the values at entry, so with a
	/// channel defined, the first beacon waits for a value that differs from the initial zero or
	/// for a forced trigger. The beacon is written once both numbers have been received since the
	/// last beacon. Returns whether any beacon exists yet.
	/// </summary>
	private bool ProcessLapBeacon(uint timestamp, Block block)
	{
		var lapNo = LapNo;
		var outingNo = OutingNo;

		if (LapNoChannel == null)
		{
			if (!HasFirstLapBeacon && !LapNoReceived)
			{
				Logging.Write($"{Car.Name} - LapNo valid, but no lap channel defined", ConsoleColor.Blue);
			}

			LapNoReceived = true;
		}
		else if (LapNoChannel.ChannelDef.RecordingPidBlockNr == block.Id)
		{
			var value = LapNoChannel.GetValue(block.ReadOnlyBuffer);
			if (!double.IsNaN(value))
			{
				if (!HasFirstLapBeacon && !LapNoReceived)
				{
					Logging.Write($"{Car.Name} - LapNo valid", ConsoleColor.Blue);
				}

				Const.AssignTo(value, out LapNo);
				LapNoReceived = true;
			}
		}

		if (OutingNoChannel == null)
		{
			if (!HasFirstLapBeacon && !OutingNoReceived)
			{
				Logging.Write($"{Car.Name} - OutingNo valid, but no outing channel defined", ConsoleColor.Blue);
			}

			OutingNoReceived = true;
		}
		else if (OutingNoChannel.ChannelDef.RecordingPidBlockNr == block.Id)
		{
			var value = OutingNoChannel.GetValue(block.ReadOnlyBuffer);
			if (!double.IsNaN(value))
			{
				if (!HasFirstLapBeacon && !OutingNoReceived)
				{
					Logging.Write($"{Car.Name} - OutingNo valid", ConsoleColor.Blue);
				}

				Const.AssignTo(value, out OutingNo);
				OutingNoReceived = true;
			}
		}

		var lapBlock = Blocks[Car.DcpGeneric.PIDBlockLap.Id];

		// lap change detected?
		if (LapBeaconTimestamp == uint.MaxValue)
		{
			var lapTrigger = ForceLapTriggerTimestamp;
			if ((lapTrigger != uint.MaxValue && lapTrigger <= timestamp) ||
			    LapNo != lapNo || OutingNo != outingNo ||
			    (!HasFirstLapBeacon && LapNoChannel == null && OutingNoChannel == null)) // enforce first lap in any case
			{
				// A pending forced trigger time takes precedence over the packet time.
				LapBeaconTimestamp = lapTrigger != uint.MaxValue ? lapTrigger : timestamp;
				ForceLapTriggerTimestamp = uint.MaxValue;
				// The callback clears the fuel wait count when no lap fuel channel exists, since
				// ProcessLapDataStatistic could never decrement it.
				WdsCarStream.AddLapTrigger(new tTimestamp(LapBeaconTimestamp, lapBlock.TimeChannel.ChannelDef.Gain), ref PreviousLap, OutingNo, LapNo, false, () =>
				{
					if (LapFuelChannel == null)
					{
						PreviousLap.WaitingForLapFuel = 0;
					}
				});
			}
		}

		if (LapBeaconTimestamp != uint.MaxValue && LapNoReceived && OutingNoReceived)
		{
			// finish timestamp block recording
			var lapBeaconTimestamp = LapBeaconTimestamp;
			LapBeaconTimestamp = uint.MaxValue;
			LapNoReceived = false;
			OutingNoReceived = false;

			HasFirstLapBeacon = true;
			// The latest lap entry takes the numbers that are current when both have been
			// received.
			var lapData = WdsCarStream.Laps.Last();
			lapData.OutingNo = OutingNo;
			lapData.LapNo = LapNo;

			// Both edges carry the same lap and outing numbers and are one tick apart.
			Span<sLapBeaconBlock> lapBeaconBlock = stackalloc sLapBeaconBlock[] { new() };
			lapBeaconBlock[0].LapNo = LapNo;
			lapBeaconBlock[0].OutingNo = OutingNo;
			lapBeaconBlock[0].LapTrig = 1;
			AppendData(lapBlock, lapBeaconTimestamp, lapBeaconBlock.AsBytes()); // append rising edge to LAP block
			lapBeaconBlock[0].LapTrig = 0;
			AppendData(lapBlock, lapBeaconTimestamp + 1, lapBeaconBlock.AsBytes()); // append falling edge to LAP block
			PreviousLap.SendIfComplete(Car.Service, Car, WdsCarStream);
		}

		return HasFirstLapBeacon;
	}

	/// <summary>
	/// Without a distance channel, the distance is pinned to zero so packets can pass. Otherwise
	/// only packets of the channel's block update it, and the first valid reading becomes zero (raw
	/// 1500 sets DistanceOffset to -1500). A drop continues with the last step: last 2000, step 10
	/// and reading 50 give 2010 and an offset rise of 1960, so the next reading of 60 becomes 2020.
	/// A NaN reading repeats the last distance.
	/// </summary>
	private void ValidateDistance(Block block)
	{
		if (DistanceChannel == null)
		{
			if (double.IsNaN(LastDistance))
			{
				Logging.Write($"{Car.Name} - Distance valid, but zero (no channel defined)", ConsoleColor.Blue);
			}

			LastDistance = 0;
			return;
		}

		if (DistanceChannel.ChannelDef.RecordingPidBlockNr == block.Id)
		{
			var currDistance = DistanceOffset + DistanceChannel.GetValue(block.ReadOnlyBuffer);
			if (double.IsNaN(currDistance))
			{
				currDistance = LastDistance;
			}

			if (!double.IsNaN(currDistance) && double.IsNaN(LastDistance))
			{
				DistanceOffset -= currDistance;
				currDistance = 0;
				LastDistance = 0;
				Logging.Write($"{Car.Name} - Distance valid", ConsoleColor.Blue);
			}

			if (currDistance < LastDistance)
			{
				LastDistance += LastDistanceDelta;
				DistanceOffset += LastDistance - currDistance;
			}
			else
			{
				LastDistanceDelta = currDistance - LastDistance;
				LastDistance = currDistance;
			}

			// Writes the corrected distance back into the block buffer before it is stored.
			block.DistChannel.PutValue(block.Buffer, LastDistance);
		}
	}

	/// <summary>
	/// Adds a packets-per-second sample at most once per second of wall time since the quality
	/// block's last record. Its timestamp extrapolates the stream's latest time by the elapsed
	/// seconds divided by Gain; for example, 50000 plus 0.25 s at gain 0.001 gives 50250. The
	/// sample is not written to the capture file.
	/// </summary>
	internal void AppendQualityBlock()
	{
		lock (SyncAppendData)
		{
			if (WdsCarStream == null)
			{
				return;
			}

			var block = Blocks[Car.DcpGeneric.PIDBlockQuality.Id];

			var now = DateTime.UtcNow;
			if (block.LastRecordDateTime != DateTime.MinValue && (now - block.LastRecordDateTime).TotalMilliseconds < 1000)
			{
				return;
			}

			var timestamp = LastRecordTimestamp + (uint)((DateTime.UtcNow - LastRecordDateTime).TotalSeconds /
				block.TimeChannel.ChannelDef.Gain);

			ValidateTimestamp(block, ref timestamp);

			Span<sQualityBlock> data = stackalloc sQualityBlock[] { new() };
			Const.AssignTo(Car.PacketsPerSecond, out data[0].Quality);
			AppendData(block, timestamp, data.AsBytes());
		}
	}

	/// <summary>
	/// Builds one Block per PID block definition, each holding the channels recorded in it. Blocks
	/// for sample groups take that group's time channel. The later generic lap and quality blocks
	/// use their last channel, because DcpConfigEx ends their channel lists with the time channel.
	/// The method then binds the four recording-control channels and starts recording, all under
	/// DcpConfigSync.
	/// </summary>
	private void LoadDcpConfiguration()
	{
		lock (DcpConfigSync)
		{
			var config = Car.DcpGeneric;
			DcpConfig = config.ToDcpConfig();
			Blocks = new Block[DcpConfig.PIDBlockDefinitions.Count];
			for (var i = 0; i < Blocks.Length; i++)
			{
				// Create blocks
				var pidBlock = DcpConfig.PIDBlockDefinitions[i];
				var dcpBlock = DcpConfig.DCPBlockDefinitions.find(pidBlock.DcpBlockId);
				var channels = DcpConfig.Channels
					.Where(c => c.RecordingPidBlockNr == pidBlock.Id)
					.Select(c => new Channel(WdsCarStream, c))
					.ToArray();

				Channel timeChannel;
				if (i < config.SampleGroups.Count)
				{
					var sampleGroup = config.SampleGroups[i];
					timeChannel = new Channel(WdsCarStream, sampleGroup.TimeChannelDef);
				}
				else
				{
					timeChannel = channels.Last();
				}

				// Create and initialize block
				var block = new Block();
				block.Init(pidBlock, dcpBlock, pidBlock.PidBlockSize, channels, timeChannel);
				Blocks[i] = block;

				AssignChannel(block, config.LapNoDef, ref LapNoChannel);
				AssignChannel(block, config.OutingNoDef, ref OutingNoChannel);
				AssignChannel(block, config.LapFuelDef, ref LapFuelChannel);
				AssignChannel(block, config.DistanceDef, ref DistanceChannel);
			}

			DcpConfigExport.CopyFrom(DcpConfig);
			BeginRecording();
		}
	}

	/// <summary>
	/// Sets channel only when the definition exists and is recorded in this block, matching by
	/// reference on the DCP channel definition; with no match, channel becomes null. It is called
	/// for every block, so only the owning block changes it.
	/// </summary>
	internal static void AssignChannel(Block block, ChannelDefinition genericChannelDef, ref Channel channel)
	{
		if (genericChannelDef == null)
		{
			return;
		}

		if (block.Id != genericChannelDef.DcpChannelDefinition.RecordingPidBlockNr)
		{
			return;
		}

		channel = (Channel)block.Channels.FirstOrDefault(c => (object)c.ChannelDef == genericChannelDef.DcpChannelDefinition);
	}
}
