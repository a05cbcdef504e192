/*
 * Per-type serializers convert one member value into a tagged attribute on a Writer and read it
 * back from a Reader. On the write side, the numeric, bool and string serializers omit a value
 * equal to the member's DefValue unless serializeDefault is set. The blob serializer omits only
 * null values, and the struct and dynamic serializers always write. Deserialize hands the stored
 * attribute type or the member's item type to the matching Reader method. Each class exposes a
 * shared stateless Default instance.
 */
using System;
using System.Runtime.InteropServices;

namespace AttributeSerializer.Types {
  [ComVisible(false)]
  public class UIntTypeSerializer : ITypeSerializer {
    public Type Type {
      get {
        return typeof(uint);
      }
    }

    public void Serialize(MemberInfos.Info memberInfo, Writer serializer, object memberValue, bool serializeDefault) {
      ulong value = Convert.ToUInt64(memberValue);
      // A null DefValue counts as 0, so the comparison works on the 64-bit widened value, for
      // example a uint member of 5 compared as 5ul.
      if (serializeDefault || value != (memberInfo.DefValue == null ? 0ul : (ulong)memberInfo.DefValue)) {
        // Goes through the raw overload so that callers holding a bare ulong get the same
        // narrowest-width encoding.
        Serialize(serializer, memberInfo.AttrId, value);
      }
    }

    public void Serialize(Writer serializer, ushort attrId, ulong value) {
      serializer.WriteUInt(attrId, value);
    }

    public object Deserialize(MemberInfos.Info memberInfo, Reader serializer, AttributeType attrType, Type itemType) {
      // The width is taken from the stored attribute type, not from the member's declared type.
      return serializer.ReadUInt(attrType);
    }

    public UIntTypeSerializer() {
    }

    public static UIntTypeSerializer Default = new UIntTypeSerializer();
  }

  public class IntTypeSerializer : ITypeSerializer {
    public Type Type {
      get {
        return typeof(int);
      }
    }

    public void Serialize(MemberInfos.Info memberInfo, Writer serializer, object memberValue, bool serializeDefault) {
      long value = Convert.ToInt64(memberValue);
      // WriteInt picks the width: -5 becomes SInt8, while 5 takes the unsigned path and becomes
      // UInt8.
      if (serializeDefault || value != (long)memberInfo.DefValue) {
        serializer.WriteInt(memberInfo.AttrId, value);
      }
    }

    public object Deserialize(MemberInfos.Info memberInfo, Reader serializer, AttributeType attrType, Type itemType) {
      return serializer.ReadInt(attrType);
    }

    public IntTypeSerializer() {
    }

    public static IntTypeSerializer Default = new IntTypeSerializer();
  }

  public class FloatTypeSerializer : ITypeSerializer {
    public Type Type {
      get {
        return typeof(float);
      }
    }

    public void Serialize(MemberInfos.Info memberInfo, Writer serializer, object memberValue, bool serializeDefault) {
      float value = Convert.ToSingle(memberValue);
      // The default check is an exact float equality, so a value that differs from the default
      // only by rounding is still written.
      if (serializeDefault || value != (float)memberInfo.DefValue) {
        serializer.WriteSingle(memberInfo.AttrId, value);
      }
    }

    public object Deserialize(MemberInfos.Info memberInfo, Reader serializer, AttributeType attrType, Type itemType) {
      return serializer.ReadSingle(attrType);
    }

    public FloatTypeSerializer() {
    }

    public static FloatTypeSerializer Default = new FloatTypeSerializer();
  }

  internal class DoubleTypeSerializer : ITypeSerializer {
    public Type Type {
      get {
        return typeof(double);
      }
    }

    public void Serialize(MemberInfos.Info memberInfo, Writer serializer, object memberValue, bool serializeDefault) {
      double value = Convert.ToDouble(memberValue);
      if (serializeDefault || value != (double)memberInfo.DefValue) {
        serializer.WriteDouble(memberInfo.AttrId, value);
      }
    }

    public object Deserialize(MemberInfos.Info memberInfo, Reader serializer, AttributeType attrType, Type itemType) {
      return serializer.ReadDouble(attrType);
    }

