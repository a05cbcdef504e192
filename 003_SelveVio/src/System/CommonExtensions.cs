/*
 * Adds general helpers inside System namespaces, so they are available wherever those namespaces
 * are imported. They cover string parsing and slicing, SecureString building and comparison, task
 * waiting, wildcard-to-regex conversion, a file read that retries, and stream helpers that
 * position, lock, read fully and write. Also included are out-parameter BinaryReader overloads, a
 * property-change base class, a function-backed comparer and collection helpers. A JSON envelope
 * whose single property name selects the payload type completes the set.
 */
namespace System 
{
    public static class CommonExtensions
    {
        static System.Globalization.CultureInfo InvariantCulture => System.Globalization.CultureInfo.InvariantCulture;

        public static void AssignTo<T, V>(this T value, out V dst) where T : struct
        {
            // Convert.ChangeType throws when the value does not fit or cannot convert; for
            // example, 300 into byte raises OverflowException.
            dst = (V)Convert.ChangeType(value, typeof(V));
        }

        internal static bool IsEmpty(this string arg)
        {
            // Whitespace-only text counts as empty, the same as null or "".
            return string.IsNullOrWhiteSpace(arg);
        }

        internal static bool IsNotEmpty(this string arg)
        {
            return !string.IsNullOrWhiteSpace(arg);
        }

        internal static string GetString(this byte[] bytes)
        {
            // This StreamReader constructor detects byte-order marks, so a BOM in the data
            // overrides the given encoding and is not part of the result.
            using (var reader = new System.IO.StreamReader(new System.IO.MemoryStream(bytes), Constants.BOMEncoding))
            {
                return reader.ReadToEnd();
            }
        }

        internal static int CompareNoCase(this string left, string right)
        {
            // Ignores case and uses the current culture; null sorts before any string.
            return string.Compare(left, right, true);
        }

        internal static string Right(this string arg, int count)
        {
            // For example, "abcdef".Right(2) gives offset 4 and returns "ef". A count larger than
            // the length returns the whole string.
            int offset = Math.Max(0, arg.Length - count);
            return arg.Substring(offset, Math.Min(count, arg.Length - offset));
        }

        internal static string Left(this string arg, int count)
        {
            // A count above the length is clamped, so "abc".Left(5) returns "abc".
            return arg.Substring(0, Math.Min(count, arg.Length));
        }

        internal static string ToString(this string[] args, int index)
        {
            // Both an out-of-range index and a null element give an empty string, which the
            // numeric parsers below turn into their default.
            if (index < 0 || index >= args.Length)
            {
                return string.Empty;
            }
            return args[index] ?? string.Empty;
        }

        /// <summary>
        /// A "0x" prefix in any case reads hex, otherwise decimal; empty or unparsable text gives the
        /// default, e.g. "0x00FF" gives 255.
        /// </summary>
        internal static uint ToUInt32(this string arg, uint defValue = 0)
        {
            // Null or whitespace returns the default before Trim, which would fail on null.
            if (arg.IsEmpty()) return defValue;
            arg = arg.Trim();
            if (arg.StartsWith("0x", true, InvariantCulture))
                return uint.TryParse(arg.AsSpan(2), System.Globalization.NumberStyles.AllowHexSpecifier, InvariantCulture, out var hex) ? hex : defValue;
            // Integer style allows a sign and surrounding whitespace, but a negative number such
            // as "-1" cannot fit a uint and returns the default.
            return uint.TryParse(arg, System.Globalization.NumberStyles.Integer, InvariantCulture, out var result) ? result : defValue;
        }

        internal static uint ToUInt32(this string[] args, int index, uint defValue = 0)
        {
            return ToUInt32(args.ToString(index), defValue);
        }

        internal static byte ToByte(this string[] args, int index, byte defValue = 0)
        {
            // The value is parsed as uint and then cast. In an unchecked context the cast keeps
            // the low 8 bits, so "0x1FF" (511) becomes 255.
            return (byte)args.ToUInt32(index, defValue);
        }

        internal static double ToDouble(this string[] args, int index, double defValue = 0)
        {
            return ToDouble(args.ToString(index), defValue);
        }

