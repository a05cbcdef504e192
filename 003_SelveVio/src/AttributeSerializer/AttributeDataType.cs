/*
 * Enumerates the ushort type tags an attribute serializer uses for integers, floats, strings,
 * blobs, extended types and structs.
 */
using System.Runtime.InteropServices;

#nullable disable
namespace AttributeSerializer
{
  [ComVisible(false)]
  public enum AttributeDataType : ushort
  {
    UInt8 = 0,
    UInt16 = 1,
    UInt32 = 2,
    UInt64 = 3,
    SInt8 = 4,
    SInt16 = 5,
    SInt32 = 6,
    SInt64 = 7,
    Float32 = 8,
    Float64 = 9,
    /// <summary>
    /// String16 takes 11 and String8 takes 10, the reverse of their listed order.
    /// </summary>
    String16 = 11, // 0x000B
    String8 = 10, // 0x000A
    Blob8 = 12, // 0x000C
    Blob16 = 13, // 0x000D
    ExtendedType = 14, // 0x000E
    Struct = 15, // 0x000F
  }
}
