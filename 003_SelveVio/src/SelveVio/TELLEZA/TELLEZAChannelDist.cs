/*
 * Derives a distance value for each sample from another channel's value in the same record. It
 * then writes the raw result back into the record bytes at this channel's recording offset before
 * appending it. Speed sources are integrated over the time between the block's last two
 * timestamps, and lap-distance sources are added up across lap resets.
 */
using Ixdalin.DFA;
using Ixdalin.Tools;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using SelveVio.DLS;
using SelveVio.Telemetry;

namespace SelveVio.TELLEZA
{
    internal class TELLEZAChannelDist : TELLEZAChannel
    {
        TELLEZABlock Block;
        sChannelDefinition DistSourceDef;
        DistSourceKind DistSourceKind;
        uint ByteLength;
        double DistCurr, ValuePrev, ValueCurr, ValueOffset;

        internal TELLEZAChannelDist(TELLEZABlock block, WdsCarStream carStream, sChannelDefinition channelDef, DistSourceKind distSourceKind, sChannelDefinition distSourceDef) : base(carStream, channelDef) {
            this.Block = block;
            channelDef.BitCount = this.BitSize;
            this.DistSourceKind = distSourceKind;
            this.DistSourceDef = distSourceDef;
            this.ByteLength = this.ChannelDef.BitCount.ToByteSize();
        }

        internal override void AppendData(SampleIndexType sample, Span<byte> data)
        {
            ValueCurr = ChannelBase.GetPhysicalValue(data, DistSourceDef);

            switch (DistSourceKind)
            {
                case DistSourceKind.Speed:
                    if (ChannelDef.Samples != 0)
                        DistCurr += ValueCurr / 3.6 * ((Block.TimestampLast - Block.TimestampPrev) * Block.TimeChannel.ChannelDef.Gain);
                    break;
                case DistSourceKind.LapDist:
                    // A drop in the value marks a new lap, so the previous lap's last value is
                    // added to the offset. For example, going from 4980 to 10 raises the offset by
                    // 4980, which makes the distance 4990.
                    if (ValueCurr < ValuePrev) ValueOffset += ValuePrev;
                    DistCurr = ValueOffset + ValueCurr;
                    break;
            }

            ValuePrev = ValueCurr;

            // Dividing by the gain gives the raw value, and the cast to ulong drops the fraction.
            // For example, 123.45 with a gain of 0.1 gives 1234.
            var convertedValue = (ulong)(DistCurr / ChannelDef.Gain);
            var convertedBytes = MemoryMarshal.AsBytes(new ReadOnlySpan<ulong>(ref convertedValue));
            // Only the first ByteLength bytes of the ulong are copied, in native byte order, into
            // the record at this channel's offset.
            convertedBytes.Slice(0, (int)ByteLength).CopyTo(data.Slice((int)ChannelDef.RecordingOffset));

            AppendData(sample, convertedValue);
        }
    }
}
