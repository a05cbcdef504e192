/*
 * Subclasses WdsFM40Channel without adding members; all behaviour comes from the base.
 */
using SelveVio.Telemetry;

namespace SelveVio.ExternalTelemetry;

internal class Channel : WdsFM40Channel
{
    /// <summary>
    /// Passes both arguments unchanged to the base constructor.
    /// </summary>
    internal Channel(WdsCarStream carStream, sChannelDefinition channelDef) : base(carStream, channelDef)
    {
    }
}
