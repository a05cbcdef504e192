using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ixdalin.Tools;
using Ixdalin.Types.DCP;
using Newtonsoft.Json;

namespace SelveVio.ExternalTelemetry;

/// <summary>
/// One group of channels sharing a timestamp and one fixed-size binary buffer; RecordingOffset
/// uint.MaxValue means unset.
/// </summary>
internal class SampleGroup
{
	/// <summary>
	/// Unique Id
	/// </summary>
	public ushort Id;
	[System.ComponentModel.DefaultValue("")] public string Description = "";
	/// <summary>
	/// meas raster: "10"  or "10x50Hz" or "8xSGATimer", default "1"
	/// </summary>
	[System.ComponentModel.DefaultValue(null)]public string? Raster;
	[System.ComponentModel.DefaultValue(null)]public string? ConditionRaster;

	/// <summary>
	/// binary buffer size in bytes, default 0
	/// </summary>
	public uint Size;

    public sTimestamp Timestamp = new();
    public List<ChannelDefinition> Channels = [];

    #region Not Serialized

    /// <summary>
    /// Binary data buffer
    /// </summary>
    [JsonIgnore]
    internal byte[]? Data;

    [JsonIgnore]
    internal sPIDBlockDefinition? PIDBlock;

    [JsonIgnore]
    internal sDCPBlockDefinition? DCPBlock;

    [JsonIgnore]
    internal sChannelDefinition? TimeChannelDef;

    [JsonIgnore]
    private bool RecordingOffsetsValid = false;

    #endregion

    public class sTimestamp
    {
        /// <summary>
        /// -> Timestamp.DataType, Timestamp.Bits
        /// </summary>
        [JsonConverter(typeof(TypeJsonConverter))]
        public Type Type = typeof(uint);

        /// <summary>
        /// Distance in Bytes from binary data start.
        /// </summary>
        [DefaultValue(uint.MaxValue)]
        public uint RecordingOffset = uint.MaxValue;

        /// <summary>
        /// Raw resolution, default 1000
        /// </summary>
        [DefaultValue(1000)]
        public uint Resolution = 1000;
    }

	internal void ValidateBinaryDataLayout(string? carName)
	{
		// The flag is set before checking, so a layout that passes is never checked again; a
		// failing one resets it to false and is checked again next call.
		if (!RecordingOffsetsValid) // Run the test only once
		{
			RecordingOffsetsValid = true;

			// Timestamp
			if (Timestamp.RecordingOffset == uint.MaxValue)
			{
				// A null carName suppresses logging but still throws if any offset is unset.
				if(carName != null)
					Logging.Write($"{carName} - SampleGroup '{Id}' - Timestamp - RecordingOffset not set", ConsoleColor.Red);
				RecordingOffsetsValid = false;
			}

			// Channels
			foreach (ChannelDefinition channelDef in Channels)
			{
				if (channelDef.RecordingOffset == uint.MaxValue)
				{
					if (carName != null)
						Logging.Write($"{carName} - SampleGroup '{Id}' - Channel '{channelDef.Id ?? channelDef.Name}' - RecordingOffset not set", ConsoleColor.Red);
					RecordingOffsetsValid = false;
				}
			}

			// Callers can recognise the "NoLog" prefix in the message.
			if (!RecordingOffsetsValid)
				throw new InvalidOperationException("NoLog - The stream configuration is not valid!");
		}
	}