        internal static double ToDouble(this string arg, double defValue = 0)
        {
            if (arg.IsEmpty()) return defValue;
            // Hex text is parsed as an integer, so "0x10" gives 16.0. If the hex parse fails, the
            // default is first cast to uint.
            if (arg.StartsWith("0x", true, InvariantCulture))
                return ToUInt32(arg, (uint)defValue);
            double result;
            // Invariant culture means '.' is the decimal point and ',' groups thousands. For
            // example, "1,234.5e1" gives 12345, and the trailing-sign flag lets "5-" give -5.
            if (!double.TryParse(arg, System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite |
                                      System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowTrailingSign |
                                      System.Globalization.NumberStyles.AllowDecimalPoint |
                                      System.Globalization.NumberStyles.AllowThousands |
                                      System.Globalization.NumberStyles.AllowExponent,
                InvariantCulture, out result))
            {
                result = defValue;
            }
            return result;
        }

        public static System.Security.SecureString ToSecureString(this string text)
        {
            var secured = new System.Security.SecureString();
            // Null text throws on enumeration. The returned SecureString is left writable.
            foreach (char c in text)
            {
                secured.AppendChar(c);
            }
            return secured;
        }

        public static bool IsNullOrEmpty(this System.Security.SecureString ss)
        {
            return ss == null || ss.Length == 0;
        }

        /// <summary>
        /// Both strings are copied to unmanaged BSTRs and compared byte by byte, returning false at
        /// the first difference. The finally block zeroes and frees each BSTR that was allocated,
        /// including on early return or exception.
        /// </summary>
        public static bool IsEqualTo(this System.Security.SecureString ss1, System.Security.SecureString ss2)
        {
            IntPtr ss1ptr = IntPtr.Zero;
            IntPtr ss2ptr = IntPtr.Zero;
            try
            {
                ss1ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(ss1);
                ss2ptr = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(ss2);

                // A BSTR stores its byte length, excluding the terminator, in the four bytes
                // before the pointer, so the loop covers every UTF-16 byte.
                int ss1_len = System.Runtime.InteropServices.Marshal.ReadInt32(ss1ptr, -4);
                int ss2_len = System.Runtime.InteropServices.Marshal.ReadInt32(ss2ptr, -4);
                if (ss1_len == ss2_len)
                {
                    for (int i = 0; i <ss1_len; ++i)
                    {
                        byte b1 = System.Runtime.InteropServices.Marshal.ReadByte(ss1ptr, i);
                        byte b2 = System.Runtime.InteropServices.Marshal.ReadByte(ss2ptr, i);
                        if (b1 != b2)
                        {
                            return false;
                        }
                    }
                }
                else
                {
                    return false;
                }
                return true;
            }
            finally
            {
                if (ss2ptr != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ss2ptr);
                }
                if (ss1ptr != IntPtr.Zero)
                {
                    System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(ss1ptr);
                }
            }
        }

        internal static void WaitAll(this System.Collections.Generic.IEnumerable<System.Threading.Tasks.Task> tasks)
        {
            // Blocks until all tasks finish. Any failures surface wrapped in an
            // AggregateException.
            WhenAll(tasks).Wait();
        }
        internal static System.Threading.Tasks.Task WhenAll(this System.Collections.Generic.IEnumerable<System.Threading.Tasks.Task> tasks)
        {
            return System.Threading.Tasks.Task.WhenAll(tasks);
        }

        public static bool IsNaN(this double v)
        {
            return double.IsNaN(v);
        }

