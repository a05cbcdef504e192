/*
 * Builds a WinTax sample group from channel definitions, given directly or copied from a master
 * configuration, tags each one with the group ID and takes its timing from the first channel. The
 * timestamp is a uint with 10000 counts per second, so 1.5 s is stored as 15000. The definitions
 * carry no recording offsets, so CalculateBinaryDataLayout generates them: timestamp first, then
 * each float channel back to back.
 */
using System.Collections.Generic;
using System.Linq;

namespace SelveVio.ExternalTelemetry.WinTax;

internal class SampleGroup : ExternalTelemetry.SampleGroup
{
    internal SampleGroup(int groupId, IEnumerable<ChannelDefinition> channelDefs)
    {
        // ChannelDefs can be from masterDcpConfig or local carDcpConfig
        foreach (ChannelDefinition channelDef in channelDefs)
            channelDef.SampleGroupId = groupId;

        // First throws on an empty sequence. The first channel's sample rate and start offset
        // stand for the whole group.
        ChannelDefinition firstChannelDef = channelDefs.First();
        int sampleRate = firstChannelDef.SampleRate;
        tTimestamp firstTimestamp = new(firstChannelDef.Channel!.TimeStartOffset / WinTaxDataFlow.BASE_NS);
        tTimestamp samplePeriod = new((ulong)(tTimestamp.Resolution / sampleRate)); // in 0.1us

        Id = (ushort)groupId;
        Timestamp = new() { Type = typeof(uint), Resolution = 10000 };
        Channels = [.. channelDefs];

        TotalSamples = 0;
        FirstTimeStamp = firstTimestamp;
        SamplePeriod = samplePeriod;
        CalculateBinaryDataLayout();
    }

    internal SampleGroup(int groupId, DcpConfigEx dcpConfig, DcpConfigEx masterDcpConfig, IEnumerable<ChannelDefinition> masterDefs)
        : this(groupId, CreateChannelDefs(dcpConfig, masterDcpConfig, masterDefs))
    { }

    private static ChannelDefinition[] CreateChannelDefs(DcpConfigEx dcpConfig, DcpConfigEx masterDcpConfig, IEnumerable<ChannelDefinition> masterDefs)
    {
        return [.. masterDefs.Select(channelDef => new ChannelDefinition(dcpConfig, masterDcpConfig, channelDef))];
    }

    internal int TotalSamples { get; set; }

    internal tTimestamp FirstTimeStamp { get; set; }

    internal tTimestamp SamplePeriod { get; set; }

    internal int MasterDataOffset { get; set; }
}