    /// <summary>
    /// Calculate distances within the binary data buffer
    /// </summary>
    internal void CalculateBinaryDataLayout(string? carName = null)
    {
        // Guard against all RecordingOffsets not set
        if (Size == 0 && Timestamp.RecordingOffset == uint.MaxValue && Channels.All(c => (c.RecordingOffset == uint.MaxValue)))
        {
            // Auto layout only when nothing was configured: timestamp first, then channels packed
            // in list order with no padding.
            if (carName != null)
                Logging.Write($"{carName} - SampleGroup '{Id}' - All RecordingOffset not set - Generating binary layout", ConsoleColor.Yellow);
            Timestamp.RecordingOffset = Size;
            // Example: uint timestamp takes bytes 0..3, then float channels start at 4, 8, 12 and
            // Size becomes 16.
            Size += Timestamp.Type.GetByteSize();
            foreach (ChannelDefinition channelDef in Channels)
            {
                channelDef.RecordingOffset = Size;
                Size += channelDef.Type.GetByteSize();
            }
        }

        // With explicit offsets and no Size, the buffer ends at the furthest end of timestamp or
        // any channel; an unset offset here overflows uint and wraps, so validation follows.
        if (Size == 0)
            Size = Channels.Select(c => c.RecordingOffset + c.Type.GetByteSize()).Prepend(Timestamp.RecordingOffset + Timestamp.Type.GetByteSize()).Max(); // Size of binary data buffer

        // Must run before the buffer is allocated so an invalid layout never gets a buffer.
        ValidateBinaryDataLayout(carName);

        // Reallocated on every call, so references to the old Data array stop seeing new values.
        Data = new byte[Size]; // Binary data buffer

        // Create raw data references for each channel
        foreach (ChannelDefinition channelDef in Channels)
        {
            // If channel ID not set, use channel name as ID
            if (channelDef.Id.IsEmpty())
                channelDef.Id = channelDef.Name;

            // Create raw data references for each channel
            channelDef.RawData = RawData.Get(channelDef.Type, channelDef.RecordingMask);
        }
    }

    /// <summary>
    /// Create PID Block/Group object
    /// </summary>
    /// <param name="pidBlockId">unique PID block ID</param>
    /// <param name="dcpBlockId">unique DCP block ID</param>
    internal sPIDBlockDefinition ToPIDBlock(uint pidBlockId, uint dcpBlockId)
    {
        // The block is also kept on the group for later use.
        PIDBlock = new()
        {
            PidBlockNr = pidBlockId,
            DcpBlockId = dcpBlockId,
            PidBlockSize = Size,
            TimestampResolution = Timestamp.Resolution
        };
        return PIDBlock;
    }
    /// <summary>
    /// Create DCP Block/Group object
    /// </summary>
    /// <param name="dcpBlockId">unique DCP block ID</param>
    internal sDCPBlockDefinition ToDCPBlock(uint dcpBlockId)
    {
        // Empty Raster or ConditionRaster yields factor 1 and Continuous.
        var raster = Helper.ToRaster(Raster);
        var conditionRaster = Helper.ToRaster(ConditionRaster);
        DCPBlock = new()
        {
            DcpBlockId = dcpBlockId,
            Description = Description,
            MeasRaster = raster.Kind,
            MeasFactor = raster.Factor,
            ConditionRaster = conditionRaster.Kind,
            ConditionFactor = conditionRaster.Factor
        };
        return DCPBlock;
    }

    /// <summary>
    /// PIDid is zero-based; the displayed name adds one, so block 0 gives "Time-1".
    /// </summary>
    internal sChannelDefinition GetTimeChannelDef(uint PIDid, uint channelId)
    {
        var t = Timestamp.Type.ToDarabType();
        // Gain 1/Resolution turns raw ticks into seconds, e.g. Resolution 1000 makes 2500 read as
        // 2.5 s.
        TimeChannelDef = new()
        {
            Id = channelId,
            Name = $"Time-{PIDid + 1}",
            Unit = "s",
            RecordingOffset = Timestamp.RecordingOffset,
            DataType = t.Type,
            BitCount = t.Bits,
            Gain = 1.0 / Timestamp.Resolution,
            RecordingPidBlockNr = PIDid
        };
        return TimeChannelDef;
    }

    internal void SetTimestamp(double timestamp)
    {
        // Writes Timestamp.Type's size; Data must already be allocated by
        // CalculateBinaryDataLayout.
        RawData.Get(Timestamp.Type, 0).PutRawData(Data!.AsSpan((int)Timestamp.RecordingOffset), (ulong)(timestamp * Timestamp.Resolution));
    }
    internal bool TryGetChannel(string id, out ChannelDefinition channel)
    {
        channel = Channels.Find(x => x.Id == id);
        return channel != null;
    }
}