        public static System.Text.RegularExpressions.Regex WildcardStringToRegex(this string wildcardPattern)
        {
            string regexPattern = wildcardPattern;
            // The backslash is escaped first so that the backslashes added for the other
            // characters are not doubled. A '?' becomes a literal question mark, not a
            // single-character wildcard.
            foreach (var s in new[] { @"\", @".", @"(", @")", @"[", @"]", @"?", @"^", @"$", @"+" })
            {
                regexPattern = regexPattern.Replace(s, @"\" + s);
            }
            // Only '*' becomes a wildcard (".*"). The regex is unanchored, so "a*.txt" becomes
            // "a.*\.txt" and matches anywhere in the input.
            regexPattern = regexPattern.Replace(@"*", @".*");
            return new System.Text.RegularExpressions.Regex(regexPattern);
        }
    }

    namespace IO
    {
        internal static class TextFile
        {
            public static string ReadAllText(string filePath)
            {
                return ReadAllText(filePath, 2);
            }

            /// <summary>
            /// Only IOException triggers a retry, with 50 ms between attempts; other exceptions
            /// propagate at once. With the default of 2 the file is read at most twice.
            /// </summary>
            public static string ReadAllText(string filePath, int retries)
            {
                for (int i = 0; ; ++i)
                {
                    try
                    {
                        return System.IO.File.ReadAllText(filePath);
                    }
                    catch (System.IO.IOException)
                    {
                        if (++i >= retries) throw;
                        System.Threading.Thread.Sleep(50);
                    }
                }
            }
        }

    internal static class StreamExtensions
    {
        public static int ReadBytes(this System.IO.Stream stream, byte[] data, int offset, int size)
        {
            int totalBytesRead = 0;
            // A single Read may return fewer bytes than requested, so the loop continues until
            // size is reached or the stream ends. A result below size therefore means end of
            // stream.
            while (totalBytesRead < size)
            {
                int bytesRead = stream.Read(data, offset+totalBytesRead, size - totalBytesRead);
                if (bytesRead <= 0)
                    break;
                totalBytesRead += bytesRead;
            }
            return totalBytesRead;
        }

        public static int ReadBytes(this System.IO.Stream stream, Span<byte> buffer)
        {
            int totalBytesRead = 0;
            while (totalBytesRead < buffer.Length)
            {
                int bytesRead = stream.Read(buffer.Slice(totalBytesRead));
                if (bytesRead <= 0)
                    break;
                totalBytesRead += bytesRead;
            }
            return totalBytesRead;
        }

        public static void LockedRead(this System.IO.Stream stream, Span<byte> buffer, long streamOffset)
        {
            // Locking on the stream keeps one caller's seek and read together when several callers
            // share the stream. A negative offset reads from the current position.
            lock (stream)
            {
                if (streamOffset >= 0)
                {
                    stream.Position = streamOffset;
                }
                // A short read throws instead of leaving part of the buffer unfilled.
                if (stream.ReadBytes(buffer) != buffer.Length)
                {
                    throw new System.IO.EndOfStreamException($"{nameof(LockedRead)}: Cannot read requested data (byteCount {buffer.Length})");
                }
            }
        }

        public static void Read(this System.IO.BinaryReader reader, out string text)
        {
            // The UInt16 count includes a terminating character, which is dropped. For example, a
            // count of 4 reads 4 chars and keeps 3, and a count of 0 gives an empty string.
            var charCount = reader.ReadUInt16();
            if (charCount == 0)
            {
                text = string.Empty;
                return;
            }

            var charBuffer = reader.ReadChars(charCount);
            text = new string(charBuffer, 0, charCount - 1);
        }

        public static void Read(this System.IO.BinaryReader reader, out sbyte value)
        {
            value = reader.ReadSByte();
        }

        public static void Read(this System.IO.BinaryReader reader, out byte value)
        {
            value = reader.ReadByte();
        }

        public static void Read(this System.IO.BinaryReader reader, out short value)
        {
            value = reader.ReadInt16();
        }

        public static void Read(this System.IO.BinaryReader reader, out UInt16 value)
        {
            value = reader.ReadUInt16();
        }

        public static void Read(this System.IO.BinaryReader reader, out int value)
        {
            value = reader.ReadInt32();
        }

        public static void Read(this System.IO.BinaryReader reader, out uint value)
        {
            value = reader.ReadUInt32();
        }

        public static void Read(this System.IO.BinaryReader reader, out long value)
        {
            value = reader.ReadInt64();
        }

        public static void Read(this System.IO.BinaryReader reader, out ulong value)
        {
            value = reader.ReadUInt64();
        }

        public static void Read(this System.IO.BinaryReader reader, out System.Boolean value)
        {
            // Any nonzero byte reads as true.
            value = (reader.ReadByte() != 0);
        }

        public static System.Boolean ReadBool(this System.IO.BinaryReader reader)
        {
            return (reader.ReadByte() != 0);
        }

        public static void Read(this System.IO.BinaryReader reader, out double value)
        {
            value = reader.ReadDouble();
        }

        public static void Write(this System.IO.Stream stream, byte[] bytes)
        {
            stream.Write(bytes, 0, bytes.Length);
        }

        public static void LockedWrite(this System.IO.Stream stream, byte[] buffer, long streamOffset)
        {
            // An empty buffer returns before locking or seeking, so the stream position is left
            // unchanged.
            if (buffer.Length == 0) return;
            lock (stream)
            {
                if (streamOffset >= 0)
                {
                    stream.Position = streamOffset;
                }
                stream.Write(buffer, 0, buffer.Length);
            }
        }

        public static void LockedWrite(this System.IO.Stream stream, ReadOnlySpan<byte> buffer, long streamOffset)
        {
            if (buffer.Length == 0) return;
            lock (stream)
            {
                if (streamOffset >= 0)
                {
                    stream.Position = streamOffset;
                }
                stream.Write(buffer);
            }
        }

        public static void LockedWrite(this System.IO.Stream stream, byte[] buffer, long srcOffset, long srcBytes, long streamOffset)
        {
            // Zero bytes returns early, as above. The offsets are narrowed to int for
            // Stream.Write.
            if (srcBytes == 0) return;
            lock (stream)
            {
                if (streamOffset >= 0)
                {
                    stream.Position = streamOffset;
                }
                stream.Write(buffer, (int)srcOffset, (int)srcBytes);
            }
        }

        public static void Write(this System.IO.BinaryWriter writer, System.Boolean value)
        {
            // Writes one byte, 1 or 0, which the bool Read overloads above read back.
            writer.Write((byte)(value ? 1 : 0));
        }
    }
    }

    namespace ComponentModel
    {
        /// <summary>
        /// Base class for bindable objects. The SetPropertyValue overloads store a value and raise
        /// PropertyChanged with the caller's member name, but only when the value really changed,
        /// and return whether it did.
        /// </summary>
        public abstract class PropertyObject : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            protected bool SetPropertyValue<T>(ref T member, T newValue, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (System.Object.Equals(member, newValue))
                {
                    return false;
                }
                member = newValue;
                OnPropertyChanged(propertyName);
                return true;
            }
            protected bool SetPropertyValue<T>(ref T member, T newValue, Action<T, T> onChanged, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                if (System.Object.Equals(member, newValue))
                {
                    return false;
                }
                T oldValue = member;
                member = newValue;
                if (onChanged != null)
                {
                    // The callback runs after the field is updated but before PropertyChanged is
                    // raised, so listeners already see the new value.
                    onChanged(oldValue, newValue);
                }
                OnPropertyChanged(propertyName);
                return true;
            }

            protected bool SetPropertyValue(ref string member, string newValue, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = "")
            {
                // String equality is ordinal, so a change of case counts as a change.
                if (member == newValue)
                {
                    return false;
                }
                member = newValue;
                OnPropertyChanged(propertyName);
                return true;
            }

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }

    namespace Collections.Generic
    {
        [System.Runtime.InteropServices.ComVisible(false)]
        public class PredicateComparer<T> : IComparer<T>
        {
            private Func<T, int> CompareFunc;
            
            public PredicateComparer(Func<T, int> compareFunc)
            {
                CompareFunc = compareFunc;
            }

            public int Compare(T l, T r)
            {
                return CompareFunc(l);
            }
        } // class PredicateComparer<T>

        public static class EnumerableExtensions
        {
            /// <summary>
            /// Items are added one at a time, so duplicates are handled by the target collection's
            /// own Add.
            /// </summary>
            public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> enumerable)
            {
                foreach (var item in enumerable)
                {
                    collection.Add(item);
                }
            }

            /// <summary>
            /// Items not in the collection are skipped, since ICollection.Remove simply returns
            /// false for them.
            /// </summary>
            public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T> enumerable)
            {
                foreach (var item in enumerable)
                {
                    collection.Remove(item);
                }
            }

            public static void ForAll<T>(this IEnumerable<T> list, Action<T> action)
            {
                foreach (T elem in list)
                {
                    action(elem);
                }
            }
        }
    }

