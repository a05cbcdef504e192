/*
 * Holds a conversion method read from JSON (kind, parameters, ranges and format) and converts it
 * into a DCP conversion table. ToDcpCompuTab stores the assigned ID and the table on the object.
 * ChannelDefinition.ToDcpChannel later looks methods up by Id and reads both, so conversion must
 * happen before channels are converted.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Ixdalin.Types.DCP;
using Newtonsoft.Json;

namespace SelveVio.ExternalTelemetry;

internal class CompuMethod
{
    [DefaultValue("")] public string Id = "";
    [DefaultValue("")] public string Name = "";
    [DefaultValue("")] public string Unit = "";
    [DefaultValue("")] public string Description = "";

    [DefaultValue(QuantisationKind.None)]
    [JsonProperty("Method")]
    [JsonConverter(typeof(EnumJsonConverter<QuantisationKind>))]
    public QuantisationKind QuantisationType;

    public sFormat Format = new();
    public double ViewMin;
    public double ViewMax;
    public double RangeMin;
    public double RangeMax;
    public List<double> Parameters = [];

    #region Not Serialized

    [JsonIgnore]
    internal uint DcpId;

    [JsonIgnore]
    internal sCompuTab? CompuTab;

    #endregion

    /// <summary>
    /// Create DCP conversion table object
    /// </summary>
    /// <param name="id">unique DCP conversion table ID</param>
    internal sCompuTab ToDcpCompuTab(uint id)
    {
        // DcpId is what channels reference as CompuMethodId, and CompuTab supplies their
        // Quantisation.
        DcpId = id;
        CompuTab = new()
        {
            Id = id,
            Name = Name,
            Unit = Unit,
            Description = Description,
            QuantisationType = QuantisationType,
            Format = Format,
            RangeMin = RangeMin,
            RangeMax = RangeMax,
            ViewMin = ViewMin,
            ViewMax = ViewMax,
            Parameters = Parameters
        };
        return CompuTab;
    }
}
