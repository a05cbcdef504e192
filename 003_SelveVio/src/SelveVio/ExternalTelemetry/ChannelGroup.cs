/*
 * Converts a named list of channel IDs into a DCP channel group of DCP IDs, keeping their order.
 * Empty or unknown IDs are dropped, and so are channels whose DcpId is still 0, so channels must
 * be converted first.
 */
using System.Collections.Generic;
using System.Linq;
using Ixdalin.Types.DCP;
using Newtonsoft.Json;

namespace SelveVio.ExternalTelemetry;

internal class ChannelGroup
{
    public string? Name;

    [JsonProperty("Channels")]
    public List<string> ChannelIds = [];

    /// <summary>
    /// Create DCP channel group object, unknown channel IDs are skipped
    /// </summary>
    internal sChannelGroup ToDcpChannelGroup(Dictionary<string, ChannelDefinition> channels)
    {
        return new()
        {
            Name = Name,
            ChannelIds = ChannelIds
                .Select(id => (!id.IsEmpty() && channels.TryGetValue(id, out var channel)) ? channel.DcpId : 0u)
                .Where(c => c != 0)
                .ToList()
        };
    }
}
