/*
 * Serializers are cached per root type and built by CreateSerializer, which walks every type
 * reachable from the root within its assembly and overrides each member whose XmlElement names a
 * registered base type. RegisterBaseType empties the cache, so later Serialize and Deserialize
 * calls rebuild serializers that include the new base; both paths get their serializers only
 * through GetSerializer.
 */
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace Ixdalin.Tools
{
    /// <summary>
    /// XmlSerializer with polymorphic registered base types: a member marked [XmlElement(name,
    /// typeof(Base))] holds any public implementation of Base, written as &lt;name xsi:type="..."&gt;.
    /// </summary>
    internal static class XmlHelper
    {
        static readonly List<Type> BaseTypes = new();
        static readonly Dictionary<Type, XmlSerializer> Serializers = new();

        public static void RegisterBaseType(Type baseType)
        {
            // One lock on Serializers guards both collections.
            lock (Serializers)
            {
                BaseTypes.Add(baseType);
                // Cached serializers lack overrides for the new base, so they are dropped.
                Serializers.Clear();
            }
        }

        static XmlSerializer GetSerializer(Type type)
        {
            lock (Serializers)
            {
                // Because the serializer is built under the lock, concurrent first calls for a
                // type create only one serializer.
                if (!Serializers.TryGetValue(type, out var serializer))
                    Serializers[type] = serializer = CreateSerializer(type);
                return serializer;
            }
        }

        static XmlSerializer CreateSerializer(Type root)
        {
            var overrides = new XmlAttributeOverrides();
            var extraTypes = new HashSet<Type>();
            var seen = new HashSet<Type>();
            var todo = new Stack<Type>([root]);
            while (todo.Count > 0)
            {
                var type = todo.Pop();
                // Types outside the root's assembly, such as string or List<T>, are not walked; a
                // null from BaseType is skipped, and seen stops cycles.
                if (type == null || type.Assembly != root.Assembly || !seen.Add(type)) continue;
                // Members are read DeclaredOnly, so inherited ones are handled when the base type
                // is popped and are overridden on their declaring type.
                todo.Push(type.BaseType);
                foreach (var member in type.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                             .Where(m => m is PropertyInfo or FieldInfo))
                {
                    var memberType = (member as PropertyInfo)?.PropertyType ?? ((FieldInfo)member).FieldType;
                    // Arrays push their element type; other types push their generic arguments
                    // plus themselves, e.g. List<Foo> pushes Foo and List<Foo>.
                    foreach (var t in memberType.IsArray ? new[] { memberType.GetElementType() } : memberType.GetGenericArguments().Append(memberType)) todo.Push(t);
                    var elements = member.GetCustomAttributes<XmlElementAttribute>().ToArray();
                    if (!elements.Any(e => BaseTypes.Contains(e.Type))) continue;
                    // Copies the member's XML attributes; the element list is then rebuilt,
                    // keeping elements of unregistered types as they are.
                    var attributes = new XmlAttributes(member);
                    attributes.XmlElements.Clear();
                    foreach (var element in elements)
                    {
                        if (!BaseTypes.Contains(element.Type))
                        {
                            attributes.XmlElements.Add(element);
                            continue;
                        }
                        attributes.XmlElements.Add(new XmlElementAttribute(element.ElementName, typeof(object)));
                        // Implementations are sought only in the base type's assembly and are
                        // pushed so that their own members get overrides too.
                        foreach (var impl in element.Type.Assembly.GetTypes().Where(t => element.Type.IsAssignableFrom(t) && t.IsPublic && !t.IsAbstract && !t.IsInterface))
                        {
                            extraTypes.Add(impl);
                            todo.Push(impl);
                        }
                    }
                    overrides.Add(member.DeclaringType, member.Name, attributes);
                }
            }
            return new XmlSerializer(root, overrides, extraTypes.ToArray(), null, null);
        }

        public static T Deserialize<T>(Stream stream) => (T)GetSerializer(typeof(T)).Deserialize(stream);

        public static T Deserialize<T>(string path)
        {
            using var stream = File.OpenRead(path);
            return Deserialize<T>(stream);
        }

        /// <summary>
        /// The XML is made in memory first, so a failing serialization leaves the file as it was.
        /// </summary>
        public static void Serialize(object obj, string path)
        {
            using var ms = new MemoryStream();
            // Disposing the writer before ToArray flushes its buffered output into the stream.
            using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Indent = true }))
                GetSerializer(obj.GetType()).Serialize(writer, obj);
            File.WriteAllBytes(path, ms.ToArray());
        }
    }
}
