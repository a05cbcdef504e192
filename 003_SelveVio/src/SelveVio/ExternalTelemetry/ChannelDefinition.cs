/*
 * Describes one measured channel loaded from JSON and turns it into a DCP channel definition.
 * ToDcpChannel must run after the CompuMethod and VTab objects have been converted, because it
 * reads their CompuTab and DcpId. It also fixes the Quantisation that SetValue later uses.
 * SetValue also needs RawData, which SampleGroup.CalculateBinaryDataLayout assigns, and writes at
 * RecordingOffset in the group's buffer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Ixdalin.DFA;
using Ixdalin.Tools;
using Ixdalin.Types.DCP;
using Newtonsoft.Json;

namespace SelveVio.ExternalTelemetry;

internal class ChannelDefinition
{
    public double Offset;
    public uint RecordingMask;
    public double ViewMin;
    public double ViewMax;
    public string? CompuMethodId;
    public string? VTabId;

    [DefaultValue("")] public string Id = "";
    [DefaultValue("")] public string Name = "";
    [DefaultValue("")] public string Unit = "";
    [DefaultValue("")] public string DataSource = "";
    [DefaultValue("")] public string Description = "";

    public sFormat Format = new();
    [JsonConverter(typeof(TypeJsonConverter))] [DefaultValue(typeof(float))] public Type Type = typeof(float);
    [DefaultValue(1.0)] public double Gain = 1.0;
    /// <summary>
    /// Distance in Bytes from data start.
    /// </summary>
    [DefaultValue(uint.MaxValue)] public uint RecordingOffset = uint.MaxValue;

    #region Not Serialized

    [JsonIgnore]
    internal int SampleGroupIndex; // sample group index

    [JsonIgnore]
    internal uint DcpId;

    [JsonIgnore]
    internal RawData? RawData;

    [JsonIgnore]
    internal sChannelDefinition? DcpChannelDefinition;

    [JsonIgnore]
    internal Quantisation? Quantisation;

    #endregion

    /// <summary>
    /// Stores the group index and DCP ID on this object, then builds the DCP definition.
    /// CompuMethodId and VTabId become 0 when the ID is empty or not in the dictionaries.
    /// </summary>
    internal sChannelDefinition ToDcpChannel(int sampleGroupIndex, uint dcpId, uint pidId, Dictionary<string, CompuMethod> compuMethods, Dictionary<string, VTab> vTabs)
    {
        SampleGroupIndex = sampleGroupIndex;
        DcpId = dcpId;

        // Link or create conversion method for this channel
        CompuMethod? compuMethod = (CompuMethodId.IsEmpty() || !compuMethods.TryGetValue(CompuMethodId!, out compuMethod)) ? null : compuMethod;
        // CompuTab is set only by CompuMethod.ToDcpCompuTab, so a linked method that has not been
        // converted yet fails here.
        Quantisation = compuMethod?.CompuTab!.Quantisation;

        // With no linked method, or a null quantisation, the channel's own Offset and Gain become
        // a linear quantisation.
        if (Quantisation == null)
            Quantisation = Quantisation.Get(QuantisationKind.Linear, [Offset, Gain]);

        var t = Type.ToDarabType();

        DcpChannelDefinition = new()
        {
            Id = dcpId, // own unique DCP ID
            Name = Name,
            Unit = Unit,
            DataSource = DataSource,
            Description = Description,
            Format = Format,
            Offset = Offset,
            Gain = Gain,

            // Data type
            DataType = t.Type,
            BitCount = t.Bits,

            // Binary data
            RecordingPidBlockNr = pidId, // recording pid block Nr
            RecordingOffset = RecordingOffset,
            RecordingMask = RecordingMask,

            // Conversion method for this channel
            CompuMethodId = compuMethod?.DcpId ?? 0,
            VTabId = (!VTabId.IsEmpty() && vTabs.TryGetValue(VTabId!, out var vTab)) ? vTab.DcpId : 0,

            // Value range
            ViewMin = ViewMin,
            ViewMax = ViewMax
        };
        return DcpChannelDefinition;
    }

    /// <summary>
    /// Converts the physical value to raw and writes it starting at RecordingOffset, using the
    /// RawData built from Type and RecordingMask.
    /// </summary>
    internal void SetValue(Span<byte> buffer, double value)
    {
        value = Quantisation!.PhysicalToRaw(value); // Clipped
        RawData!.PutRawValue(buffer[(int)RecordingOffset..], value);
    }
}
