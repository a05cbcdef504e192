/*
 * Holds a value-to-text table read from JSON and converts it into a DCP value table with Version
 * 1, copying the entries in order. ToDcpVTab stores the assigned ID in DcpId, which
 * ChannelDefinition.ToDcpChannel reads to resolve VTabId, so tables must be converted before
 * channels.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Ixdalin.Types.DCP;
using Newtonsoft.Json;

namespace SelveVio.ExternalTelemetry;

internal class VTab
{
    [DefaultValue("")] public string Id = "";
    [DefaultValue("")] public string Name = "";
    [DefaultValue("")] public string Default = "";
    public List<Entry> Entries = [];

    #region Not Serialized

    [JsonIgnore]
    public uint DcpId;

    #endregion

    public class Entry
    {
        public double Value;
        public string? Text;
    }

    /// <summary>
    /// Create DCP value table object
    /// </summary>
    /// <param name="id">unique DCP value table ID</param>
    internal sVTab ToDcpVTab(uint id)
    {
        DcpId = id;
        return new()
        {
            Id = id,
            Name = Name,
            Default = Default,
            Version = 1,
            ValueTextPair = Entries.Select(entry => new sVTabEntry { Value = entry.Value, Text = entry.Text }).ToList()
        };
    }
}
