/*
 * Byte-packed display format record whose four fields carry SerializeField ids 1 to 4 for the
 * attribute serializer.
 */
using AttributeSerializer;
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DCP
{
  [Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public struct sFormat
  {
    [SerializeField(1)] public byte Base;
    [SerializeField(2)] public byte Len;
    [SerializeField(3)] public byte Dec;
    [SerializeField(4)] public SignalKind Style;
  }
}