    namespace Text.Json.Serialization
    {
        using System.Collections.Generic;
        using System.Linq;

        /// <summary>
        /// On the wire, a message is an object with one property named after the payload's type,
        /// whose value is the payload, as in {"TypeName":{...}}.
        /// </summary>
        [JsonConverter(typeof(JsonMessageConverter))]
        internal class JsonMessage
        {
            public static byte[] Serialize<T>(T jsonObject) where T: IJsonObject
            {
                JsonMessage jsonMessage = new JsonMessage { JsonObject = jsonObject };
                // The JsonConverter attribute on this class makes the serializer write it through
                // JsonMessageConverter.
                return JsonSerializer.SerializeToUtf8Bytes(jsonMessage);
            }

            public static T Deserialize<T>(ReadOnlySpan<byte> utf8Data)
            {
                JsonMessage jsonMessage = null;
                try
                {
                    // Case-insensitive matching applies to the payload's properties. The type-name
                    // lookup in the converter uses the dictionary's default comparer, which is
                    // case-sensitive.
                    jsonMessage = JsonSerializer.Deserialize<JsonMessage>(utf8Data, new JsonSerializerOptions()
                    {
                        PropertyNameCaseInsensitive = true
                    });
                    return (T)jsonMessage.JsonObject;
                } catch (InvalidCastException)
                {
                    if (jsonMessage == null)
                    {
                        throw;
                    } else
                    {
                        // Replaces the bare cast error with one that names both the actual payload
                        // type and the requested type.
                        throw new InvalidCastException("Deserialized JSON object " + jsonMessage.JsonObject.GetType().Name + " is not of type " + typeof(T).Name);
                    }
                }
            }

