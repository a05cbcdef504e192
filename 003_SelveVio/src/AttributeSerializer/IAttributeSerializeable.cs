/*
 * Contract for types that deserialize themselves from a Reader, given an AttributeType.
 */
#nullable disable
namespace AttributeSerializer
{
  internal interface IAttributeSerializeable
  {
    bool Deserialize(AttributeSerializer.Reader serializer, AttributeType attr);
  }
}
