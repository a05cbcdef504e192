/*
 * Packs a 4-bit data type and a 12-bit attribute id into one 16-bit value and splits it back
 * apart.
 */
using System.Runtime.InteropServices;

namespace AttributeSerializer {
  [ComVisible(false)]
  public class AttributeType {
    internal ushort Value;

    internal static ushort ToUInt16(AttributeDataType type, ushort id) {
      // The type takes the top four bits and the id is masked to twelve, so type 3 with id 0x123
      // gives 0x3123.
      return (ushort)((ushort)type << 12 | id & 0xFFF);
    }

    internal AttributeType() {
    }

    internal AttributeType(AttributeDataType type, ushort id) {
      Value = ToUInt16(type, id);
    }

    internal AttributeDataType Type {
      get {
        return (AttributeDataType)(Value >> 12);
      }
    }

    internal ushort Id {
      get {
        return (ushort)(Value & 0xFFF);
      }
    }
  }
}
