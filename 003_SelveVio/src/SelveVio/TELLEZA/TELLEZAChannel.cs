using SelveVio.Telemetry;

namespace SelveVio.TELLEZA;

/// <summary>
/// A channel of value type FM40 used for high-speed time data.
/// </summary>
class TELLEZAChannel : SelveVio.Telemetry.WdsFM40Channel
{
    /// <summary>
    /// All setup is left to WdsFM40Channel; this type adds no state.
    /// </summary>
    internal TELLEZAChannel(WdsCarStream carStream, sChannelDefinition channelDef)
        : base(carStream, channelDef)
    {
    }
}
