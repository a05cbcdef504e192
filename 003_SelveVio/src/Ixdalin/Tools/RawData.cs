/*
 * A RawData is built once per channel layout, and its constructor precomputes byte count, shift
 * and value width; GetRawData and PutRawData move the masked bit field, while GetRawValue and
 * ToRawData turn that field into a double and back according to the type. For bits 16 and mask
 * 0x0FF0, the bytes 34 12 read as 0x1234 and give (0x1234 & 0x0FF0) >> 4 = 0x23.
 */
using System.Buffers.Binary;
using System.Numerics;
using Ixdalin.Types.DCP;

namespace Ixdalin.Tools
{
    /// <summary>
    /// Reads and writes one channel's raw value in a record: ByteSize bytes little endian at the start
    /// of the span, the mask (0 = none) selects the bits, shifted down to bit 0.
    /// </summary>
    internal class RawData
    {
        public DarabDataType Type { get; }
        public uint Bits { get; }
        public ulong Mask { get; }
        readonly int Shift;
        readonly int ByteSize;
        readonly int ValueBits;

        RawData(DarabDataType type, uint bits, ulong mask)
        {
            Type = type;
            Bits = bits;
            Mask = mask;
            // Capped at 8 because Read widens into an 8-byte buffer; 12 bits use 2 bytes.
            ByteSize = (int)Math.Min(8, bits.ToByteSize());
            Shift = mask == 0 ? 0 : BitOperations.TrailingZeroCount(mask);
            // With a mask the width is its count of set bits, e.g. 0x0FF0 gives 8; without one it
            // is Bits, capped at 64.
            ValueBits = mask == 0 ? (int)Math.Min(64, bits) : BitOperations.PopCount(mask);
        }

        public static RawData Get(DarabDataType type, uint bits, ulong mask) => new(type, bits, mask);

        public static RawData Get(Type type, ulong mask)
        {
            var t = type.ToDarabType();
            return new(t.Type, t.Bits, mask);
        }

        ulong Read(ReadOnlySpan<byte> data)
        {
            Span<byte> bytes = stackalloc byte[8];
            bytes.Clear();
            // Bytes past ByteSize stay zero; the span must hold at least ByteSize bytes or Slice
            // throws.
            data.Slice(0, ByteSize).CopyTo(bytes);
            return BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        }

        public ulong GetRawData(ReadOnlySpan<byte> data)
        {
            var raw = Read(data);
            return Mask == 0 ? raw : (raw & Mask) >> Shift;
        }

        public void PutRawData(Span<byte> data, ulong value)
        {
            // Bits outside the mask keep their old values: old 0x1234, mask 0x0FF0 and value 0xAB
            // give 0x1004 | 0x0AB0 = 0x1AB4.
            var raw = Mask == 0 ? value : (Read(data) & ~Mask) | ((value << Shift) & Mask);
            Span<byte> bytes = stackalloc byte[8];
            BinaryPrimitives.WriteUInt64LittleEndian(bytes, raw);
            bytes.Slice(0, ByteSize).CopyTo(data);
        }

        public double GetRawValue(ReadOnlySpan<byte> data)
        {
            var raw = GetRawData(data);
            switch (Type)
            {
                case DarabDataType.Float:
                    // Any float width other than 32 is read as a 64-bit double pattern.
                    return ValueBits == 32 ? BitConverter.UInt32BitsToSingle((uint)raw) : BitConverter.UInt64BitsToDouble(raw);
                case DarabDataType.Signed:
                case DarabDataType.SignedRaw:
                    // Sign-extended from the value's top bit, e.g. 12 bits 0xFFF give -1.
                    return ValueBits >= 64 ? (long)raw : (long)(raw << (64 - ValueBits)) >> (64 - ValueBits);
                default:
                    return raw;
            }
        }

        public void PutRawValue(Span<byte> data, double value) => PutRawData(data, ToRawData(value));

        public ulong ToRawData(double value)
        {
            switch (Type)
            {
                case DarabDataType.Float:
                    return ValueBits == 32 ? BitConverter.SingleToUInt32Bits((float)value) : BitConverter.DoubleToUInt64Bits(value);
                case DarabDataType.Signed:
                case DarabDataType.SignedRaw:
                    // Math.Round rounds halves to even (2.5 gives 2); masking to ValueBits undoes
                    // the sign extension, e.g. -1 in 12 bits gives 0xFFF.
                    var raw = (ulong)(long)Math.Round(value);
                    return ValueBits >= 64 ? raw : raw & ((1UL << ValueBits) - 1);
                default:
                    return (ulong)Math.Round(value);
            }
        }
    }
}
