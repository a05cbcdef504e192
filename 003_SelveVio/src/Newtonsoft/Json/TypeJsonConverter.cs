/*
 * Maps ten primitive numeric types to and from short JSON names such as "UInt8" or "Single",
 * instead of full type names. Reading an unknown name, a null value or a non-string token throws a
 * JsonReaderException, and writing any other type throws a JsonWriterException.
 */
using System;

namespace Newtonsoft.Json {
  internal class TypeJsonConverter : JsonConverter<Type> {
    public override Type ReadJson(JsonReader reader, Type objectType, Type existingValue, bool hasExistingValue, JsonSerializer serializer) {
      if (reader.TokenType == JsonToken.String) {
        string name = reader.Value as string;
        if (name != null) {
          // Names are matched case-sensitively, so "uint8" falls through to the exception.
          switch (name) {
          case "UInt8":
            return typeof(byte);
          case "UInt16":
            return typeof(ushort);
          case "UInt32":
            return typeof(uint);
          case "UInt64":
            return typeof(ulong);
          case "Int8":
            return typeof(sbyte);
          case "Int16":
            return typeof(short);
          case "Int32":
            return typeof(int);
          case "Int64":
            return typeof(long);
          case "Single":
            return typeof(float);
          case "Double":
            return typeof(double);
          }
        }
      }
      // For a non-string token, reader.Value as string is null, so the message ends after the
      // colon.
      throw new JsonReaderException("Invalid data type: " + (reader.Value as string));
    }

    public override void WriteJson(JsonWriter writer, Type value, JsonSerializer serializer) {
      string name;
      if (value == typeof(byte)) {
        name = "UInt8";
      } else if (value == typeof(sbyte)) {
        name = "Int8";
      } else if (value == typeof(ushort)) {
        name = "UInt16";
      } else if (value == typeof(short)) {
        name = "Int16";
      } else if (value == typeof(uint)) {
        name = "UInt32";
      } else if (value == typeof(int)) {
        name = "Int32";
      } else if (value == typeof(ulong)) {
        name = "UInt64";
      } else if (value == typeof(long)) {
        name = "Int64";
      } else if (value == typeof(float)) {
        name = "Single";
      } else if (value == typeof(double)) {
        name = "Double";
      } else {
        // For example, bool, string or decimal end up here.
        throw new JsonWriterException("Invalid data type: " + value.Name);
      }
      writer.WriteValue(name);
    }

    public TypeJsonConverter() {
    }
  }
}
