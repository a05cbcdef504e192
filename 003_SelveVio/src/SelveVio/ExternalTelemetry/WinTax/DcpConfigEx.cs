/*
 * Adds a block of stream-constant channels after the base DCP setup, only when a car number is
 * configured. The block holds a 32-bit "carno_tele" channel and a time channel built for that
 * block, so the block must be created before CreateTimeChannel is called.
 */
using Ixdalin.Types.DCP;

namespace SelveVio.ExternalTelemetry.WinTax;

internal class DcpConfigEx : ExternalTelemetry.DcpConfigEx
{
    public uint CarNo { get; set; } = 0; // Optional, 0 if not configured

    internal sPIDBlockDefinition? PIDBlockConstants { get; private set; } = null!;

    protected override void InitializeDcpConfig()
    {
        base.InitializeDcpConfig();
        if (CarNo != 0)
            AddConstantsBlock();
    }

    private void AddConstantsBlock()
    {
        PIDBlockConstants = DcpConfig.CreateGenericBlockDef("stream-constant channels");
        var channelDefs = new sChannelDefinition[]
            {
                new() {
                    Name = "carno_tele",
                    BitCount = 32,
                    Format = new() { Len = 5, Dec = 0, Style = SignalKind.Digital },
                    ViewMax = 100
                },
                CreateTimeChannel(PIDBlockConstants)
            };
        DcpConfig.AddGenericChannels(PIDBlockConstants, channelDefs);
    }
}
