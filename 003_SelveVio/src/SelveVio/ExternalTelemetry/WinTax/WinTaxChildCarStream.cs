/*
 * Extends the child car stream so that each appended block is followed, once per stream, by a
 * constants block. That block holds the child's car number and the last record timestamp, and it
 * is written only when the child's configuration defines one.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Serialization;
using Ixdalin.DFA.DarabFile;
using DCP = Ixdalin.DFA.DarabFile;
using static System.MemoryExtensions;

namespace SelveVio.ExternalTelemetry.WinTax;

using Timestamp = UInt32;
using CarNo = UInt32;

class WinTaxChildCarStream : CarStream
{
    public WinTaxChildCarStream(WinTaxChildCar car) : base(car)
    {
    }

    internal override void AppendData(uint PIDBlockId, Span<byte> data)
    {
        base.AppendData(PIDBlockId, data);
        AppendStreamConstants();
    }

    internal void AppendStreamConstants()
    {
        // Nothing is written when the current configuration is not a DcpConfigEx or defines no
        // constants block.
        if ((Car.DcpGeneric as DcpConfigEx)?.PIDBlockConstants == null) return;
        var block = Blocks[(int)((DcpConfigEx)Car.DcpGeneric!).PIDBlockConstants!.Id];
        // Once the constants block holds a sample it is never written again, so it is recorded one
        // time per stream.
        if (block.Samples > 0) return;

        Span<sConstantsBlock> constantsBlock = stackalloc sConstantsBlock[1];
        constantsBlock[0].CarNo = ((DcpConfigEx)Car.DcpGeneric!).CarNo;
        constantsBlock[0].Timestamp = LastRecordTimestamp;
        // Calls the base method directly, so the AppendData override does not run again.
        base.AppendData(block.Id, constantsBlock.AsBytes());
    }

    /// <summary>
    /// Pack = 1 lays out the two UInt32 fields back to back as 8 bytes, with CarNo first and
    /// Timestamp second.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack =1)]
    struct sConstantsBlock
    {
        public CarNo CarNo;
        public Timestamp Timestamp;
    };

}
