/*
 * Extends the DCP channel definition with access to the channel's bytes inside a recorded data
 * record. A RawData accessor, built on first use from the data type, bit count and recording mask,
 * reads and writes the raw bits at the channel's RecordingOffset. The physical helpers chain these
 * with a linear Offset/Gain scaling. That scaling is skipped when a CompuMethodId is set, and
 * inverted when the ConverselyProportional flag is set.
 */
namespace SelveVio
{
    using Ixdalin.Tools;
    using Ixdalin.Types.DCP;
    using System;
    using System.Collections.Generic;
    using AttributeSerializer;

    internal class sChannelDefinition : Ixdalin.Types.DCP.sChannelDefinition
    {
        Ixdalin.Tools.RawData _RawData;
        internal Ixdalin.Tools.RawData RawData 
        {
            get
            {
                // Created once and cached. Later changes to DataType, BitCount or RecordingMask
                // are not reflected in the cached accessor.
                if (_RawData == null)
                {
                    _RawData = Ixdalin.Tools.RawData.Get(this.DataType, this.BitCount, this.RecordingMask);
                }
                return _RawData;
            }
        }
        internal UInt64 GetRawData(ReadOnlySpan<Byte> data)
        {
            // The span must start at the beginning of the record. Slicing fails with
            // ArgumentOutOfRangeException if RecordingOffset lies beyond the span.
            return RawData.GetRawData(data.Slice((int)this.RecordingOffset));
        }
        internal void PutRawData(Span<Byte> data, UInt64 value)
        {
            RawData.PutRawData(data.Slice((int)this.RecordingOffset), value);
        }
        internal double GetRawValue(ReadOnlySpan<Byte> data)
        {
            return RawData.GetRawValue(data.Slice((int)this.RecordingOffset));
        }
        internal void PutRawValue(Span<Byte> data, double value)
        {
            RawData.PutRawValue(data.Slice((int)this.RecordingOffset), value);
        }
        internal UInt64 ValueToRawData(double value)
        {
            // Scales the physical value to its raw number, then encodes that number as raw bits.
            return RawData.ToRawData(this.PhysicalToRaw(value));
        }
        internal double GetPhysicalValue(ReadOnlySpan<Byte> data)
        {
            return RawToPhysical(GetRawValue(data));
        }
        internal void PutPhysicalValue(Span<Byte> data, double value)
        {
            PutRawValue(data, PhysicalToRaw(value));
        }
        internal double PhysicalToRaw(double value)
        {
            // A nonzero CompuMethodId passes the value through unscaled.
            if (CompuMethodId != 0)
                return value;
            // Example with Offset 10 and Gain 0.5: a physical value of 20 gives (20-10)/0.5 = 20
            // raw. With the ConverselyProportional flag it gives (20-10)*0.5 = 5.
            if ((Flags & sFlags.ConverselyProportional) == 0)
                return (value - Offset) / Gain;
            return (value - Offset) * Gain;
        }
        internal double RawToPhysical(double value)
        {
            if (CompuMethodId != 0)
                return value;
            // Inverse of PhysicalToRaw. With Offset 10 and Gain 0.5, raw 20 gives 10+20*0.5 = 20,
            // and with the flag, raw 5 gives 10+5/0.5 = 20.
            if ((Flags & sFlags.ConverselyProportional) == 0)
                return Offset + value * Gain;
            return Offset + value / Gain;
        }

        [SerializeField((ushort)2048, (Type)null)]
        public List<uint> Clusters = new List<uint>();
    }
}
