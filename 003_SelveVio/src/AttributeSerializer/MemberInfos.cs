/*
 * Finds the fields and properties of a type that carry SerializeFieldAttribute and caches them per
 * type, keyed by attribute id, in a static dictionary shared by all threads. GetFor is the entry
 * point: it reflects over a type once under a ReaderWriterLockSlim and reuses the result
 * afterwards. Each member becomes an Info that settles, at construction, the element type, the raw
 * type used on the wire, a default value and the type serializer. Reader looks members up by id
 * through Find and calls DeserializeMember. That method reads through the chosen serializer,
 * converts to the member's raw and enum type, and then stores the value or appends it to a list.
 * SerializeMember is the writing counterpart, called with a Writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace AttributeSerializer
{
    [ComVisible(false)]
    public sealed class MemberInfos
    {
        /// <summary>
        /// Reader compares this with an instance's type to reuse its last lookup without taking the
        /// lock.
        /// </summary>
        internal readonly Type Type;
        /// <summary>
        /// Ids are unique per type, because ToDictionary rejects duplicates when the map is built.
        /// </summary>
        private readonly Dictionary<ushort, Info> Infos;

        private MemberInfos(Type type, Dictionary<ushort, Info> infos)
        {
            Type = type;
            Infos = infos;
        }

        internal IEnumerable<Info> Entries => Infos.Values;

        /// <summary>
        /// A null result for an undeclared id makes Reader skip that value.
        /// </summary>
        internal Info Find(ushort id)
        {
            return Infos.TryGetValue(id, out var info) ? info : null;
        }

        /// <summary>
        /// A hit returns under the upgradeable read lock; a miss upgrades to the write lock, checks
        /// again and builds the map. Upgradeable mode admits one thread at a time, so concurrent
        /// calls take turns even on hits. If building throws, nothing is stored and the next call
        /// tries again.
        /// </summary>
        public static MemberInfos GetFor(Type type)
        {
            MemberInfosLock.EnterUpgradeableReadLock();
            try
            {
                MemberInfos infos;
                if (MemberInfosByType.TryGetValue(type, out infos))
                {
                    return infos;
                }
                MemberInfosLock.EnterWriteLock();
                try
                {
                    if (MemberInfosByType.TryGetValue(type, out infos))
                    {
                        return infos;
                    }
                    // Instance fields of any visibility; the query is lazy and runs only when the
                    // dictionary below is built.
                    var fieldInfos =
                        from mi in (
                            from f in type.GetFields(
                                    System.Reflection.BindingFlags.NonPublic | 
                                    System.Reflection.BindingFlags.Public | 
                                    System.Reflection.BindingFlags.Instance)
                            select new
                            {
                                FieldInfo = f,
                                Attribute = f.GetCustomAttributes(typeof(SerializeFieldAttribute), true).FirstOrDefault() as SerializeFieldAttribute
                            })
                        where mi.Attribute != null
                        select new FieldInfo(mi.Attribute, mi.FieldInfo);

                    var propertyInfos =
                        from mi in (
                            from p in type.GetProperties(
                                System.Reflection.BindingFlags.NonPublic | 
                                System.Reflection.BindingFlags.Public | 
                                System.Reflection.BindingFlags.Instance)
                            select new
                            {
                                PropertyInfo = p, 
                                Attribute = p.GetCustomAttributes(typeof(SerializeFieldAttribute), true).FirstOrDefault() as SerializeFieldAttribute
                            })
                        where mi.Attribute != null
                        select new PropertyInfo(mi.Attribute, mi.PropertyInfo);

                    // Concat on an empty Info sequence merges fields and properties into one
                    // sequence. ToDictionary runs the Info constructors here, so an unsupported
                    // member type throws NotSupportedException. A repeated id, such as a field and
                    // a property both tagged 4, throws ArgumentException.
                    infos = new MemberInfos(type, Enumerable.Empty<Info>().Concat(fieldInfos).Concat(propertyInfos).ToDictionary(f => f.AttrId, f => f));
                    MemberInfosByType[type] = infos;
                    return infos;
                }
                finally
                {
                    MemberInfosLock.ExitWriteLock();
                }
            }
            finally
            {
                MemberInfosLock.ExitUpgradeableReadLock();
            }
        }

        private static readonly ReaderWriterLockSlim MemberInfosLock = new ReaderWriterLockSlim();

        private static readonly Dictionary<Type, MemberInfos> MemberInfosByType = new Dictionary<Type, MemberInfos>();

        /// <summary>
        /// Per-member metadata that decides once how the member is read and written.
        /// </summary>
        public abstract class Info
        {
            internal SerializeFieldAttribute Attribute;

            protected Type MemberType;

            protected Type ItemType;

            protected Type RawType;

            private Types.ITypeSerializer TypeSerializer;

            internal Info(SerializeFieldAttribute attr, Type memberType)
            {
                Attribute = attr;
                MemberType = memberType;
                // Generic lists are handled element by element, so List<int> gives ItemType int;
                // an array is not generic and keeps int[].
                ItemType = (typeof(System.Collections.IList).IsAssignableFrom(MemberType)) && MemberType.IsGenericType ? MemberType.GetGenericArguments()[0] : MemberType;
                // Enums travel as their underlying type, e.g. an enum based on byte gives RawType
                // byte.
                RawType = ItemType.IsEnum ? ItemType.GetEnumUnderlyingType() : ItemType;
                if ((RawType == typeof(byte)) || (RawType == typeof(ushort)) || (RawType == typeof(uint)) || (RawType == typeof(ulong)))
                {
                    // A default is filled in only when the attribute gave none; unsigned members
                    // of any width get a ulong zero, and signed ones a long zero.
                    if (DefValue == null)
                        DefValue = 0UL;
                    TypeSerializer = Types.UIntTypeSerializer.Default;
                }
                else if ((RawType == typeof(sbyte)) || (RawType == typeof(short)) || (RawType == typeof(int)) || (RawType == typeof(long)))
                {
                    if (DefValue == null)
                        DefValue = 0L;
                    TypeSerializer = Types.IntTypeSerializer.Default;
                }
                else if (RawType == typeof(float))
                {
                    if (DefValue == null)
                        DefValue = 0.0f;
                    TypeSerializer = Types.FloatTypeSerializer.Default;
                }
                else if (RawType == typeof(double))
                {
                    if (DefValue == null)
                        DefValue = 0.0;
                    TypeSerializer = Types.DoubleTypeSerializer.Default;
                }
                else if (RawType == typeof(bool))
                {
                    if (DefValue == null)
                        DefValue = false;
                    TypeSerializer = Types.BoolTypeSerializer.Default;
                }
                else if (RawType == typeof(string))
                {
                    if (DefValue == null)
                        DefValue = String.Empty;
                    TypeSerializer = Types.StringTypeSerializer.Default;
                }
                else if (RawType.IsClass || ItemType.IsValueType)
                {
                    if (!SerializeFieldAttribute.TypeSerializer.TryGetValue(ItemType, out TypeSerializer))
                    {
                        if (Attribute.AsBlob)
                            TypeSerializer = Types.BlobTypeSerializer.Default;
                        else if (SerializeFieldAttribute.DynamicSerializationByType.ContainsKey(ItemType))
                            TypeSerializer = Types.DynamicTypeSerializer.Default;
                        else
                            TypeSerializer = Types.StructTypeSerializer.Default;
                    }
                }
                else
                    TypeSerializer = null;
                // An explicit serializer type overrides the choice above; TryGetValue writes null
                // to the out field on a miss, so an unregistered type ends in the exception below.
                if (attr.TypeSerializerType != null)
                {
                    SerializeFieldAttribute.TypeSerializer.TryGetValue(attr.TypeSerializerType, out TypeSerializer);
                }
                if (TypeSerializer == null)
                    throw new NotSupportedException("AttributeSerializer doesn't support type " + ItemType.Name);
            }

            public ushort AttrId => Attribute.AttrId;

            /// <summary>
            /// Stored on the attribute object, so the defaults set by the constructor live in that
            /// attribute instance.
            /// </summary>
            public object DefValue
            {
                get => Attribute.DefValue;
                set => Attribute.DefValue = value;
            }

            /// <summary>
            /// A list writes one value per element, passing true where single values pass the
            /// writer's SerializeDefaults flag; an empty list, a null list or a null scalar writes
            /// nothing.
            /// </summary>
            internal void SerializeMember(Writer serializer, object memberValue)
            {
                if (memberValue is System.Collections.IList values)
                {
                    foreach (var value in values)
                        TypeSerializer.Serialize(this, serializer, value, true);
                }
                else if (memberValue != null)
                    TypeSerializer.Serialize(this, serializer, memberValue, serializer.SerializeDefaults);

            }


            /// <summary>
            /// Each occurrence of the id in the input appends one element, so three tags with id 5
            /// add three items after whatever the list holds. A missing list is created with its
            /// parameterless constructor. For other members the last occurrence wins.
            /// </summary>
            internal void DeserializeMember(Reader serializer, AttributeType attrType, object instance)
            {
                if (typeof(System.Collections.IList).IsAssignableFrom(MemberType))
                {
                    var list = GetValue(instance) as System.Collections.IList;
                    if (list == null)
                    {
                        list = Activator.CreateInstance(MemberType) as System.Collections.IList;
                        SetValue(instance, list);
                    }
                    list.Add(Deserialize(serializer, attrType));
                    return;
                }
                SetValue(instance, Deserialize(serializer, attrType));
            }

            /// <summary>
            /// The serializer may return a wider type, e.g. ulong 7 for a byte member;
            /// Convert.ChangeType narrows it to byte 7 and throws OverflowException above 255. Enum
            /// members are then boxed as the enum type.
            /// </summary>
            private object Deserialize(Reader serializer, AttributeType attrType)
            {
                var value = TypeSerializer.Deserialize(this, serializer, attrType, RawType);
                if (!RawType.IsClass && value.GetType() != RawType)
                {
                    value = Convert.ChangeType(value, RawType);
                }
                if (ItemType.IsEnum)
                    value = Enum.ToObject(ItemType, value);
                return value;
            }

            internal abstract object GetValue(object instance);

            internal abstract void SetValue(object instance, object value);
        }

        internal class FieldInfo : Info
        {
            private readonly System.Reflection.FieldInfo Accessor;

            internal FieldInfo(SerializeFieldAttribute attr, System.Reflection.FieldInfo fieldInfo) : base(attr, fieldInfo.FieldType)
            {
                Accessor = fieldInfo;
            }

            internal override object GetValue(object instance) => Accessor.GetValue(instance);

            internal override void SetValue(object instance, object value) => Accessor.SetValue(instance, value);
        }

        /// <summary>
        /// GetValue needs a getter and SetValue a setter on the property.
        /// </summary>
        internal class PropertyInfo : Info
        {
            private readonly System.Reflection.PropertyInfo Accessor;

            internal PropertyInfo(SerializeFieldAttribute attr, System.Reflection.PropertyInfo propertyInfo) : base(attr, propertyInfo.PropertyType)
            {
                Accessor = propertyInfo;
            }

            internal override object GetValue(object instance) => Accessor.GetValue(instance);

            internal override void SetValue(object instance, object value) => Accessor.SetValue(instance, value);
        }

        private delegate void SetIntDelegate(int value);
    }
}
