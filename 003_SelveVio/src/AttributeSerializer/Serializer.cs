/*
 * Declares the attribute that marks a field or property for serialization with its numeric id and
 * an optional default value, blob flag or serializer type. It also declares DynamicSerialization,
 * which registers classes so they can be read polymorphically by name. InitializeTypes fills three
 * static registries from this assembly's types. MemberInfos and Reader depend on those registries,
 * and Reader's static constructor runs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;


namespace AttributeSerializer
{
    [ComVisible(false), AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class SerializeFieldAttribute : Attribute

    {
        /// <summary>
        /// Info checks this map to choose the dynamic serializer for a member type.
        /// </summary>
        internal static Dictionary<Type, DynamicSerialization> DynamicSerializationByType;
        /// <summary>
        /// Used by ReadObject; it holds only the classes whose attribute gives a name.
        /// </summary>
        internal static Dictionary<string, Type> DynamicSerializationByName;

        public readonly ushort AttrId;
        public readonly bool AsBlob;
        public readonly Type TypeSerializerType;

        internal static Dictionary<Type, Types.ITypeSerializer> TypeSerializer { get; set; }

        /// <summary>
        /// Every class implementing ITypeSerializer is instantiated and keyed by its Type, or by
        /// its own class when Type is null. Two serializers claiming one type, or two dynamic
        /// classes sharing a name, make ToDictionary throw ArgumentException.
        /// </summary>
        internal static void InitializeTypes()
        {
            var types = typeof(SerializeFieldAttribute).Assembly.GetTypes();

            DynamicSerializationByType = types
                .Select(t => new { Type=t, Attr = t.GetCustomAttributes(typeof(DynamicSerialization), false).OfType<DynamicSerialization>().FirstOrDefault() })
                .Where(p => p.Attr != null)
                .ToDictionary(p => p.Type, p => p.Attr);
            DynamicSerializationByName = DynamicSerializationByType.Where(p => p.Value.Classname != null)
                .ToDictionary(p => p.Value.Classname, p => p.Key);
            TypeSerializer = types.Where(t => t.IsClass && (typeof(Types.ITypeSerializer).IsAssignableFrom(t)))
                .Select(t => (Types.ITypeSerializer)Activator.CreateInstance(t))
                .ToDictionary(ts => ts.Type ?? ts.GetType(), ts => ts);
        }

        /// <summary>
        /// Set by the default-value constructors, or later by Info when none was given.
        /// </summary>
        public object DefValue { get; internal set; }

        public SerializeFieldAttribute(ushort attrId, Type typeSerializerType = null)
        {
            AttrId = attrId;
            TypeSerializerType = typeSerializerType;
        }

        public SerializeFieldAttribute(ushort attrId, ulong defaultValue) : this(attrId) => DefValue = defaultValue;

        public SerializeFieldAttribute(ushort attrId, long defaultValue) : this(attrId) => DefValue = defaultValue;

        public SerializeFieldAttribute(ushort attrId, float defaultValue) : this(attrId) => DefValue = defaultValue;

        public SerializeFieldAttribute(ushort attrId, double defaultValue) : this(attrId) => DefValue = defaultValue;

        public SerializeFieldAttribute(ushort attrId, string defaultValue) : this(attrId) => DefValue = defaultValue;

        /// <summary>
        /// Passing a bool selects this overload, so true or false sets AsBlob and no bool default
        /// can be given.
        /// </summary>
        public SerializeFieldAttribute(ushort attrId, bool asBlob) : this(attrId) => AsBlob = asBlob;
    }

    [ComVisible(false)]
    internal class DynamicSerialization : Attribute
    { 
        public readonly string Classname;

        /// <summary>
        /// Without a name the class is registered by type only, so ReadObject cannot find it.
        /// </summary>
        public DynamicSerialization(string classname = null)
        {
            Classname = classname;
        }
    }
}
