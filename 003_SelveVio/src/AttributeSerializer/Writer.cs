/*
 * Writes objects as a flat tagged binary stream in which each attribute is a 16-bit header (data
 * type plus 12-bit id) followed by its payload, and each object ends with a raw 0xFFFF. The static
 * entry points optionally wrap the target in a compression stream and first write an encoding flag
 * under id 0xFFF. SerializeInternal then walks the type's MemberInfos, and each member's
 * serializer calls back into the Write methods here. Nested objects recurse through the same path,
 * and ParentStack holds the chain of objects being written so serializers can reach enclosing
 * instances with GetParent. Integers and lengths are written in the narrowest width that fits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace AttributeSerializer {
  [ComVisible(false)]
  public sealed class Writer : IDisposable {
    private BinaryWriter _Writer;
    private bool LeaveOpen;
    /// <summary>
    /// Holds the last type's member table so that consecutive objects of the same type skip the
    /// lookup.
    /// </summary>
    private MemberInfos _previousMemberInfos;

    public static byte[] Serialize(object t, SerializerArgs args) {
      using (MemoryStream memoryStream = new MemoryStream()) {
        Serialize(memoryStream, t, args);
        // ToArray runs after the inner call has disposed the writer and any compression stream, so
        // all buffered data is already in memoryStream.
        return memoryStream.ToArray();
      }
    }

    public static void Serialize(Stream stream, object t, SerializerArgs args) {
      // When Compressed is false, zipStream is null and using ignores it. The Writer is built with
      // leaveOpen false, so disposing it closes the zip stream, or the caller's stream when there
      // is no compression.
      using (Stream zipStream = args.Compressed ? Ixdalin.DFA.Helpers.Compression.CreateZipStream(stream, true) : null)
      using (Writer writer = new Writer(zipStream ?? stream, args, false)) {
        writer.Serialize(t);
      }
    }

    public static byte[] SerializeDynamic(object t, SerializerArgs args) {
      using (MemoryStream memoryStream = new MemoryStream()) {
        SerializeDynamic(memoryStream, t, args);
        return memoryStream.ToArray();
      }
    }

    public static void SerializeDynamic(Stream stream, object t, SerializerArgs args) {
      using (Stream zipStream = args.Compressed ? Ixdalin.DFA.Helpers.Compression.CreateZipStream(stream, true) : null)
      using (Writer writer = new Writer(zipStream ?? stream, args, false)) {
        writer.SerializeDynamic(t);
      }
    }

    /// <summary>
    /// Reading this compares against the UTF8 instance by reference; setting false switches to
    /// ISO-8859-1 from Constants.
    /// </summary>
    public bool UTF8Encoding {
      get {
        return Encoding == System.Text.Encoding.UTF8;
      }
      set {
        Encoding = value ? System.Text.Encoding.UTF8 : Constants.ANSIEncoding;
      }
    }

    /// <summary>
    /// Runs before any Writer is used, so the SerializeFieldAttribute tables such as
    /// DynamicSerializationByType are ready.
    /// </summary>
    static Writer() {
      SerializeFieldAttribute.InitializeTypes();
    }

    /// <summary>
    /// The object currently being written is the last entry and the root object is entry 0.
    /// </summary>
    private readonly List<object> ParentStack = new List<object>();
    private Encoding Encoding = Constants.ANSIEncoding;

    public Writer(Stream stream, SerializerArgs args, bool leaveOpen = false) {
      UTF8Encoding = args.UTF8Encoding;
      LeaveOpen = leaveOpen;
      // The BinaryWriter is opened with leaveOpen true, so closing the stream is decided only by
      // LeaveOpen in Dispose. This constructor leaves SerializeDefaults false, so default-valued
      // members are omitted.
      _Writer = new BinaryWriter(stream, UTF8Encoding ? System.Text.Encoding.UTF8 : Constants.ANSIEncoding, true);
    }

    /// <summary>
    /// UTF-8 writer that leaves the stream open; serializeDefaults false leaves out members holding their
    /// default value.
    /// </summary>
    public Writer(Stream stream, bool serializeDefaults = true) : this(stream, new SerializerArgs { UTF8Encoding = true }, true) {
      SerializeDefaults = serializeDefaults;
    }

    internal readonly bool SerializeDefaults;

    public void Dispose() {
      // The base stream is fetched before the BinaryWriter is disposed, so it can still be closed
      // afterwards.
      Stream baseStream = _Writer.BaseStream;
      _Writer.Dispose();
      if (!LeaveOpen) {
        baseStream.Close();
      }
    }

    /// <summary>
    /// A negative level counts from the end: with a stack of [root, child], the default -2 returns
    /// root. A non-negative level indexes from the root. A wrong type gives null; an index out of
    /// range throws.
    /// </summary>
    public T GetParent<T>(int level = -2) where T : class {
      if (level < 0) {
        return ParentStack[ParentStack.Count + level] as T;
      }
      return ParentStack[level] as T;
    }

    public void Serialize(object instance) {
      // Id 0xFFF, the largest 12-bit id, carries the encoding flag so that a reader knows how to
      // decode strings.
      WriteBool(0xFFF, UTF8Encoding);
      SerializeInternal(instance);
    }

    public void SerializeDynamic(object instance) {
      WriteBool(0xFFF, UTF8Encoding);
      SerializeDynamicInternal(instance);
    }

    private void SerializeInternal(object instance) {
      // The object is pushed before its members are written so their serializers can see it
      // through GetParent.
      ParentStack.Add(instance);
      MemberInfos memberInfos = _previousMemberInfos?.Type == instance.GetType() ? _previousMemberInfos : MemberInfos.GetFor(instance.GetType());
      foreach (MemberInfos.Info info in memberInfos.Entries) {
        info.SerializeMember(this, info.GetValue(instance));
      }
      // Written raw rather than through WriteAttr, because 0xFFFF serves as the end-of-object
      // marker.
      _Writer.Write((ushort)0xFFFF);
      ParentStack.RemoveAt(ParentStack.Count - 1);
      _previousMemberInfos = memberInfos;
    }

    internal void WriteSingle(ushort attrId, float value) {
      WriteAttr(AttributeDataType.Float32, attrId);
      _Writer.Write(value);
    }

    internal void WriteDouble(ushort attrId, double value) {
      WriteAttr(AttributeDataType.Float64, attrId);
      _Writer.Write(value);
    }

    private void WriteAttr(AttributeDataType attrType, ushort attrId) {
      _Writer.Write(AttributeType.ToUInt16(attrType, attrId));
    }

    internal void WriteBool(ushort attrId, bool value) {
      WriteUInt(attrId, value ? 1u : 0u);
    }

    internal void WriteUInt(ushort attrId, ulong value) {
      // Tests byte, then ushort, then uint: for 300, (byte)300 is 44, so it fails, but (ushort)300
      // matches, giving UInt16 with a 2-byte payload.
      if (value == (byte)value) {
        WriteAttr(AttributeDataType.UInt8, attrId);
        _Writer.Write((byte)value);
        return;
      }
      if (value == (ushort)value) {
        WriteAttr(AttributeDataType.UInt16, attrId);
        _Writer.Write((ushort)value);
        return;
      }
      if (value == (uint)value) {
        WriteAttr(AttributeDataType.UInt32, attrId);
        _Writer.Write((uint)value);
        return;
      }
      WriteAttr(AttributeDataType.UInt64, attrId);
      _Writer.Write(value);
    }

    internal void WriteInt(ushort attrId, long value) {
      // Non-negative values take the unsigned path, so 5 is stored as UInt8.
      if (value >= 0L) {
        WriteUInt(attrId, (ulong)value);
        return;
      }
      // For -200, (sbyte)-200 is 56, so it fails, but (short)-200 matches, giving SInt16.
      if (value == (sbyte)value) {
        WriteAttr(AttributeDataType.SInt8, attrId);
        _Writer.Write((sbyte)value);
        return;
      }
      if (value == (short)value) {
        WriteAttr(AttributeDataType.SInt16, attrId);
        _Writer.Write((short)value);
        return;
      }
      if (value == (int)value) {
        WriteAttr(AttributeDataType.SInt32, attrId);
        _Writer.Write((int)value);
        return;
      }
      WriteAttr(AttributeDataType.SInt64, attrId);
      _Writer.Write(value);
    }

    internal void WriteString(ushort attrId, string value) {
      byte[] bytes = Encoding.GetBytes(value);
      // The yield happens only when the byte count differs from the character count, as with
      // non-ASCII text in UTF-8; the bytes written are the same.
      if (bytes.Length != value.Length) {
        Thread.Yield();
      }
      // The length prefix counts encoded bytes, not characters: one byte below 256, two bytes
      // otherwise.
      if (bytes.Length < 256) {
        WriteAttr(AttributeDataType.String8, attrId);
        _Writer.Write((byte)bytes.Length);
      } else {
        WriteAttr(AttributeDataType.String16, attrId);
        _Writer.Write((ushort)bytes.Length);
      }
      _Writer.Write(bytes);
    }

    internal void WriteGuid(ushort attrId, Guid value) {
      // The 16 GUID bytes always fit the one-byte-length blob form.
      WriteBlob(attrId, value.ToByteArray());
    }

    internal void WriteBlob(ushort attrId, byte[] data) {
      if (data.Length < 256) {
        WriteAttr(AttributeDataType.Blob8, attrId);
        _Writer.Write((byte)data.Length);
      } else {
        WriteAttr(AttributeDataType.Blob16, attrId);
        _Writer.Write((ushort)data.Length);
      }
      _Writer.Write(data);
    }

    internal void WriteBlob<T>(ushort attrId, T value) where T : class, new() {
      WriteBlob(attrId, Ixdalin.Types.Extract.GetBytes(value));
    }

    internal void WriteStruct(ushort attrId, object value) {
      WriteAttr(AttributeDataType.Struct, attrId);
      SerializeInternal(value);
    }

    private void SerializeDynamicInternal(object value) {
      // If the type is registered with a class name, that name goes out as string attribute id 0
      // before the members, so a reader can pick the concrete type.
      DynamicSerialization dynamicSerialization = SerializeFieldAttribute.DynamicSerializationByType[value.GetType()];
      if (dynamicSerialization != null && dynamicSerialization.Classname != null) {
        WriteString(0, dynamicSerialization.Classname);
      }
      SerializeInternal(value);
    }

    internal void WriteObject(ushort attrId, object value) {
      // Uses the same Struct tag as WriteStruct; the only difference is the optional class-name
      // attribute inside.
      WriteAttr(AttributeDataType.Struct, attrId);
      SerializeDynamicInternal(value);
    }
  }
}