            public static IJsonObject Deserialize(ReadOnlySpan<byte> utf8Data)
            {
                // Accepts a payload of any registered type without requiring a specific one.
                return Deserialize<IJsonObject>(utf8Data);
            }

            public IJsonObject JsonObject { get; set; }
        } // class JsonMessage

        /// <summary>
        /// Marks the payload types a JsonMessage carries; the converter finds them by their type name.
        /// </summary>
        public interface IJsonObject
        {
        }

        internal class JsonMessageConverter : JsonConverter<JsonMessage>
        {
            private static Dictionary<string, Type> JsonObjectTypes;

            static JsonMessageConverter()
            {
                // Only the assembly that declares IJsonObject is scanned, and types are keyed by
                // simple name. Two matching types with the same name make ToDictionary throw,
                // which fails the type initializer.
                JsonObjectTypes =
                    typeof(IJsonObject).Assembly.GetTypes()
                    .Where(t => typeof(IJsonObject).IsAssignableFrom(t))
                    .ToDictionary(t => t.Name, t => t);
            }

            public override JsonMessage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // Expects exactly this token sequence: StartObject, the type-name property, the
                // payload value, then EndObject.
                if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException();
                reader.Read();            
                if (reader.TokenType != JsonTokenType.PropertyName) throw new JsonException();
                // An unknown type name throws JsonException, so arbitrary type names in the input
                // are never instantiated.
                if (!JsonObjectTypes.TryGetValue(reader.GetString(), out Type type)) throw new JsonException();
                reader.Read();
                var jsonMessage = new JsonMessage()
                {
                    JsonObject = JsonSerializer.Deserialize(ref reader, type, options) as IJsonObject
                };
                // After the payload is read, the reader sits on the payload's last token. This
                // step moves it onto the envelope's closing brace, where a converter must leave
                // it.
                reader.Read();
                return jsonMessage;
            }

            public override void Write(Utf8JsonWriter writer, JsonMessage value, JsonSerializerOptions options)
            {
                writer.WriteStartObject();
                // The runtime type's simple name is used as the key, and the payload is serialized
                // as its runtime type, so members of derived types are included.
                writer.WritePropertyName(value.JsonObject.GetType().Name);
                JsonSerializer.Serialize(writer, value.JsonObject, value.JsonObject.GetType(), options);
                writer.WriteEndObject();
            }
        }
    }
}
