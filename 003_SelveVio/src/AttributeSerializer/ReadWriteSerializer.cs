/*
 * Converts objects to and from a binary stream of attribute records, each a 16-bit header (data
 * type plus attribute id) followed by its payload, with every object's record list ended by a
 * 0xFFFF marker. Serialize and Deserialize walk the member table that MemberInfos gives for the
 * instance's runtime type and hand each entry this serializer, so nested objects recurse back into
 * the same instance. During that recursion ParentStack holds the chain of objects being processed,
 * which GetParent exposes, and the last member table is kept to skip a lookup when consecutive
 * objects share a type. Records whose id has no matching member are skipped by size during
 * reading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Ixdalin.DFA.Helpers;

namespace AttributeSerializer
{
    [ComVisible(false)]
    public class Serializer : IDisposable
    {
        private Stream Stream;
        private MemberInfos _previousMemberInfos;

        /// <summary>
        /// When compressed, reading goes through the unzipping stream; disposing the serializer
        /// closes whichever stream it was given, so an uncompressed caller stream is closed too.
        /// </summary>
        public static void Deserialize<T>(Stream stream, bool compressed, out T t) where T : class, new()
        {
            using (Stream zipStream = compressed ? Compression.OpenZipStream(stream) : null)
            using (var deserializer = new Serializer(zipStream ?? stream))
            {
                t = new T();
                deserializer.Deserialize(t);
            }
        }

        /// <summary>
        /// Runs SerializeFieldAttribute.InitializeTypes once, before any serializer is created or
        /// used.
        /// </summary>
        static Serializer()
        {
            SerializeFieldAttribute.InitializeTypes();
        }

        private readonly List<object> ParentStack = new List<object>();
        public Serializer(Stream stream)
        {
            Stream = stream;
        }

        public void Dispose()
        {
            Stream.Close();
        }

        /// <summary>
        /// Negative levels count back from the top of ParentStack, whose last entry is the object
        /// being processed, so the default -2 gives its direct parent: with Count 3, index 1.
        /// Non-negative levels index from the root object at 0.
        /// </summary>
        public T GetParent<T>(int level = -2) where T : class
        {
            if (level < 0)
            {
                return ParentStack[ParentStack.Count + level] as T;
            }

            return ParentStack[level] as T;
        }

        public void Serialize(object instance)
        {
            ParentStack.Add(instance);
            MemberInfos fieldInfosForType = _previousMemberInfos?.Type == instance.GetType()
                ? _previousMemberInfos
                : MemberInfos.GetFor(instance.GetType());
            foreach (var info in fieldInfosForType.Entries)
            {
                info.SerializeMember(this, info.GetValue(instance));
            }

            // The 0xFFFF marker closes this object's record list and is the value Deserialize
            // stops on, so no record header may equal 0xFFFF.
            WriteData(BitConverter.GetBytes((ushort)0xFFFF));
            ParentStack.RemoveAt(ParentStack.Count - 1);
            _previousMemberInfos = fieldInfosForType;
        }

        public void Deserialize(object instance)
        {
            ParentStack.Add(instance);
            MemberInfos fieldInfosForType = _previousMemberInfos?.Type == instance.GetType()
                ? _previousMemberInfos
                : MemberInfos.GetFor(instance.GetType());
            AttributeType attrType = new AttributeType();
            while (true)
            {
                // BitConverter uses the machine's byte order, matching what Serialize wrote with
                // the same call.
                ReadData(out attrType.Value);
                if (attrType.Value == 0xFFFF)
                {
                    break;
                }

                var info = fieldInfosForType.Find(attrType.Id);
                if (info != null)
                {
                    info.DeserializeMember(this, attrType, instance);
                }
                else
                {
                    // Unknown ids are stepped over, which lets older types read data that carries
                    // extra attributes.
                    Skip(attrType);
                }
            }

            _previousMemberInfos = fieldInfosForType;
            ParentStack.RemoveAt(ParentStack.Count - 1);
        }

        private void Skip(AttributeType attrType)
        {
            ulong numBytesToSkip = 0;
            AttributeType structSkipHelper = new AttributeType();
            switch (attrType.Type)
            {
                case AttributeDataType.String8:
                case AttributeDataType.Blob8:
                    numBytesToSkip = ReadData(1)[0];
                    break;
                case AttributeDataType.String16:
                case AttributeDataType.Blob16:
                    numBytesToSkip = BitConverter.ToUInt16(ReadData(2), 0);
                    break;
                case AttributeDataType.Float32:
                    numBytesToSkip = 4;
                    break;
                case AttributeDataType.Float64:
                    numBytesToSkip = 8;
                    break;
                case AttributeDataType.ExtendedType:
                    // The low two bits of the id choose the width of the length prefix: 1, 2, 4 or
                    // 8 bytes.
                    switch (attrType.Id & 3)
                    {
                        case 0:
                            numBytesToSkip = ReadData(1)[0];
                            break;
                        case 1:
                            numBytesToSkip = BitConverter.ToUInt16(ReadData(2), 0);
                            break;
                        case 2:
                            numBytesToSkip = BitConverter.ToUInt32(ReadData(4), 0);
                            break;
                        case 3:
                            numBytesToSkip = BitConverter.ToUInt64(ReadData(8), 0);
                            break;
                    }

                    // One byte beyond the stored length is also skipped.
                    numBytesToSkip++;
                    break;
                case AttributeDataType.Struct:
                {
                    // A nested struct has no length, so its records are skipped one by one until
                    // its own 0xFFFF marker.
                    while (true)
                    {
                        ReadData(out structSkipHelper.Value);
                        if (structSkipHelper.Value == 0xFFFF)
                        {
                            break;
                        }

                        Skip(structSkipHelper);
                    }
                }
                    return;
                default:
                    // Remaining fixed-size types take 1 << (low two bits of the type) bytes; low
                    // bits of 2 give 4 bytes.
                    numBytesToSkip = (ulong)(1 << ((ushort)attrType.Type & 3));
                    break;
            }

            Stream.Seek((long)numBytesToSkip, SeekOrigin.Current);
        }

        internal byte[] ReadData(int size)
        {
            byte[] readBytes = new byte[size];
            // Throws EndOfStreamException when fewer than size bytes come back.
            if (Stream.ReadBytes(readBytes, 0, size) < size)
            {
                throw new EndOfStreamException();
            }

            return readBytes;
        }

        internal void Write(AttributeDataType type, ushort attrId, byte[] data)
        {
            AttributeType dataType = new AttributeType(type, attrId);
            WriteData(BitConverter.GetBytes(dataType.Value));
            // A null payload writes only the header.
            if (data != null)
            {
                WriteData(data);
            }
        }

        private void ReadData(out ushort value)
        {
            value = BitConverter.ToUInt16(ReadData(2), 0);
        }

        internal void WriteData(byte[] data)
        {
            Stream.Write(data, 0, data.Length);
        }
    }
}
