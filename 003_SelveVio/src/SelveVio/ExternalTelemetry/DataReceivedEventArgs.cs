/*
 * Carries a sample group's ID and buffer for DataReceived. The implicit conversion shares the
 * group's array, which later frames overwrite.
 */
using System;

namespace SelveVio.ExternalTelemetry;

internal class DataReceivedEventArgs : EventArgs
{
    public uint PIDBlockId;
    public byte[] Data;

    private DataReceivedEventArgs(SampleGroup sampleGroup)
    {
        PIDBlockId = sampleGroup.Id;
        Data = sampleGroup.Data!;
    }

    public static implicit operator DataReceivedEventArgs(SampleGroup sampleGroup) => new(sampleGroup);
}
