#nullable disable
namespace SelveVio
{
  public enum DataType
  {
    /// <summary>
    /// Mask selects the kind and Bits the width: Int16 = 0x01000010 gives kind Int (0x01000000) and
    /// 16 bits.
    /// </summary>
    Mask = 251658240, // 0x0F000000
    Int = 16777216, // 0x01000000
    UInt = 33554432, // 0x02000000
    Real = 50331648, // 0x03000000
    String = 67108864, // 0x04000000
    Date = 83886080, // 0x05000000
    Time = 100663296, // 0x06000000
    /// <summary>
    /// Array lies outside Mask, so it can combine with any kind.
    /// </summary>
    Array = 268435456, // 0x10000000
    Bits = 255, // 0x000000FF
    None = 0,
    Int1 = 16777217, // 0x01000001
    Int2 = 16777218, // 0x01000002
    Int4 = 16777220, // 0x01000004
    Int8 = 16777224, // 0x01000008
    Int16 = 16777232, // 0x01000010
    Int32 = 16777248, // 0x01000020
    UInt1 = 33554433, // 0x02000001
    UInt2 = 33554434, // 0x02000002
    UInt4 = 33554436, // 0x02000004
    UInt8 = 33554440, // 0x02000008
    UInt16 = 33554448, // 0x02000010
    UInt32 = 33554464, // 0x02000020
    Float = 50331680, // 0x03000020
    Double = 50331712, // 0x03000040
    Size16 = 16, // 0x00000010
    Dimension2 = 268566528, // 0x10020000 (Array of 2 elements)
  }
}
