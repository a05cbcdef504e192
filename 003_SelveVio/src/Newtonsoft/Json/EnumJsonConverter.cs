/*
 * Reads and writes enum values of type E as JSON strings holding their names.
 */
using System;

namespace Newtonsoft.Json {
  internal class EnumJsonConverter<E> : JsonConverter<E> where E : struct {
    public override E ReadJson(JsonReader reader, Type objectType, E existingValue, bool hasExistingValue, JsonSerializer serializer) {
      E value;
      // Only string tokens are accepted. TryParse is case-sensitive here but also accepts numeric
      // strings and comma-separated names.
      if (reader.TokenType == JsonToken.String && Enum.TryParse<E>(reader.Value as string, out value)) {
        return value;
      }
      throw new JsonReaderException("Invalid enum value: " + (reader.Value as string));
    }

    public override void WriteJson(JsonWriter writer, E value, JsonSerializer serializer) {
      // ToString gives the name, or the number for a value that has no defined name.
      writer.WriteValue(value.ToString());
    }

    public EnumJsonConverter() {
    }
  }
}
