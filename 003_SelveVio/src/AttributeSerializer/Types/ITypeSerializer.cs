/*
 * Contract for a per-type serializer: Type names the CLR type it handles, Serialize writes a
 * member value through a Writer, and Deserialize rebuilds one from a Reader.
 */
using static AttributeSerializer.MemberInfos;
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace AttributeSerializer.Types
{
  [ComVisible(false)]
  internal interface ITypeSerializer
  {
    Type Type { get; }

    void Serialize(
      Info memberInfo,
      AttributeSerializer.Writer serializer,
      object memberValue,
      bool serializeDefault);

    object Deserialize(
      Info memberInfo,
      AttributeSerializer.Reader serializer,
      AttributeType attrType,
      Type itemType);
  }
}