    public DoubleTypeSerializer() {
    }

    public static DoubleTypeSerializer Default = new DoubleTypeSerializer();
  }

  [ComVisible(false)]
  public class BoolTypeSerializer : ITypeSerializer {
    public Type Type {
      get {
        return typeof(bool);
      }
    }

    public void Serialize(MemberInfos.Info memberInfo, Writer serializer, object memberValue, bool serializeDefault) {
      bool value = (bool)memberValue;
      // A null DefValue counts as false, so false values are then skipped and true values are
      // written.
      if (serializeDefault || value != (memberInfo.DefValue != null && (bool)memberInfo.DefValue)) {
        serializer.WriteBool(memberInfo.AttrId, value);
      }
    }

    public object Deserialize(MemberInfos.Info memberInfo, Reader serializer, AttributeType attrType, Type itemType) {
      return serializer.ReadBool(attrType);
    }

    public BoolTypeSerializer() {
    }

    public static BoolTypeSerializer Default = new BoolTypeSerializer();
  }

  public class StringTypeSerializer : ITypeSerializer {
    public Type Type {
      get {
        return typeof(string);
      }
    }

    public void Serialize(MemberInfos.Info memberInfo, Writer serializer, object memberValue, bool serializeDefault) {
      string value = Convert.ToString(memberValue);
      // Convert.ToString turns a null member into an empty string, which is written unless the
      // default is also the empty string.
      if (serializeDefault || value != (string)memberInfo.DefValue) {
        serializer.WriteString(memberInfo.AttrId, value);
      }
    }

    public object Deserialize(MemberInfos.Info memberInfo, Reader serializer, AttributeType attrType, Type itemType) {
      return serializer.ReadString(attrType);
    }

    public StringTypeSerializer() {
    }

    public static StringTypeSerializer Default = new StringTypeSerializer();
  }

  public class BlobTypeSerializer : ITypeSerializer {
    public Type Type {
      get {
        // Returns no single CLR type, because the payload type depends on the member being
        // written.
        return null;
      }
    }

    public void Serialize(MemberInfos.Info memberInfo, Writer serializer, object memberValue, bool serializeDefault) {
      // Null members write nothing at all, and serializeDefault has no effect here.
      if (memberValue == null) {
        return;
      }
      serializer.WriteBlob<object>(memberInfo.AttrId, memberValue);
    }

    public object Deserialize(MemberInfos.Info memberInfo, Reader serializer, AttributeType attrType, Type itemType) {
      // itemType tells the reader which object to rebuild from the bytes.
      return serializer.ReadBlob(attrType, itemType);
    }

    public BlobTypeSerializer() {
    }

    public static BlobTypeSerializer Default = new BlobTypeSerializer();
  }

  public class StructTypeSerializer : ITypeSerializer {
    public Type Type {
      get {
        return null;
      }
    }

    public void Serialize(MemberInfos.Info memberInfo, Writer serializer, object memberValue, bool serializeDefault) {
      // The attribute header is followed by the nested object's own attributes and its 0xFFFF
      // terminator.
      serializer.WriteStruct(memberInfo.AttrId, memberValue);
    }

    public object Deserialize(MemberInfos.Info memberInfo, Reader serializer, AttributeType attrType, Type itemType) {
      return serializer.ReadStruct(itemType);
    }

    public StructTypeSerializer() {
    }

    public static StructTypeSerializer Default = new StructTypeSerializer();
  }

  public class DynamicTypeSerializer : ITypeSerializer {
    public Type Type {
      get {
        return null;
      }
    }

    public void Serialize(MemberInfos.Info memberInfo, Writer serializer, object memberValue, bool serializeDefault) {
      // Unlike the struct serializer, this one may also write the concrete class name ahead of the
      // members.
      serializer.WriteObject(memberInfo.AttrId, memberValue);
    }

    public object Deserialize(MemberInfos.Info memberInfo, Reader serializer, AttributeType attrType, Type itemType) {
      return serializer.ReadObject(itemType);
    }

    public DynamicTypeSerializer() {
    }

    public static DynamicTypeSerializer Default = new DynamicTypeSerializer();
  }
}
