/*
 * Wraps integers stored big-endian so they can be read straight from logger data and converted to
 * native values on use. Each struct keeps the bytes unchanged in Raw, and every conversion
 * reverses their order with BinaryPrimitives. On a little-endian host, bytes 12 34 load into Raw
 * as 0x3412 and convert to 0x1234.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace Ixdalin.Types.MSB
{
  /// <summary>
  /// Big-endian (Motorola) integers as they lie in logger data; implicit conversions give the native value.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct uint16
  {
    /// <summary>
    /// Sequential layout with Pack = 1 leaves no padding, so the struct can be laid over raw bytes
    /// at any offset.
    /// </summary>
    private ushort Raw;
    public static implicit operator ushort(uint16 v) => BinaryPrimitives.ReverseEndianness(v.Raw);
    /// <summary>
    /// Storing a native value swaps it back, so converting to the struct and back again returns the
    /// same number.
    /// </summary>
    public static implicit operator uint16(ushort v) => new uint16 { Raw = BinaryPrimitives.ReverseEndianness(v) };
    public override string ToString() => ((ushort)this).ToString();
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct uint32
  {
    private uint Raw;
    public static implicit operator uint(uint32 v) => BinaryPrimitives.ReverseEndianness(v.Raw);
    public static implicit operator uint32(uint v) => new uint32 { Raw = BinaryPrimitives.ReverseEndianness(v) };
    public override string ToString() => ((uint)this).ToString();
  }

  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct uint64
  {
    private ulong Raw;
    public static implicit operator ulong(uint64 v) => BinaryPrimitives.ReverseEndianness(v.Raw);
    public static implicit operator uint64(ulong v) => new uint64 { Raw = BinaryPrimitives.ReverseEndianness(v) };
    public override string ToString() => ((ulong)this).ToString();
  }

  /// <summary>
  /// Applies the same byte swap to plain values that are not held in these structs.
  /// </summary>
  public static class ByteOrderHelper
  {
    public static ushort Swap(ushort value) => BinaryPrimitives.ReverseEndianness(value);
    public static uint Swap(uint value) => BinaryPrimitives.ReverseEndianness(value);
    public static ulong Swap(ulong value) => BinaryPrimitives.ReverseEndianness(value);
  }
}
