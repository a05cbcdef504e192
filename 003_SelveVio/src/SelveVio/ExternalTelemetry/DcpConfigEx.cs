/*
 * Holds an external telemetry description that is read from and written to JSON with Newtonsoft.
 * The description covers sample groups, compu methods, value tables, channel groups and the names
 * of the lap, outing, lap fuel and distance channels. ToDcpConfig converts it once into a
 * DcpConfig, adding a PID block, a DCP block, a time channel and channels for each sample group.
 * It then adds two generic blocks for lap beacons and stream quality, plus an extra distance
 * channel. The resolved channel and generic block definitions are kept in JSON-ignored fields that
 * CarStream reads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using Ixdalin.Tools;
using Ixdalin.Types.DCP;
using Newtonsoft.Json;

namespace SelveVio.ExternalTelemetry;

internal class DcpConfigEx
{
	internal enum eByteOrder
	{
		LittleEndian,
		BigEndian,
	}

	/// <summary>
	/// With IgnoreAndPopulate on reading, an absent value becomes LittleEndian; with Ignore on
	/// writing, LittleEndian is omitted.
	/// </summary>
	[Newtonsoft.Json.JsonConverter(typeof(EnumJsonConverter<eByteOrder>))]
	[System.ComponentModel.DefaultValue(eByteOrder.LittleEndian)]
	public eByteOrder ByteOrder;

	/// <summary>
	/// Filled by InitializeDcpConfig and excluded from JSON.
	/// </summary>
	[JsonIgnore]
	internal DcpConfig DcpConfig;

	[JsonIgnore]
	internal sPIDBlockDefinition PIDBlockLap; // PID Block definition of the dynamical generic lap info PID block

	[JsonIgnore]
	internal sPIDBlockDefinition PIDBlockQuality; // PID Block definition of the dynamical generic teleemu info PID block

	[JsonIgnore]
	internal ChannelDefinition LapNoDef, OutingNoDef;

	[JsonIgnore]
	internal ChannelDefinition LapFuelDef;

	[JsonIgnore]
	internal ChannelDefinition DistanceDef;

	[JsonIgnore]
	internal sChannelDefinition DcpDistanceDef;

	/// <summary>
	/// After reading, each sample group computes its binary data layout, using the car name.
	/// </summary>
	internal static DcpConfigEx Deserialize(Car car, byte[] data)
	{
		using var ms = new MemoryStream(data);
		using var streamReader = new StreamReader(ms, Encoding.UTF8);
		using var jsonReader = new JsonTextReader(streamReader);
		var serializer = JsonSerializer.Create(new JsonSerializerSettings
		{
			DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate
		});
		var dcpConfig = serializer.Deserialize<DcpConfigEx>(jsonReader);
		foreach (var sampleGroup in dcpConfig.SampleGroups)
		{
			sampleGroup.CalculateBinaryDataLayout(car.Name);
		}
		return dcpConfig;
	}

	/// <summary>
	/// Members equal to their default value are left out of the output.
	/// </summary>
	private void SerializeTo(TextWriter textWriter, bool formatIndented)
	{
		using var jsonWriter = new JsonTextWriter(textWriter);
		var serializer = new JsonSerializer
		{
			Formatting = formatIndented ? Formatting.Indented : Formatting.None,
			DefaultValueHandling = DefaultValueHandling.Ignore
		};
		serializer.Serialize(jsonWriter, this);
	}

	internal string Serialize()
	{
		using var sw = new StringWriter();
		SerializeTo(sw, true);
		return sw.ToString();
	}

	/// <summary>
	/// The writer is disposed before ToArray, so its buffered text is flushed. The bytes begin with
	/// the UTF-8 byte order mark that Encoding.UTF8 emits.
	/// </summary>
	internal byte[] SerializeAsBytes(bool formatIndented)
	{
		using var ms = new MemoryStream();
		using (var streamWriter = new StreamWriter(ms, Encoding.UTF8))
		{
			SerializeTo(streamWriter, formatIndented);
		}
		return ms.ToArray();
	}

	/// <summary>
	/// The result is cached, and later calls return the same instance, so list changes made after
	/// the first call are not reflected.
	/// </summary>
	internal DcpConfig ToDcpConfig()
	{
		if (DcpConfig != null)
		{
			return DcpConfig;
		}

		DcpConfig = new DcpConfig {CardInfo = CardInfo, ToolInfo = ToolInfo};
		InitializeDcpConfig();

		return DcpConfig;
	}

	public string CardInfo = "";
	public sRecordingControl RecordingControl { get; } = new();
	public sToolInfo ToolInfo = new();
	public List<SampleGroup> SampleGroups = new();
	public List<CompuMethod> CompuMethods = new();
	public List<VTab> VTabs = new();
	public List<ChannelGroup> ChannelGroups = new();

	/// <summary>
	/// Each value names a channel by its Id, or by Name when the channel has no Id; a name that is
	/// not found leaves the matching definition null.
	/// </summary>
	public class sRecordingControl
	{
		[DefaultValue("")]
		public string LapNo = "";

		[DefaultValue("")]
		public string OutingNo = "";

		[DefaultValue("")]
		public string LapFuel = "";

		[DefaultValue("")]
		public string Distance = "";
	}

	/// <summary>
	/// Compu methods and value tables are keyed by Id, or by Name when Id is empty, so channels can
	/// resolve references; a duplicate key keeps the last entry. Each sample group's time channel
	/// is added before the group's own channels, which receive their index within the group.
	/// </summary>
	protected virtual void InitializeDcpConfig()
	{
		var dictChannelDefs = new Dictionary<string, ChannelDefinition>();
		var dictCompuMethods = new Dictionary<string, CompuMethod>();
		var dictVTabs = new Dictionary<string, VTab>();

		foreach (var compuMethod in CompuMethods)
		{
			dictCompuMethods[compuMethod.Id.IsEmpty() ? compuMethod.Name : compuMethod.Id] = compuMethod;
			DcpConfig.CompuTabs.Add(compuMethod.ToDcpCompuTab(DcpConfig.CompuTabs.NextId<sCompuTab>()));
		}

		foreach (var vtab in VTabs)
		{
			dictVTabs[vtab.Id.IsEmpty() ? vtab.Name : vtab.Id] = vtab;
			DcpConfig.VTabs.Add(vtab.ToDcpVTab(DcpConfig.VTabs.NextId));
		}

		foreach (var sampleGroup in SampleGroups)
		{
			var pidBlockId = DcpConfig.PIDBlockDefinitions.NextId<sPIDBlockDefinition>();
			var dcpBlockId = DcpConfig.DCPBlockDefinitions.NextId<sDCPBlockDefinition>();
			DcpConfig.PIDBlockDefinitions.Add(sampleGroup.ToPIDBlock(pidBlockId, dcpBlockId));
			DcpConfig.DCPBlockDefinitions.Add(sampleGroup.ToDCPBlock(dcpBlockId));

			// Add time channel
			DcpConfig.Channels.Add(sampleGroup.GetTimeChannelDef(pidBlockId, DcpConfig.Channels.NextId<sChannelDefinition>()));

			// Add channels
			for (var i = 0; i < sampleGroup.Channels.Count; i++)
			{
				var channel = sampleGroup.Channels[i];
				// Here only a null Id falls back to Name, unlike the IsEmpty checks for compu
				// methods and value tables.
				dictChannelDefs[channel.Id ?? channel.Name] = channel;
				DcpConfig.Channels.Add(channel.ToDcpChannel(i, DcpConfig.Channels.NextId<sChannelDefinition>(), pidBlockId, dictCompuMethods, dictVTabs));
			}
		}

		foreach (var channelGroup in ChannelGroups)
		{
			DcpConfig.ChannelGroups.Add(channelGroup.ToDcpChannelGroup(dictChannelDefs));
		}

		// The lookups run after every sample group's channels have been registered.
		dictChannelDefs.TryGetValue(RecordingControl.LapNo, out LapNoDef);
		dictChannelDefs.TryGetValue(RecordingControl.OutingNo, out OutingNoDef);
		dictChannelDefs.TryGetValue(RecordingControl.LapFuel, out LapFuelDef);
		dictChannelDefs.TryGetValue(RecordingControl.Distance, out DistanceDef);

		// The generic blocks follow all sample-group blocks, so CarStream's index check against
		// SampleGroups.Count tells the two apart.
		AddLapBasedChannels();
		AddQualityChannels();
		AddDistanceChannel();
	}

	/// <summary>
	/// Copies the time encoding of the first sample group, which must exist. The name is one-based,
	/// so block id 4 gives "Time-5".
	/// </summary>
	protected sChannelDefinition CreateTimeChannel(sPIDBlockDefinition pidBlock) => new()
	{
		Name = $"Time-{pidBlock.Id + 1}",
		DataType = SampleGroups[0].TimeChannelDef.DataType,
		BitCount = SampleGroups[0].TimeChannelDef.BitCount,
		Format = SampleGroups[0].TimeChannelDef.Format,
		Gain = SampleGroups[0].TimeChannelDef.Gain,
	};

	/// <summary>
	/// Field sizes mirror CarStream's lap beacon struct: an 8-bit trigger with recording mask 1,
	/// 16-bit lap and outing numbers, then time.
	/// </summary>
	private void AddLapBasedChannels()
	{
		PIDBlockLap = DcpConfig.CreateGenericBlockDef("Lap-based channels");

		var dcpChannels = new sChannelDefinition[]
		{
			new()
			{
				Name = "laptrig",
				BitCount = 8U,
				RecordingMask = 1U,
				Format = new sFormat() {Len = 1, Dec = 0, Style = SignalKind.Digital},
				ViewMax = 1.0,
			},
			new()
			{
				Name = "lapno_tele",
				BitCount = 16U,
				Format = new sFormat() {Len = 5, Dec = 0, Style = SignalKind.Digital},
				ViewMax = 65535.0,
			},
			new()
			{
				Name = "outingno_tele",
				BitCount = 16U,
				Format = new sFormat() {Len = 5, Dec = 0, Style = SignalKind.Digital},
				ViewMax = 65535.0,
			},
			CreateTimeChannel(PIDBlockLap),
		};
		DcpConfig.AddGenericChannels(PIDBlockLap, dcpChannels);
	}

	/// <summary>
	/// A 16-bit quality value followed by time, matching CarStream's quality struct.
	/// </summary>
	private void AddQualityChannels()
	{
		PIDBlockQuality = DcpConfig.CreateGenericBlockDef("Stream montoring");

		var dcpChannels = new sChannelDefinition[]
		{
			new()
			{
				Name = "quality",
				BitCount = 16U,
				Format = new sFormat() {Len = 5, Dec = 0},
				ViewMax = 65535.0,
			},
			CreateTimeChannel(PIDBlockQuality),
		};
		DcpConfig.AddGenericChannels(PIDBlockQuality, dcpChannels);
	}

	/// <summary>
	/// Appends an "xdist" copy of the distance source channel, at least 32 bits wide, at the end of
	/// the source's PID block. It is placed at the old block size, and the block grows by its byte
	/// size.
	/// </summary>
	private void AddDistanceChannel()
	{
		if (DistanceDef == null)
		{
			return;
		}

		var compCh = DistanceDef.DcpChannelDefinition;
		var block = DcpConfig.PIDBlockDefinitions.find(DistanceDef.DcpChannelDefinition.RecordingPidBlockNr);
		var dataType = DistanceDef.Type.ToDarabType();

		DcpDistanceDef = new sChannelDefinition
		{
			Name = "xdist",
			Unit = compCh.Unit,
			BitCount = Math.Max(32U, compCh.BitCount),
			DataType = compCh.DataType,
			Format = compCh.Format,
			RecordingOffset = block.PidBlockSize,
			RecordingPidBlockNr = block.Id,
			Offset = compCh.Offset,
			Gain = compCh.Gain,
			CompuMethodId = compCh.CompuMethodId,
		};
		block.PidBlockSize += DcpDistanceDef.BitCount.ToByteSize();
		DcpDistanceDef.Id = DcpConfig.Channels.NextId;
		DcpConfig.Channels.Add(DcpDistanceDef);
	}

	/// <summary>
	/// Returns the first sample group with the given Id, or false when none matches.
	/// </summary>
	internal bool TryGetSampleGroup(ushort sampleGroupId, out SampleGroup sampleGroup)
	{
		sampleGroup = SampleGroups.Find(sg => sg.Id == sampleGroupId);
		return sampleGroup != null;
	}
}
