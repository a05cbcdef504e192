/*
 * Reads a tagged binary format into objects: each value follows a 16-bit tag holding an id and a
 * data type, and an object's tags end with the marker 0xFFFF. Constructors wrap the input in a
 * stream, and the stream constructor copies it into memory first. The static helpers push
 * caller-supplied parents and then create and fill the root. An object is filled either by its own
 * IAttributeSerializeable.Deserialize or by reflection through MemberInfos, which calls back into
 * the typed Read methods here. Unknown ids are skipped by size. A parent stack lets nested objects
 * reach the objects that enclose them, and in-stream marker tags switch string decoding between
 * ANSI and UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

using System.Threading;


namespace AttributeSerializer
{
    public struct SerializerArgs
    {
        public bool Compressed;
        public bool UTF8Encoding;

        /// <summary>
        /// Converting from a bool sets Compressed to that value and turns UTF8Encoding on.
        /// </summary>
        public static implicit operator SerializerArgs(bool compressed) => new SerializerArgs { Compressed = compressed, UTF8Encoding = true };

        public readonly static SerializerArgs UTF8Compressed = new SerializerArgs { Compressed = true, UTF8Encoding = true };
    }



    [ComVisible(false)]
    public class Reader : IDisposable
    {
        private BinaryReader _Reader;

        private readonly List<Object> ParentStack = new List<Object>();

        /// <summary>
        /// Used by ReadString; it starts as ANSI and changes only through UTF8Encoding, which
        /// in-stream marker tags set, while the BinaryReader's own encoding plays no part in
        /// strings.
        /// </summary>
        private System.Text.Encoding Encoding = Constants.ANSIEncoding;

        public CancellationToken CancelToken { get; set; } = CancellationToken.None;

        /// <summary>
        /// Wraps the array directly, or a decompressing stream over it when args.Compressed is set.
        /// </summary>
        public Reader(byte[] data, SerializerArgs args)
        {
            Stream dataStream = args.Compressed ? Ixdalin.DFA.Helpers.Compression.OpenZipStream(data) : new MemoryStream(data);
            _Reader = new BinaryReader(dataStream, System.Text.Encoding.UTF8);
        }

        public bool UTF8Encoding
        {
            get => Encoding == System.Text.Encoding.UTF8;
            set => Encoding = value ? System.Text.Encoding.UTF8 : Constants.ANSIEncoding;
        }

        /// <summary>
        /// The stream constructor does not decompress, so this helper unwraps compressed input
        /// first; otherwise dataStream is null, which using accepts. Parents are pushed before the
        /// root, so GetParent can reach them from the root and below.
        /// </summary>
        public static T Deserialize<T>(Stream stream, SerializerArgs args, params Object[] parents) where T : class, new()
        {
            using Stream dataStream = args.Compressed ? Ixdalin.DFA.Helpers.Compression.OpenZipStream(stream) : default;
            using Reader reader = new Reader(dataStream ?? stream, args);
            foreach (var p in parents)
                reader.PushParent(p);

            T value = new T();
            reader.Deserialize(value);
            return value;
        }

        /// <summary>
        /// The array goes through the stream overload, whose constructor copies it once more into
        /// its own MemoryStream.
        /// </summary>
        public static T Deserialize<T>(Byte[] data, SerializerArgs args, params Object[] parents) where T : class, new()
        {
            using (Stream dataStream = new MemoryStream(data))
                return Deserialize<T>(dataStream, args, parents);
        }

        /// <summary>
        /// The concrete class comes from a class-name attribute in the input, so T may be abstract
        /// or a base class.
        /// </summary>
        public static T DeserializeDynamic<T>(Stream stream, SerializerArgs args, params Object[] parents) where T : class
        {
            using Stream dataStream = args.Compressed ? Ixdalin.DFA.Helpers.Compression.OpenZipStream(stream) : default;
            using Reader reader = new Reader(dataStream ?? stream, args);
            foreach (var p in parents)
                reader.PushParent(p);


            return reader.DeserializeDynamic<T>();
        }

        public static T DeserializeDynamic<T>(Byte[] data, SerializerArgs args, params Object[] parents) where T : class
        {
            using Stream dataStream = new MemoryStream(data);
            return DeserializeDynamic<T>(dataStream, args, parents);
        }

        /// <summary>
        /// Fills the serializer and dynamic-class registries before any Reader is used.
        /// </summary>
        static Reader() => SerializeFieldAttribute.InitializeTypes();

        /// <summary>
        /// Reads the whole input into memory so the base stream can seek and Skip can jump over
        /// payloads. Compression in args is not applied here; the static helpers unwrap compressed
        /// input before calling.
        /// </summary>
        public Reader(Stream stream, SerializerArgs args)
        {
            var dataStream = new MemoryStream();
            stream.CopyTo(dataStream);

            dataStream.Position = 0;
            _Reader = new BinaryReader(dataStream, System.Text.Encoding.UTF8, true); // HACK: CanSeek 
        }

        public Reader(Stream stream) : this(stream, default(SerializerArgs))
        {
        }

        /// <summary>
        /// The stream constructor opens the BinaryReader with leaveOpen, so the base stream is
        /// closed explicitly.
        /// </summary>
        public void Dispose()
        {
            _Reader.BaseStream.Close();
            _Reader.Dispose();
        }


        /// <summary>
        /// Negative levels count from the top: -1 is the object being filled and -2, the default,
        /// the one enclosing it. With the stack [root, child], GetParent&lt;Root&gt;() inside child
        /// gives index 2 - 2 = 0, the root. Non-negative levels index from the bottom. A wrong type
        /// yields null, and an index outside the stack throws ArgumentOutOfRangeException.
        /// </summary>
        public T GetParent<T>(int level = -2) where T:class
        {
            return (level < 0) ? ParentStack[ParentStack.Count + level] as T : ParentStack[level] as T;
        }

        /// <summary>
        /// The input must begin with a class-name attribute; see ReadObject.
        /// </summary>
        public T DeserializeDynamic<T>() where T : class
        {
            return ReadObject(typeof(T)) as T;
        }

        public void PushParent(Object parent) => ParentStack.Add(parent);

        /// <summary>
        /// The instance stays on the parent stack while its attributes are read, so nested members
        /// can find it through GetParent, and is removed after the end marker.
        /// </summary>
        public T Deserialize<T>() where T : class, new()
        {
            CancelToken.ThrowIfCancellationRequested();

            var instance = new T();
            ParentStack.Add(instance);

            // An IAttributeSerializeable object reads itself; any other object has its tagged
            // fields and properties filled by reflection.
            if (instance is IAttributeSerializeable serializeable)
                DeserializeByInterface(serializeable);
            else
                DeserializeByReflection(instance);

            ParentStack.RemoveAt(ParentStack.Count - 1);

            return instance;
        }

        public void Deserialize(object instance)
        {
            CancelToken.ThrowIfCancellationRequested();
            ParentStack.Add(instance);

            if (instance is IAttributeSerializeable serializeable)
                DeserializeByInterface(serializeable);
            else
                DeserializeByReflection(instance);

            ParentStack.RemoveAt(ParentStack.Count - 1);
        }

        /// <summary>
        /// Each tag before the end marker goes to the object, and a false result means it did not
        /// consume the value, so the value is skipped. The end marker is passed too, letting the
        /// object finish, and that call's result is ignored.
        /// </summary>
        private void DeserializeByInterface(IAttributeSerializeable instance)
        {
            AttributeType attrType = new AttributeType();
            while (true)
            {
                ReadAttr(ref attrType);
                if (attrType.Value == 0xFFFF)
                {
                    instance.Deserialize(this, attrType);
                    return;
                }
                if (!instance.Deserialize(this, attrType))
                    Skip(attrType);
            }
        }

        /// <summary>
        /// One-entry cache that avoids GetFor's lock when consecutive objects share a type; it is
        /// assigned after an object's end marker, so it holds the last completed type.
        /// </summary>
        private MemberInfos _previousMemberInfos;
        private void DeserializeByReflection( Object instance)
        {
            MemberInfos memberInfos;
            if(_previousMemberInfos?.Type== instance.GetType())
            {
                memberInfos = _previousMemberInfos;
            }
            else
            {
                memberInfos = MemberInfos.GetFor(instance.GetType());
            }

            AttributeType attrType = new AttributeType();
            while (true)
            {
                ReadAttr(ref attrType);
                if (attrType.Value == 0xFFFF)
                    break;
                // Ids the type does not declare are skipped by size, so input with extra
                // attributes still loads.
                var info = memberInfos.Find(attrType.Id);
                if (info != null)
                    info.DeserializeMember(this, attrType, instance);
                else
                    Skip(attrType);
            }

            _previousMemberInfos = memberInfos;
        }

        /// <summary>
        /// Advances past one value using only its tag, recursing into nested structures.
        /// </summary>
        private void Skip(AttributeType attrType)
        {
            long skipSize = 0;
            switch (attrType.Type)
            {
                case AttributeDataType.String8:
                case AttributeDataType.Blob8:
                    skipSize = _Reader.ReadByte();
                    break;
                case AttributeDataType.String16:
                case AttributeDataType.Blob16:
                    skipSize = _Reader.ReadUInt16();
                    break;
                case AttributeDataType.Float32:
                    skipSize = 4;
                    break;
                case AttributeDataType.Float64:
                    skipSize = 8;
                    break;
                // The low two bits of the id pick the width of the length prefix (byte, ushort,
                // uint or long), and one byte past the length is skipped too: low bits 1 and a
                // length of 300 skip 301 bytes.
                case AttributeDataType.ExtendedType:
                    switch (attrType.Id & 0x0003)
                    {
                        case 0:
                            skipSize = _Reader.ReadByte();
                            break;
                        case 1:
                            skipSize = _Reader.ReadUInt16();
                            break;
                        case 2:
                            skipSize = _Reader.ReadUInt32();
                            break;
                        case 3:
                            skipSize = _Reader.ReadInt64();
                            break;
                    }
                    skipSize++;
                    break;
                // Nested tags are read raw until their end marker, so encoding markers inside them
                // are skipped like any other value; nothing is left to advance afterwards.
                case AttributeDataType.Struct:
                    AttributeType subAttrType = new AttributeType();
                    while (true)
                    {
                        subAttrType.Value = _Reader.ReadUInt16();
                        if (subAttrType.Value == 0xFFFF)
                            break;
                        Skip(subAttrType);
                    }
                    return;
                default:
                    // The remaining types have no prefix: the low two bits of the type code give a
                    // payload of 1, 2, 4 or 8 bytes, e.g. low bits 3 skip 8.
                    skipSize = 1L << ((UInt16)attrType.Type & 0x0003);
                    break;
            }

            // Chunky read to bypass size restrictions
            if (_Reader.BaseStream.CanSeek)
                _Reader.BaseStream.Position += skipSize;
            else
                while (skipSize>0)
                {
                    // ReadBytes takes an int, so long ExtendedType sizes are consumed in chunks of
                    // at most 65536 bytes.
                    long readAmt = Math.Min(UInt16.MaxValue+1, skipSize);
                    _Reader.ReadBytes((int)readAmt);
                    skipSize -= readAmt;
                }
        }


        /// <summary>
        /// Tags with id 0x0FFF that are not structures switch string decoding and are consumed
        /// here, so callers never see them. The payload is read as a blob: a first byte of 0
        /// selects ANSI, anything else UTF-8, and an empty payload changes nothing. The switch
        /// lasts for the rest of the reader, nested objects included.
        /// </summary>
        private void ReadAttr(ref AttributeType attrType)
        {
            while (true)
            {
                attrType.Value = _Reader.ReadUInt16();
                if ((attrType.Id != 0x0FFF) || (attrType.Type == AttributeDataType.Struct))
                    break;
                var blob = ReadBlob(attrType);
                if (blob.Length > 0)
                    UTF8Encoding = blob[0] != 0;
            }
        }

        /// <summary>
        /// Strings carry an 8-bit or 16-bit length prefix and are decoded with the current
        /// encoding; any other tag type returns an empty string without reading.
        /// </summary>
        internal string ReadString(AttributeType attrType)
        {
            byte[] data;
            switch (attrType.Type)
            {
                case AttributeDataType.String8:
                    data = new byte[_Reader.ReadByte()];
                    break;
                case AttributeDataType.String16:
                    data = new byte[_Reader.ReadUInt16()];
                    break;
                default:
                    return "";
            }
            _Reader.Read(data, 0, data.Length);
            return Encoding.GetString(data);
        }

        /// <summary>
        /// Signed and unsigned tags of one width read the same bits zero-extended, so SInt8 0xFF
        /// gives 255. Any other tag type, floats included, returns 0 and reads nothing.
        /// </summary>
        internal ulong ReadUInt(AttributeType attrType)
        {
            switch (attrType.Type)
            {
                case AttributeDataType.UInt8:
                case AttributeDataType.SInt8:
                    return _Reader.ReadByte();
                case AttributeDataType.UInt16:
                case AttributeDataType.SInt16:
                    return _Reader.ReadUInt16();
                case AttributeDataType.UInt32:
                case AttributeDataType.SInt32:
                    return _Reader.ReadUInt32();
                case AttributeDataType.UInt64:
                case AttributeDataType.SInt64:
                    return _Reader.ReadUInt64();
            }
            return 0;
        }

        internal long ReadInt(AttributeType attrType)

        {
            switch (attrType.Type)
            {
                case AttributeDataType.UInt8:
                case AttributeDataType.UInt16:
                case AttributeDataType.UInt32:
                    // Unsigned tags are read unsigned, so an 8-bit 0xFF is 255 as UInt8 and -1
                    // as SInt8.
                    return (long)ReadUInt(attrType);
                case AttributeDataType.SInt8:
                    return _Reader.ReadSByte();
                case AttributeDataType.SInt16:
                    return _Reader.ReadInt16();
                case AttributeDataType.SInt32:
                    return _Reader.ReadInt32();
                // 64-bit values are read signed, so an unsigned 0xFFFFFFFFFFFFFFFF comes back as
                // -1.
                case AttributeDataType.UInt64:
                case AttributeDataType.SInt64:
                    return _Reader.ReadInt64();
                // Floating values are truncated toward zero: 2.9 gives 2 and -2.9 gives -2.
                case AttributeDataType.Float32:
                case AttributeDataType.Float64:
                    return (long)ReadDouble(attrType);
            }
            return 0;
        }

        /// <summary>
        /// Integer tags are converted to float, so large 64-bit values round; unknown tag types
        /// fall through to ReadUInt and give 0.
        /// </summary>
        public float ReadSingle(AttributeType attrType)
        {
            switch (attrType.Type)
            {
                case AttributeDataType.Float32:
                    return _Reader.ReadSingle();
                case AttributeDataType.Float64:
                    return (float)_Reader.ReadDouble();
                case AttributeDataType.UInt8:
                case AttributeDataType.UInt16:
                case AttributeDataType.UInt32:
                case AttributeDataType.UInt64:
                    return ReadUInt(attrType);
                case AttributeDataType.SInt8:
                case AttributeDataType.SInt16:
                case AttributeDataType.SInt32:
                case AttributeDataType.SInt64:
                    return ReadInt(attrType);
            }
            return ReadUInt(attrType);
        }

        /// <summary>
        /// Same conversions as ReadSingle at double precision; a Float32 payload widens exactly.
        /// </summary>
        public double ReadDouble(AttributeType attrType)
        {
            switch (attrType.Type)
            {
                case AttributeDataType.Float32:
                    return _Reader.ReadSingle();
                case AttributeDataType.Float64:
                    return _Reader.ReadDouble();
                case AttributeDataType.UInt8:
                case AttributeDataType.UInt16:
                case AttributeDataType.UInt32:
                case AttributeDataType.UInt64:
                    return ReadUInt(attrType);
                case AttributeDataType.SInt8:
                case AttributeDataType.SInt16:
                case AttributeDataType.SInt32:
                case AttributeDataType.SInt64:
                    return ReadInt(attrType);
            }
            return ReadUInt(attrType);
        }

        /// <summary>
        /// Keeps the low 32 bits of the unsigned read.
        /// </summary>
        public UInt32 ReadEnum(AttributeType attrType)
        {
            return (uint)ReadUInt(attrType);
        }


        /// <summary>
        /// Returns the payload of any tag as raw bytes. Fixed-width types give their 1 to 8 bytes,
        /// strings and blobs give their length-prefixed data, and other tag types give an empty
        /// array without reading.
        /// </summary>
        public byte[] ReadBlob(AttributeType attrType)
        {
            int size;
            switch (attrType.Type)
            {
                case AttributeDataType.UInt8:
                case AttributeDataType.SInt8:
                    size = 1;
                    break;
                case AttributeDataType.UInt16:
                case AttributeDataType.SInt16:
                    size = 2;
                    break;
                case AttributeDataType.UInt32:
                case AttributeDataType.SInt32:
                case AttributeDataType.Float32:
                    size = 4;
                    break;
                case AttributeDataType.UInt64:
                case AttributeDataType.SInt64:
                case AttributeDataType.Float64:
                    size = 8;
                    break;

                case AttributeDataType.String8:
                case AttributeDataType.Blob8:
                    size = _Reader.ReadByte();
                    break;
                case AttributeDataType.String16:
                case AttributeDataType.Blob16:
                    size = _Reader.ReadUInt16();
                    break;

                default:
                    return Array.Empty<byte>();
            }
            var data = new byte[size];
            _Reader.Read(data, 0, data.Length);
            return data;
        }

        /// <summary>
        /// A helper converts the bytes into an instance of itemType.
        /// </summary>
        public Object ReadBlob(AttributeType attrType, Type itemType)
        {
            var data = ReadBlob(attrType);
            if (data == null)
                return Activator.CreateInstance(itemType) ?? new Object();
            return Ixdalin.Types.Extract.ToObject(itemType, data, 0, data.Length);
        }

        public T ReadBlob<T>(AttributeType attrType)
        {
            return (T)ReadBlob(attrType, typeof(T));
        }

        /// <summary>
        /// Guid(byte[]) throws ArgumentException unless the payload is exactly 16 bytes.
        /// </summary>
        internal Guid ReadGuid(AttributeType attrType)
        {
            return new Guid(ReadBlob(attrType));
        }

        /// <summary>
        /// Needs a parameterless constructor; the nested attributes follow directly, with no
        /// class-name tag, and end at the marker.
        /// </summary>
        public Object ReadStruct(Type itemType)
        {
            var instance = Activator.CreateInstance(itemType) ?? new Object();
            Deserialize(instance);
            return instance;
        }

        public T ReadStruct<T>() where T: class, new()
        {
            return (T)ReadStruct(typeof(T));
        }

        public Object ReadObject(Type itemType)
        {
            var attrType = new AttributeType();
            // Encoding markers are consumed first, so the class name must be the first real
            // attribute; its id is not checked, only its string type.
            ReadAttr(ref attrType);
            if ((attrType.Type != AttributeDataType.String8) && (attrType.Type != AttributeDataType.String16))
                throw new InvalidDataException("Cannot deserialize " + itemType.FullName + ": Classname attribute not found/invalid");
            var dynClassName = ReadString(attrType);
            // A name not registered through DynamicSerialization throws KeyNotFoundException.
            var dynClass = SerializeFieldAttribute.DynamicSerializationByName[dynClassName];
            // The named class must be itemType or derive from it: a member typed Shape whose name
            // maps to Circle yields a Circle.
            if(!itemType.IsAssignableFrom(dynClass))
                throw new InvalidCastException("Cannot deserialize " + dynClass.FullName + ": Class is not derived from " + itemType.FullName);
            var instance = Activator.CreateInstance(dynClass) ?? new Object();
            Deserialize(instance);
            return instance;
        }

        /// <summary>
        /// Any nonzero integer counts as true.
        /// </summary>
        internal bool ReadBool(AttributeType attrType)
        {
            return ReadUInt(attrType) != 0;
        }

        internal void Read(AttributeType attrType, out string value)
        {
            value = ReadString(attrType);
        }

        internal void Read(AttributeType attrType, out ulong value)
        {
            value = ReadUInt(attrType);
        }

        internal void Read(AttributeType attrType, out uint value)
        {
            value = (uint)ReadUInt(attrType);
        }

        internal void Read(AttributeType attrType, out ushort value)
        {
            value = (ushort)ReadUInt(attrType);
        }

        internal void Read(AttributeType attrType, out long value)
        {
            value = ReadInt(attrType);
        }

        internal void Read(AttributeType attrType, out int value)
        {
            value = (int)ReadInt(attrType);
        }

        /// <summary>
        /// Narrowing drops high bits in the default unchecked context, e.g. 70000 read into a short
        /// becomes 4464.
        /// </summary>
        internal void Read(AttributeType attrType, out short value)
        {
            value = (short)ReadInt(attrType);
        }

        internal void Read(AttributeType attrType, out double value)
        {
            value = ReadDouble(attrType);
        }

        /// <summary>
        /// Read as a double and then narrowed, so a Float64 payload loses precision.
        /// </summary>
        internal void Read(AttributeType attrType, out float value)
        {
            value = (float)ReadDouble(attrType);
        }
    }
}
